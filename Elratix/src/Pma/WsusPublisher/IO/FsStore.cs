using System;
using System.IO;

namespace Elratix.Pma.WsusPublisher.IO
{
	/// <summary>
	/// A folder on disk, resolved when it is first needed, with its subfolders and files. Folders
	/// are created when they are asked for.
	/// </summary>
	class FsStore
	{
		readonly Lazy<string> _root;

		public FsStore(Func<string> rootResolver)
		{
			_root = new Lazy<string>(() => Directory.CreateDirectory(rootResolver()).FullName);
		}

		public string Root
		{
			get { return _root.Value; }
		}

		public string GetSubDir(string name)
		{
			return Directory.CreateDirectory(Path.Combine(Root, name)).FullName;
		}

		/// <summary>
		/// The path of the file under Root, or under Root/subDirectory.
		/// </summary>
		public string GetFilePath(string fileName, string subDirectory = null)
		{
			return Path.Combine(subDirectory == null ? Root : GetSubDir(subDirectory), fileName);
		}
	}
}
