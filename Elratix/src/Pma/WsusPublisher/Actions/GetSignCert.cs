/*
 * Writes the WSUS server's package signing certificate to the path given under the file-name
 * argument, and throws ArgumentException when that argument is absent.
 */
using System.Collections.Generic;
using System;

using Microsoft.UpdateServices.Administration;

using NLog;

using Elratix.Pma.WsusPublisher.IO;

namespace Elratix.Pma.WsusPublisher.Actions;

internal class GetSignCert : IAction 
{
    private static readonly Logger logger = LogManager.GetCurrentClassLogger();

    public int? Run(Dictionary<string, string> arguments, FsStore fsStore)
    {
        if (arguments.ContainsKey(Constants.WSUSP_FILE_NAME_PARAM)) 
        {
            var outFile = arguments[Constants.WSUSP_FILE_NAME_PARAM];
            var updateServerInfo = AdminProxy.GetUpdateServer();
            updateServerInfo.GetConfiguration().GetSigningCertificate(outFile);
            logger.Info("Package signing certificate saved as {0}", outFile);
        }
        else 
        {
            throw new ArgumentException("Certificate file name was missed", "arguments");
        }
        // Returns no result code; success is reported only through the log line above.
        return null;
    }
}
