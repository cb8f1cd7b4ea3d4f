using System;
using System.IO.MemoryMappedFiles;
using System.Xml.Serialization;


namespace DalnoBex.StdLib
{
	/// <summary>
	/// Parse process callback.
	/// </summary>
	[Serializable]
	public delegate void MdfProgressCallback(UInt32 cur, UInt32 total);
}
