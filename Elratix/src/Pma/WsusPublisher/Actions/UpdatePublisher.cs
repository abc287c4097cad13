/*
 * Publishes to the WSUS server each product in a plist catalog that is not already there. Run
 * checks for the catalog argument, parses the file and builds a product-id filter. DoRun then
 * walks the catalog's Products dictionary and skips filtered and already published ids. For each
 * remaining product it prepares package files in a temporary store, publishes them, records meta
 * info and deletes the temporary directory. Errors are logged and counted per product.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Xml;

using Microsoft.UpdateServices.Administration;

using NLog;

using Elratix.Pma.Common;
using Elratix.Pma.Common.PList;
using Elratix.Pma.WsusPublisher.Core;
using Elratix.Pma.WsusPublisher.IO;


namespace Elratix.Pma.WsusPublisher.Actions
{
	internal class UpdatePublisher
		: IAction
	{
		static readonly Logger Logger = LogManager.GetCurrentClassLogger();


		public int? Run(Dictionary<string, string> arguments, FsStore fsStore)
		{
			// The catalog path is required, while the filter is optional and read with GetDefault.
			if (!arguments.ContainsKey(Constants.WSUSP_CATALOG_PARAM))
				throw new ArgumentException("No catalog name specified", "arguments");

			return DoRun(
				fsStore, LoadPListFromFile(arguments[Constants.WSUSP_CATALOG_PARAM]),
				StringPredicateBuilder.Make(arguments.GetDefault("filter"))
			);
		}

		private int? DoRun(FsStore fsStore, IDictionary<string, object> catalog,
			Func<string, bool> filter
		)
			{
			// The server is lazy, so the loop first connects only after some product passes the
			// filter.
			var updateServer = new Lazy<IUpdateServer>(AdminProxy.GetUpdateServer);

			var catalogProductsDict = catalog.GetDict("Products", true);

			// The temp subdirectory store is created on the first package prepared.
			var tempDirStore = new Lazy<FsStore>(() =>
				new FsStore(() => fsStore.GetSubDir("temp"))
			);

			using (var proxyWC = WebClientFactory.Create()) {

				using (var meta = UpdateMetaInfoRepoFactory.Create(fsStore.Root, updateServer)) {
					// Built once, on first use, by mapping each enumerated update's id and
					// revision through the meta repository; updates with no recorded product id
					// are dropped.
					var publishedProductIds = new Lazy<HashSet<string>>(() => {
						return new HashSet<string>(
							from x in AppleUpdatesEnumerator.AppleUpdates(updateServer.Value)
							let u = x.Item2
							select meta.AusProductIdByUpdateId(u.Id.UpdateId, u.Id.RevisionNumber)
							into s where !s.IsNullOrEmpty() select s
						);
                    });

					var ausProductFactory = new AusProductFactory(proxyWC.DownloadData);

					// This counts every catalog entry, filtered ones included.
					int total = catalogProductsDict.Count;
					int filtered = 0;

					// statistics
					int failed = 0;
					int packagesPublished = 0;
					int alreadyPublished = 0;

					var publisherLogger = LogManager.GetLogger("IPublisher");

					foreach(var i in catalogProductsDict) {
						string productId = i.Key;
						if (!filter(i.Key)) {
							++filtered;
							continue;
						}

						if (publishedProductIds.Value.Contains(productId)) {
							Logger.Trace("Package '{0}' already published", productId);
							++alreadyPublished;
							continue;
						}

						string bundleRootPath = string.Empty;
						try {
							// The cast of the entry sits inside the try, so an entry that is not a
							// dictionary counts as failed instead of ending the run.
							var pkgData = SoftwareDistributionPackageFactory
								.PrepareFilesForPublishing(ausProductFactory.ReadFrom(productId, (IDictionary<string, object>)i.Value), tempDirStore.Value);

							bundleRootPath = pkgData.RootPath;

							Logger.Trace(
								"Package data ready to publishing @ '{0}'",
								Path.GetFullPath(bundleRootPath)
							);

							IPublisher publisher = updateServer.Value.GetPublisher(pkgData.XmlFilePath);

							publisher.ProgressHandler += (s, e) => publisherLogger.Trace(
								"{0} of {1} : {2}", e.CurrentProgress, e.UpperProgressBound, e.ProgressInfo
							);
							Logger.Info("Publishing package...");
							// Meta info is inserted only after PublishPackage returns, so a failed
							// publish leaves no record for this id.
							publisher.PublishPackage(pkgData.BinDirectoryPath, null);

							// Insert update meta info
							meta.Insert(productId, pkgData.PackageId, 1, pkgData.Meta);

							Logger.Info("'{0}' publishing finished", productId);

							++packagesPublished;
						}
						catch(Exception ex) {
							Logger.Error(ex, "Unable to publish product '{0}'", productId);
							++failed;
						}

						// This runs after both success and failure; if preparation threw before
						// RootPath was set, there is nothing to delete.
						if (!string.IsNullOrEmpty(bundleRootPath)) {
							var fullBundleRootPath = Path.GetFullPath(bundleRootPath);
							// remove the package temporary directory
							if (Directory.Exists(fullBundleRootPath)) {
								Directory.Delete(fullBundleRootPath, true);
							}
						}

					}

					Logger.Info("Publishing summary:\r\n  total products = {0}\r\n  published = {1}\r\n  filtered = {2}\r\n  failed = {3}\r\n  already published = {4}",
						total, packagesPublished, filtered, failed, alreadyPublished
					);

					// Failures don't change the code. For example, 2 filtered, 1 already
					// published, 1 failed and 1 published returns 11, and none published returns
					// 10.
					return packagesPublished == 0
						? Constants.WSUSP_PUBLISH_OK
						: Constants.WSUSP_PUBLISH_OK_NEW_UPDATES
					;
				}

			}
		}

		private static IDictionary<string, object> LoadPListFromFile(string path)
		{
			var plistReader = new PListSerializator();

			// A null XmlResolver keeps external DTDs and entities from being fetched.
			var doc = new XmlDocument {
				XmlResolver = null
			};
			doc.Load(path);
			var root = doc.SelectSingleNode("/plist");

			// The as-cast yields null when the top-level plist value is not a dictionary.
			return plistReader.Read(root) as IDictionary<string, object>;
		}
	}
}
