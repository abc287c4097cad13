/*
 * Exports a plist-XML summary of every update recorded in the local meta-info repository, keyed by
 * product id. UpdateMetaInfoRepoFactory opens the repository, filling it from the WSUS server if
 * it is new. Each stored meta blob is then decoded as a UTF-8 plist. The update id, revision and
 * product-package array of each entry are gathered into one dictionary, which is written to the
 * output file in a single call.
 */
using System;
using System.IO;


using System.Collections.Generic;

using Elratix.Pma.WsusPublisher.IO;
using Elratix.Pma.Common.PList;
using Elratix.Pma.WsusPublisher.Core;

using NLog;

using IUpdate = Microsoft.UpdateServices.Administration.IUpdate;

namespace Elratix.Pma.WsusPublisher.Actions;

using IUpdateServer = Microsoft.UpdateServices.Administration.IUpdateServer;

internal class PublishedUpdatesInfo : IAction 
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public int? Run(Dictionary<string, string> arguments, FsStore fsStore) 
    {
        if (!arguments.ContainsKey(Constants.WSUSP_FILE_NAME_PARAM))
        {
            throw new ArgumentException("No output name specified", "arguments");
        }

        // Lazy so the WSUS server is contacted only if the factory finds the repository new and
        // has to populate it.
        var updateServer = new Lazy<IUpdateServer>(Microsoft.UpdateServices.Administration.AdminProxy.GetUpdateServer);

        var outFilepath = arguments[Constants.WSUSP_FILE_NAME_PARAM];
        Logger.Debug("Output file path = {0}", outFilepath);

        // FileMode.Create truncates any existing file at this path.
        using (var output = File.Open(outFilepath, FileMode.Create))
        using (var metaRepo = UpdateMetaInfoRepoFactory.Create(fsStore.Root, updateServer)) 
        {
            var result = new Dictionary<string, object>();
            var serializator = new PListSerializator();
            foreach (var item in metaRepo.ReadAll()) 
            {
                IDictionary<string, object> meta = serializator.Read(System.Text.Encoding.UTF8.GetString(item.Value.Item3));
                // Add would throw on a repeated key, but keys come from the table's primary key,
                // so ReadAll yields each at most once.
                result.Add(item.Key, new Dictionary<string, object> {
                    {Constants.WSUSP_UPDATE_ID_NAME, item.Value.Item1.ToString("D") },
                    {Constants.WSUSP_UPDATE_REVISION_NAME, item.Value.Item2},
                    {Constants.WSUSP_PRODUCT_PACKAGES_NAME, meta.GetArray(Constants.WSUSP_PRODUCT_PACKAGES_NAME, true)}
                });
            }
            serializator.ToXml(result, output);
        }
        return null;
    }
}
