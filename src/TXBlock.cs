using System;
using System.IO.MemoryMappedFiles;
using System.CodeDom;
using Microsoft.CSharp;
using System.Text;
using System.Xml.Serialization;


namespace DalnoBex.StdLib
{
	/// <summary>
	/// Text Block
	/// </summary>
	[Serializable]
	public class TXBlock : MDFBlock
	{
		/// <summary>
		/// Block text.
		/// </summary>
		private string _Text;

		/// <summary>
		/// Setting the text also sets BlockSize: four header bytes, plus one terminating zero byte
		/// when there is text. For "abc" the size is 4 + 3 + 1 = 8. Text longer than 65530
		/// characters overflows the UInt16 cast.
		/// </summary>
		public string Text
		{
			get
			{
				return _Text;
			}
			set
			{
				_Text = value;
				if (value == null || value.Length == 0)
				{
					BlockSize = 4;
				}
				else
				{
					BlockSize = (UInt16)(4 + value.Length + 1);
				}
			}
		}

		/// <summary>
		/// Create a new  <see cref="TXBlock"/> instance.
		/// </summary>
		public TXBlock()
		{
			BlockType = "TX";
			Text = null;
		}

		public TXBlock(string text)
		{
			BlockType = "TX";
			Text = text;
		}

		/// <summary>
		/// The text is read as ASCII from offset 4 to the end of the block, without its trailing
		/// zero bytes.
		/// </summary>
		public override byte[] Parse(uint pos, MemoryMappedViewAccessor fs, MdfProgressCallback progress)
		{
			// Parse Block Header.
			byte[] buffer = base.Parse(pos, fs, progress);
			if(buffer != null)
			{
				Text = System.Text.Encoding.ASCII.GetString(buffer, 4, buffer.Length - 4).TrimEnd('\0');
			}
			return buffer;
		}

		public override byte[] GetBytes()
		{
			// The buffer is zero-filled, so the byte after the text is the terminator counted in
			// BlockSize.
			byte[] res_arr = new byte[BlockSize];

			Array.Clear(res_arr, 0, res_arr.Length);

			// Layout: two ASCII type characters, then the size as a two-byte value in machine byte
			// order, then the text.
			System.Text.Encoding.ASCII.GetBytes(BlockType, 0, 2, res_arr, 0);
			Array.Copy(BitConverter.GetBytes(BlockSize), 0, res_arr, 2, 2);
			if (Text != null)
			{
				System.Text.Encoding.ASCII.GetBytes(Text, 0, Text.Length, res_arr, 4);
			}

			return res_arr;
		}
	}
}
