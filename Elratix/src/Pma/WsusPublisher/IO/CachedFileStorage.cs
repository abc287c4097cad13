using System;
using System.IO;
using NLog;
using Elratix.Pma.Common;

namespace Elratix.Pma.WsusPublisher.IO
{
  /// <summary>
  /// Store files in local directory according to their source URI address
  /// </summary>
  class CachedFileStorage
  {
    static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    readonly FsStore _store;

    /// <summary>
    /// Create instance with specified storage
    /// </summary>
    /// <param name="store">storage to use for cached files</param>
    public CachedFileStorage (FsStore store)
    {
      _store = store;
    }

    /// <summary>
    /// Return local path of specified URI source file
    /// </summary>
    /// <param name="uriString">file Uri, as string</param>
    /// <returns>local path, after downloading/caching file</returns>
    public string GetLocalPath (string uriString)
    {
      // Empty or null input yields an empty path rather than an exception.
      if (uriString.IsNullOrEmpty())
      {
        return string.Empty;
      }

      Logger.Trace("Uri requested: {0}", uriString);
      var uri = new Uri(uriString);
      // The query string is kept, escaped into the file name, so addresses that differ only in
      // their query map to different cache entries and no '?' reaches the path.
      var pathAndQuery = uri.AbsolutePath + Uri.EscapeDataString(uri.Query);
      // Strips the root so the cache path stays relative to the store, for example
      // "/updates/a.cab?x=1" becomes "updates/a.cab%3Fx%3D1".
      var url = pathAndQuery.Substring(Path.GetPathRoot(pathAndQuery).Length);

      var filePath = _store.GetFilePath(Path.GetFileName(url), Path.GetDirectoryName(url));
      if (File.Exists(filePath))
      {
        Logger.Trace("Found cached data @ '{0}'", filePath);
        return filePath;
      }

      // Downloading to a side name means an interrupted transfer never leaves a partial file at
      // filePath, which the exists check would later return as cached.
      var tempFilePath = filePath + ".download";
      try
      {
        Logger.Trace("Not in cache, will download to '{0}'", tempFilePath);
        using (var client = WebClientFactory.Create())
        {
          client.DownloadFile(uri, tempFilePath);
        }

        File.Move(tempFilePath, filePath);
        Logger.Trace("Content saved @ '{0}'", filePath);

        return filePath;
      }
      catch
      {
        // Removes the partial download and rethrows, so the next call retries from scratch.
        if (File.Exists(tempFilePath))
        {
          File.Delete(tempFilePath);
        }
        throw;
      }
    }
  }
}
