/*
 * Parses a binary stream into DocumentRecord objects: it skips a 4-byte and an 8-byte header value
 * and reads a record count, then for each record skips an 8-byte value and a boolean and reads six
 * fields.
 */
using System;
using System.IO;
using System.Linq;

internal static class DocumentReader
{
	public static DocumentRecord[] ReadDocuments(BinaryReader br)
	{
		br.ReadUInt32();
		br.ReadInt64();

		var count = br.ReadUInt32();

		// ToArray reads every record at once, while the caller's reader is still open; a count of
		// zero gives an empty array.
		return Enumerable.Range(1, (int)count)
			.Select(cachedDoc => ReadCachedPdfArx(br))
			.ToArray();

		static DocumentRecord ReadCachedPdfInfo(BinaryReader br)
		{
			var documentPath = br.ReadString();
			var name = br.ReadString();
			var modifiedTime = br.ReadInt64();
			var length = br.ReadInt32();
			var hash = br.ReadString();
			var pagesText = br.ReadString().Trim();

			return new DocumentRecord(documentPath, name, new DateTime(modifiedTime), length, hash, pagesText);
		}

		static DocumentRecord ReadCachedPdfArx(BinaryReader reader)
		{
			reader.ReadInt64();
			reader.ReadBoolean();

			return ReadCachedPdfInfo(reader);
		}
	}
}
