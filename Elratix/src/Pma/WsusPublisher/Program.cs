/*
 * Picks an action factory by the first argument and runs a new action with the remaining
 * arguments, as a name-to-value dictionary, and a data-folder store; an unknown command or a
 * thrown exception exits with 1.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

using NLog;

using Elratix.Pma.Common;
using Elratix.Pma.WsusPublisher.Actions;
using Elratix.Pma.WsusPublisher.IO;

namespace Elratix.Pma.WsusPublisher
{
	/// <summary>
	/// Runs the command named by the first argument with the --name=value pairs that follow.
	/// </summary>
	static class Program
	{
		static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		static readonly Dictionary<string, Func<IAction>> Actions = new Dictionary<string, Func<IAction>> {
			{Constants.WSUSP_PUBLISH_CMD, () => new UpdatePublisher()},
			{Constants.WSUSP_GET_SIGN_CERT_CMD, () => new GetSignCert()},
			{Constants.WSUSP_UPDATE_PUBLISHED_INFO_CMD, () => new PublishedUpdatesInfo()},
			{Constants.WSUSP_UPDATE_INFO_CMD, () => new UpdateInfo()},
			{Constants.WSUSP_REMOVE_CMD, () => new UpdateRemover()}
		};

		public static int Main(string[] args)
		{
			Func<IAction> action;
			if (args.Length == 0 || !Actions.TryGetValue(args[0], out action))
			{
				Console.Error.WriteLine("Usage: COMMAND --name=value ...\nCommands: {0}", string.Join(", ", Actions.Keys));
				return 1;
			}

			try
			{
				// Leading dashes are trimmed and the split is at the first '=', so --dir=a=b gives
				// dir mapped to a=b and --flag gives an empty value; a repeated name makes
				// ToDictionary throw into the catch below.
				var arguments = args.Skip(1)
					.Select(a => a.TrimStart('-').Split(new[] {'='}, 2))
					.ToDictionary(a => a[0], a => a.Length > 1 ? a[1] : string.Empty);
				// The root is resolved lazily, so the folder is created only when a command first
				// uses the store.
				var fsStore = new FsStore(() => arguments.GetDefault(Constants.WSUSP_DATA_DIR_PARAM) ?? Directory.GetCurrentDirectory());
				return action().Run(arguments, fsStore) ?? 0;
			}
			catch (Exception ex)
			{
				Logger.Error(ex, "Command '{0}' failed", args[0]);
				return 1;
			}
		}
	}
}
