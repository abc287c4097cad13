/*
 * Turns a product dictionary into a list of package descriptions. It collects the non-empty
 * MetadataURL values from the dictionary entries under "Packages", downloads each URL and passes
 * the bytes to PkmInfoReader. A failed download is logged and that package is dropped. Null input,
 * a missing Packages array or no URLs all return a shared read-only empty list.
 */
namespace Elratix.Pma.WsusPublisher.Core {
	using System;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.Linq;
	using Elratix.Pma.Common;
	using Elratix.Pma.Common.PList;
	using Elratix.Pma.WsusPublisher.IO;
	using NLog;

	class PackagesInfoBuilder {
		public IList<IDictionary<string, object>> GetPackagesInfo(IDictionary<string, object> productData)
		{
			if (productData == null) {
				return EmptyCollection;
			}

			var packageList = productData.GetArray("Packages");
			if (packageList == null) {
				return EmptyCollection;
			}

			var metadataList = packageList.OfType<IDictionary<string, object>>()
					.Select(d => d.GetDefault("MetadataURL", string.Empty))
					.Where(s => !string.IsNullOrEmpty(s))
					.ToList();
			
			if (metadataList.Count == 0) {
				return EmptyCollection;
			}

			// Four or more URLs are fetched in parallel, and without AsOrdered that path may
			// return results in a different order from Packages.
			if (metadataList.Count < 4) {
				return metadataList
						.Select(ProcessMetadata)
						.Where(x => x != null)
						.ToList();
			} else {
				return metadataList
						.AsParallel()
						.Select(ProcessMetadata)
						.Where(x => x != null)
						.ToList();
			}
		}

		IDictionary<string, object> ProcessMetadata(string url)
		{
			try {
				using (var wc = WebClientFactory.Create()) {
					return new PkmInfoReader().GetPackageInfo(wc.DownloadData(url));
				}
			} catch (Exception ex) {
				Logger.Warn(ex, "Unable to get package info from {0}", url);
				return null;
			}
		}

        static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		static readonly ReadOnlyCollection<IDictionary<string, object>> EmptyCollection =
			new List<IDictionary<string, object>>().AsReadOnly();
	}
}
