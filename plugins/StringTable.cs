/*
 * Maps integer ids to strings read from a manifest resource. A singleton loader, built on first
 * use, reads length-prefixed strings stored back to back and keys each one by its starting byte
 * offset. GetString throws KeyNotFoundException for an id that is not in the table.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;

internal sealed class StringTable
{
    public static string GetString(int index)
    {
        return StringTableLoader.Instance.Lookup(index);
    }

    public static string DecodeString(int stringId)
    {
        char[] chars = "".ToCharArray();
        for (int i = chars.Length - 1; i >= 0; i--)
        {
            chars[i] = (char)(chars[i] ^ 99 ^ stringId);
        }

        return new string(chars);
    }

    private delegate string StringDecoder(int p0);

    private sealed class StringTableLoader
    {
        private static readonly StringDecoder _decoder;
        public static readonly StringTableLoader Instance;

        private Dictionary<int, string> _indices;

        static StringTableLoader()
        {
            // _decoder must be assigned before Instance, because the loader's constructor calls
            // it.
            _decoder = new StringDecoder(DecodeString);
            Instance = new StringTableLoader();
        }

        private StringTableLoader()
        {
            Stream stream = PayloadDecoder.ReadPayload(Assembly.GetExecutingAssembly().GetManifestResourceStream(_decoder(0)));
            BinaryReader byteReader = new BinaryReader(stream);
            long length = stream.Length;

            this._indices = new Dictionary<int, string>();
            while (stream.Position < length)
            {
                // The key is (offset + 58) XOR 31247, so a string starting at offset 0 gets 31285.
                // Distinct offsets give distinct keys, so Add never meets a duplicate.
                this._indices.Add(((int)stream.Position + 58) ^ 31247, byteReader.ReadString());
            }
        }

        public string Lookup(int index)
        {
            return _indices[index];
        }
    }
}
