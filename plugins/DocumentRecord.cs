using System;

/// <summary>
/// Pdf file in cache stored by Revu
/// </summary>
/// <param name="Directory">the folder of original drawing on disk</param>
/// <param name="FileName">the pdf-file name</param>
/// <param name="LastWriteTime">Last time the document cache was saved to disk</param>
internal class DocumentRecord
{
	private readonly string _Directory;
	private readonly string _FileName;
	private readonly DateTime _LastWriteTime;
	private readonly int _Revision;
	private readonly string _Category;
	private readonly string _Label;

	public string Directory => _Directory;

	public string FileName => _FileName;

	public DateTime LastWriteTime => _LastWriteTime;

	public int Revision => _Revision;

	public string Category => _Category;

	public string Label => _Label;

	public DocumentRecord(string Directory, string FileName, DateTime LastWriteTime, int Revision, string Category, string Label)
	{
		this._Directory = Directory;
		this._FileName = FileName;
		this._LastWriteTime = LastWriteTime;
		this._Revision = Revision;
		this._Category = Category;
		this._Label = Label;
	}
}
