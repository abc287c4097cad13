/*
 * Deletes from the WSUS server every enumerated update whose security bulletin id passes the
 * filter built from the optional filter argument. Each deletion is tried on its own; a failure is
 * logged as a warning and the loop goes on.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.UpdateServices.Administration;

using NLog;

using Elratix.Pma.Common;
using Elratix.Pma.WsusPublisher.Core;


namespace Elratix.Pma.WsusPublisher.Actions
{
	internal class UpdateRemover : IAction
	{
		public UpdateRemover()
		{}


		public int? Run(Dictionary<string, string> arguments, IO.FsStore fsStore)
		{
			var sbidFilter = WsusPackageFilterBuilder.BySecurityBulletinId(arguments.GetDefault("filter"));

			var updateServer = AdminProxy.GetUpdateServer();

			// ToList gathers every match before the first deletion, so enumeration is finished
			// before the server changes.
			var updates = (
				from x in AppleUpdatesEnumerator.AppleUpdates(updateServer)
				where sbidFilter(x.Item2) select x
			).ToList();

			Logger.Info(String.Format("Found {0} updates to remove", updates.Count));

			foreach (var x in updates) {
				var productName = x.Item1;
				var update = x.Item2;

				Logger.Debug(String.Format(
					"Removing '{0}' update {1}",
					productName, update.Id.UpdateId
				));


				try {
					updateServer.DeleteUpdate(update.Id.UpdateId);

					Logger.Debug(String.Format("Update '{0}' ({1}) removed", productName, update.Id.UpdateId));
				}
				catch(Exception ex) {
					Logger.Warn(ex, String.Format("Failed to remove update '{0}' ({1})", productName, update.Id.UpdateId));
				}

			}

			// This action returns no exit code.
			return null;
		}


		static readonly NLog.Logger Logger = NLog.LogManager.GetCurrentClassLogger();

	}
}
