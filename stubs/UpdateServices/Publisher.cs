// Stand-in for the WSUS administration API's publisher (see UpdateServer.cs): it packs the
// package's files into a cabinet in the server's folder and records the update.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Xml.Linq;

namespace Microsoft.UpdateServices.Administration
{
	public interface IPublisher
	{
		event EventHandler<PublishingEventArgs> ProgressHandler;
		void PublishPackage(string sourcePath, string cabFileName);
	}

	public class PublishingEventArgs : EventArgs
	{
		public int CurrentProgress { get; set; }
		public int UpperProgressBound { get; set; }
		public string ProgressInfo { get; set; }
	}

	class Publisher : IPublisher
	{
		const int BlockSize = 32768;

		readonly XElement _package;
		readonly UpdateServer _server;

		public Publisher(XElement package, UpdateServer server)
		{
			_package = package;
			_server = server;
		}

		public event EventHandler<PublishingEventArgs> ProgressHandler;

		/// <summary>
		/// Packs the files of sourcePath into a cabinet with MSZIP-compressed blocks, keeps it, and
		/// from then on the server holds the update.
		/// </summary>
		public void PublishPackage(string sourcePath, string cabFileName)
		{
			var updateId = (Guid)_package.Attribute("PackageId");
			var cabinetPath = Path.Combine(_server.ContentDir(updateId), cabFileName ?? updateId + ".cab");
			Report(0, "Packing " + sourcePath);
			WriteCabinet(cabinetPath, sourcePath);
			Report(1, "Saving update " + updateId);
			_package.Save(_server.RecordPath(updateId));
			Report(2, "Published " + updateId);
		}

		void Report(int progress, string info)
		{
			var handler = ProgressHandler;
			if (handler != null)
				handler(this, new PublishingEventArgs { CurrentProgress = progress, UpperProgressBound = 2, ProgressInfo = info });
		}

		/// <summary>
		/// One folder holding every file, in CFDATA blocks of up to 32 KB, each "CK" and a deflate
		/// stream of its own.
		/// </summary>
		static void WriteCabinet(string cabinetPath, string sourcePath)
		{
			var files = Directory.GetFiles(sourcePath, "*", SearchOption.AllDirectories);
			var names = files.Select(f => Encoding.UTF8.GetBytes(Path.GetRelativePath(sourcePath, f).Replace('/', '\\'))).ToList();
			var contents = files.Select(File.ReadAllBytes).ToList();
			var data = contents.SelectMany(c => c).ToArray();
			var blocks = new List<KeyValuePair<int, byte[]>>();
			for (var offset = 0; offset < data.Length; offset += BlockSize)
			{
				var size = Math.Min(BlockSize, data.Length - offset);
				var packed = new MemoryStream();
				packed.Write(Encoding.ASCII.GetBytes("CK"));
				using (var deflater = new DeflateStream(packed, CompressionLevel.Optimal, true))
					deflater.Write(data, offset, size);
				blocks.Add(new KeyValuePair<int, byte[]>(size, packed.ToArray()));
			}

			const int filesOffset = 36 + 8;
			var dataOffset = filesOffset + names.Sum(n => 16 + n.Length + 1);
			using (var writer = new BinaryWriter(File.Create(cabinetPath)))
			{
				// CFHEADER
				writer.Write(Encoding.ASCII.GetBytes("MSCF"));
				writer.Write(0u);
				writer.Write((uint)(dataOffset + blocks.Sum(b => 8 + b.Value.Length)));
				writer.Write(0u);
				writer.Write((uint)filesOffset);
				writer.Write(0u);
				writer.Write((byte)3); // version 1.3
				writer.Write((byte)1);
				writer.Write((ushort)1); // folders
				writer.Write((ushort)files.Length);
				writer.Write((ushort)0); // flags
				writer.Write((ushort)0); // set id
				writer.Write((ushort)0); // cabinet number
				// CFFOLDER
				writer.Write((uint)dataOffset);
				writer.Write((ushort)blocks.Count);
				writer.Write((ushort)1); // MSZIP
				// CFFILE
				var fileOffset = 0u;
				for (var i = 0; i < files.Length; i++)
				{
					writer.Write((uint)contents[i].Length);
					writer.Write(fileOffset);
					writer.Write((ushort)0); // folder
					writer.Write((ushort)0); // date
					writer.Write((ushort)0); // time
					writer.Write((ushort)0x20); // archive attribute
					writer.Write(names[i]);
					writer.Write((byte)0);
					fileOffset += (uint)contents[i].Length;
				}
				// CFDATA
				foreach (var block in blocks)
				{
					writer.Write(0u); // no checksum
					writer.Write((ushort)block.Value.Length);
					writer.Write((ushort)block.Key);
					writer.Write(block.Value);
				}
			}
		}
	}
}
