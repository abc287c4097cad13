using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;

namespace Elratix.Pma.WsusPublisher.IO
{
	/// <summary>
	/// Reads files out of a Microsoft cabinet held in memory. Folders stored uncompressed or
	/// MSZIP-compressed are read; any other compression throws.
	/// </summary>
	class CabReader : IDisposable
	{
		const uint Signature = 0x4643534D; // "MSCF"
		const int ReservePresent = 0x0004;
		const int NoCompression = 0;
		const int MsZipCompression = 1;

		readonly BinaryReader _reader;
		readonly List<Folder> _folders = new List<Folder>();
		readonly List<CabFile> _files = new List<CabFile>();
		readonly byte _dataReserve;

		public CabReader(byte[] cabinet)
		{
			_reader = new BinaryReader(new MemoryStream(cabinet, false));
			if (cabinet.Length < 36 || _reader.ReadUInt32() != Signature)
				throw new InvalidDataException("Not a cabinet");

			// CFHEADER
			Seek(16);
			var filesOffset = _reader.ReadUInt32();
			Seek(26);
			int folderCount = _reader.ReadUInt16();
			int fileCount = _reader.ReadUInt16();
			int flags = _reader.ReadUInt16();
			Seek(36);
			byte folderReserve = 0;
			if ((flags & ReservePresent) != 0)
			{
				var headerReserve = _reader.ReadUInt16();
				folderReserve = _reader.ReadByte();
				_dataReserve = _reader.ReadByte();
				Skip(headerReserve);
			}

			// CFFOLDER entries
			for (var i = 0; i < folderCount; i++)
			{
				_folders.Add(new Folder { DataOffset = _reader.ReadUInt32(), BlockCount = _reader.ReadUInt16(), Compression = _reader.ReadUInt16() & 0x000F });
				Skip(folderReserve);
			}

			// CFFILE entries
			Seek(filesOffset);
			for (var i = 0; i < fileCount; i++)
			{
				var file = new CabFile { Size = _reader.ReadUInt32(), FolderOffset = _reader.ReadUInt32(), Folder = _reader.ReadUInt16() };
				Skip(6); // date, time, attributes
				file.Name = ReadName();
				_files.Add(file);
			}
		}

		/// <summary>
		/// Gives the bytes and size of the named file (the name's case is ignored); contents is null
		/// and length 0 when the cabinet has no such file.
		/// </summary>
		public void ExtractFile(string name, out byte[] contents, out int length)
		{
			var file = _files.FirstOrDefault(f => string.Equals(f.Name, name, StringComparison.OrdinalIgnoreCase));
			if (file == null)
			{
				contents = null;
				length = 0;
				return;
			}
			var folderData = ReadFolder(_folders[file.Folder]);
			contents = new byte[file.Size];
			Buffer.BlockCopy(folderData, (int)file.FolderOffset, contents, 0, contents.Length);
			length = contents.Length;
		}

		public void Dispose()
		{
			_reader.Dispose();
		}

		byte[] ReadFolder(Folder folder)
		{
			if (folder.Compression != NoCompression && folder.Compression != MsZipCompression)
				throw new NotSupportedException(string.Format("Cabinet compression {0} is not supported", folder.Compression));

			var output = new MemoryStream();
			var previous = new byte[0];
			Seek(folder.DataOffset);
			// CFDATA blocks
			for (var i = 0; i < folder.BlockCount; i++)
			{
				Skip(4); // checksum
				int packedSize = _reader.ReadUInt16();
				int size = _reader.ReadUInt16();
				Skip(_dataReserve);
				var block = _reader.ReadBytes(packedSize);
				if (folder.Compression == MsZipCompression)
					block = Inflate(block, previous, size);
				output.Write(block, 0, block.Length);
				previous = block;
			}
			return output.ToArray();
		}

		/// <summary>
		/// An MSZIP block is "CK" and deflate data that may refer back into the previous block's
		/// output: that output is put in front as a stored deflate block, then skipped.
		/// </summary>
		static byte[] Inflate(byte[] block, byte[] history, int size)
		{
			if (block.Length < 2 || block[0] != 'C' || block[1] != 'K')
				throw new InvalidDataException("MSZIP block signature is missing");

			var input = new MemoryStream();
			var header = new BinaryWriter(input);
			header.Write((byte)0); // not the last block, stored
			header.Write((ushort)history.Length);
			header.Write((ushort)~history.Length);
			header.Write(history);
			header.Write(block, 2, block.Length - 2);
			input.Position = 0;

			var result = new byte[history.Length + size];
			using (var inflater = new DeflateStream(input, CompressionMode.Decompress))
			{
				inflater.ReadExactly(result);
			}
			return result.Skip(history.Length).ToArray();
		}

		string ReadName()
		{
			var name = new List<byte>();
			for (var b = _reader.ReadByte(); b != 0; b = _reader.ReadByte())
				name.Add(b);
			return Encoding.UTF8.GetString(name.ToArray());
		}

		void Seek(long offset)
		{
			_reader.BaseStream.Position = offset;
		}

		void Skip(int count)
		{
			_reader.BaseStream.Position += count;
		}

		class Folder
		{
			public uint DataOffset;
			public int BlockCount;
			public int Compression;
		}

		class CabFile
		{
			public uint Size;
			public uint FolderOffset;
			public int Folder;
			public string Name;
		}
	}
}
