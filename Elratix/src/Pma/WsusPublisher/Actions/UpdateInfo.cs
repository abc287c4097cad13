/*
 * Logs diagnostic details for the Apple updates found on the WSUS server. The 'filter', 'n' and
 * 'check-cab' arguments are read first, and an update sequence is built from them, filtered by
 * security bulletin and optionally capped in length. For each update a multi-line summary is
 * logged. With check-cab, the update's cab is also fetched through
 * UpdateMetaInfoRepoFactory.GetProductMetaFile, and a failure is logged as a warning so the loop
 * carries on with the next update.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using Microsoft.UpdateServices.Administration;
using Elratix.Pma.Common;
using Elratix.Pma.Common.PList;
using Elratix.Pma.WsusPublisher.Core;
using Elratix.Pma.WsusPublisher.IO;

using NLog;
using IInstallableItem = Microsoft.UpdateServices.Administration.IInstallableItem;

using UpdateFile = Microsoft.UpdateServices.Administration.UpdateFile;

namespace Elratix.Pma.WsusPublisher.Actions;

internal class UpdateInfo : IAction 
{
    private static readonly Logger Logger = LogManager.GetCurrentClassLogger();

    public int? Run(Dictionary<string, string> arguments, FsStore fsStore) 
    {
        // A missing 'filter' passes null, which BySecurityBulletinId turns into a match-all
        // predicate.
        var wsusFilterDelegate = WsusPackageFilterBuilder.BySecurityBulletinId(DictionaryExtensions.GetDefault(arguments, "filter", null as string));

        // Null means no limit; e.g. "5" gives 5, while "0", "-3", "abc" or a missing value all
        // give null.
        var updateLimit = GetInt(arguments, "n");

        // Only text that bool.TryParse reads as true, such as "true" or "True", enables the cab
        // check.
        var checkCab = GetBool(arguments, "check-cab");

        var appleUpdates = AppleUpdatesEnumerator.AppleUpdates(AdminProxy.GetUpdateServer()).Where(x => wsusFilterDelegate(x.Item2))
                                       .Select(x => new {sb = x.Item1, update = x.Item2});

        if (updateLimit.HasValue) 
        {
            appleUpdates = appleUpdates.Take(updateLimit.Value);
        }

        // Describes the first file of the first installable item, or adds nothing when either is
        // missing, so updates without files are still logged.
        Func<IUpdate, string> additionalInfo = (update) => {
            var ufile = update.GetInstallableItems().FirstOrDefault()?.Files.FirstOrDefault();
            if (ufile != null) 
            {
                return $"\n  file uri {ufile.FileUri}" + 
                        $"\n  file name {ufile.Name}";
            }
            return string.Empty;
        };

        // One WebClient is shared by every cab download in the loop and disposed after it.
        using (var wc = WebClientFactory.Create()) 
        {
        foreach (var update in appleUpdates) 
        {
            Logger.Info($"Update {update.sb}" +
                    $"\n  wsus id = {update.update.Id.UpdateId}.{update.update.Id.RevisionNumber}" + 
                    $"\n  aus id (knoweledgebase article) = {update.update.KnowledgebaseArticles.GetFirstNotEmptyString()}" + 
                    $"\n  sb = {update.update.SecurityBulletins.GetFirstNotEmptyString()}" +
                    $"\n  product title = {update.update.ProductTitles.GetFirstNotEmptyString()}" +
                    $"\n  company title = {update.update.CompanyTitles.GetFirstNotEmptyString()}" +
                    additionalInfo(update.update));

            if (checkCab) 
            {
                try 
                {
                    var cabContent = UpdateMetaInfoRepoFactory.GetProductMetaFile(wc, update.update);
                    // A null result means the cab downloaded but held no product meta file.
                    if (cabContent != null) 
                    {
                        Logger.Info("Cab has been downloaded for update {0}", update.sb);
                    }
                }
                catch (Exception ex) 
                {
                    Logger.Warn(ex, string.Format("Unable to download cab file for update {0}", update.sb));
                }
            }
        }
        }
        return null;
    }

    /// <summary>
    /// Returns only positive integers; an empty, unparsable, zero or negative value yields null.
    /// </summary>
    private int? GetInt(Dictionary<string, string> arguments, string argName) 
    {
        var strValue = DictionaryExtensions.GetDefault(arguments, argName, null as string);
        if (string.IsNullOrEmpty(strValue))
        {
            return null;
        }
        int intValue = 0;
        if (!int.TryParse(strValue, out intValue)) 
        {
            return null;
        }
        return intValue > 0 ? intValue : null;
    }

    /// <summary>
    /// Falls back to false for a missing, empty or unparsable value.
    /// </summary>
    private bool GetBool(Dictionary<string, string> arguments, string argName) 
    {
        var strValue = DictionaryExtensions.GetDefault(arguments, argName, null as string);
        if (string.IsNullOrEmpty(strValue))
        {
            return false;
        }
        var value = false;
        if (!bool.TryParse(strValue, out value)) 
        {
            return false;
        }
        return value;
    }
}
