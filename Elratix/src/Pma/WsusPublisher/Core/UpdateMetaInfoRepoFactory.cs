/*
 * Opens the update meta-info repository and, when it is new, populates it from the WSUS server.
 * For each Apple update, the first file of the first installable item is downloaded as a cab. The
 * product meta file is extracted from it and parsed as a UTF-8 plist to find the product id. The
 * id, revision and raw meta bytes of all updates are then passed to Initialize in one batch.
 * UpdateInfo also calls GetProductMetaFile on its own to test cab downloads.
 */
using NLog;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text;

using Elratix.Pma.Common;
using Elratix.Pma.Common.PList;
using Elratix.Pma.WsusPublisher.IO;

using IUpdateServer = Microsoft.UpdateServices.Administration.IUpdateServer;
using IUpdate = Microsoft.UpdateServices.Administration.IUpdate;

namespace Elratix.Pma.WsusPublisher.Core;

internal class UpdateMetaInfoRepoFactory 
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public static UpdateMetaInfoRepo Create(string workingDirectory, Lazy<IUpdateServer> updateServer) 
    {
        var repo = new UpdateMetaInfoRepo(workingDirectory);
        
        // Only in this branch is updateServer.Value read, so an initialized repository never
        // contacts the server.
        if (repo.State == UpdateMetaInfoRepoState.New) 
        {
            using (var wc = WebClientFactory.Create()) 
            {
                var meta = new Dictionary<string, Tuple<Guid, int, byte[]>>();
                var plist = new PListSerializator();
                foreach (var updateInfo in AppleUpdatesEnumerator.AppleUpdates(updateServer.Value)) 
                {
                    var update = updateInfo.Item2;
                    // An exception here propagates out of Create before Initialize runs, so the
                    // database stays New.
                    var cabContent = GetProductMetaFile(wc, update);
                    if (cabContent != null) 
                    {
                        var metaInfo = (IDictionary<string, object>)plist.Read(Encoding.UTF8.GetString(cabContent));
                        // Updates whose meta has no product id are logged and skipped rather than
                        // stored.
                        var ausProductId = DictionaryExtensions.GetDefault<string>(metaInfo, Constants.WSUSP_PRODUCT_KEY_NAME, null);
                        if (string.IsNullOrEmpty(ausProductId))
                        {
                            Logger.Error($"Meta file doesn't containt product id ({update.Id.UpdateId}.{update.Id.RevisionNumber})");
                        }
                        else
                        {
                            Logger.Debug($"Processing {update.Id.UpdateId} ({ausProductId}) update");
                            // Dictionary.Add throws if two updates report the same product id.
                            meta.Add(ausProductId, Tuple.Create(update.Id.UpdateId, update.Id.RevisionNumber, cabContent));
                        }
                    }
                }
                // Runs even when no updates qualified, which marks an empty repository as
                // Initialized.
                repo.Initialize(meta);
            }
        }
        return repo;
    }

    /// <summary>
    /// Throws ApplicationException when the update has no installable item or file, and returns
    /// null when the cab lacks the product meta file.
    /// </summary>
    public static byte[] GetProductMetaFile(WebClient wc, IUpdate update) 
    {
        var installableUpdate = update.GetInstallableItems().FirstOrDefault();
        if (installableUpdate == null)
        {
            throw new ApplicationException("Installable item is not available");
        }
        var ufile = installableUpdate.Files.FirstOrDefault();
        if (ufile == null)
        {
            throw new ApplicationException("Update file is not available");
        }
        var cabUri = ufile.FileUri;
        Logger.Debug("Cab file uri for update {0} : {1}", update.Id.UpdateId, cabUri);
        Logger.Trace("Downloading cab...");
        // The whole cab is downloaded into memory before extraction.
        var cabData = wc.DownloadData(cabUri);
        Logger.Trace("Extracting meta from cab...");
        using (var cab = new CabReader(cabData))
        {
            byte[] contents;
            int length;
            cab.ExtractFile(Constants.WSUSP_PRODUCT_META_FILE_NAME, out contents, out length);
            // Null contents together with zero length are taken to mean the file is absent from
            // the archive.
            if (contents == null && length == 0) 
            {
                Logger.Warn("No meta file in cab archive, possibly it's not apple update");
                return null;
            }
            Logger.Trace("Meta file extracted");
            return contents;
        }
    }
}
