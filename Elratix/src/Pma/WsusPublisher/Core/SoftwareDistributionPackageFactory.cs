/*
 * Builds a WSUS SoftwareDistributionPackage for a product under vendor Apple and writes its files
 * into a per-package directory. PrepareFilesForPublishing creates the package and lays out a Bin
 * subdirectory holding a plist meta file with the product id and package info. It then fills the
 * package's fields and localized texts via InitializeSdp, saves the package XML, and rewrites its
 * CreationDate. Finally it returns the paths, the package id and the meta bytes.
 */
namespace Elratix.Pma.WsusPublisher.Core {
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Xml;
	using Elratix.Pma.Common;
	using Elratix.Pma.Common.PList;
	using Elratix.Pma.WsusPublisher.IO;
	using Microsoft.UpdateServices.Administration;

	class SoftwareDistributionPackageFactory {
		const string VendorName = "Apple";
		const int SecurityBulletinIdMaxLength = 15;

		public static PreparedPackageData PrepareFilesForPublishing(AusProduct ausProduct, FsStore fsStore)
		{
			var sdp = new SoftwareDistributionPackage();

			// The resolver names the store's root after sdp's PackageId, so every path taken from
			// result lies under that package's subdirectory of fsStore.
			Func<string> rootPathResolver = () => fsStore.GetSubDir(sdp.PackageId.ToString());
			var result = new FsStore(rootPathResolver);

			var productBinDirectoryPath = result.GetSubDir("Bin");
			var rootUpdateFilePath = Path.Combine(productBinDirectoryPath, Constants.WSUSP_PRODUCT_META_FILE_NAME);

			// InitializeSdp must run before Save so that the saved XML carries the vendor, ids,
			// texts and the command-line item pointing at the meta file.
			InitializeSdp(sdp, ausProduct, rootUpdateFilePath);

			var rootUpdateMeta = new Dictionary<string, object> {
				{Constants.WSUSP_PRODUCT_KEY_NAME, ausProduct.Id},
				{Constants.WSUSP_PRODUCT_PACKAGES_NAME, ausProduct.PackagesInfo}
			};

			// The callback writes the serialized plist to the meta file in Bin and hands the bytes
			// back; whatever ToXml returns becomes Meta.
			var rootUpdateMetaBytes = new PListSerializator().ToXml(rootUpdateMeta, (bytes) => {
				using (var stream = File.Create(rootUpdateFilePath)) {
					stream.Write(bytes, 0, bytes.Length);
				}
				return bytes;
			});

			var xmlFilePath = result.GetFilePath(sdp.PackageId + ".xml");
			sdp.Save(xmlFilePath);

			// Fix up creation date
			var doc = new XmlDocument { XmlResolver = null };
			doc.Load(xmlFilePath);
			// The package is reloaded after Save so the Properties element's CreationDate can be
			// set to the product's PostDate in UTC round-trip format, or to the current UTC time
			// when PostDate is null.
			var properties = doc.SelectSingleNode("//*[local-name() = 'SoftwareDistributionPackage']//*[local-name() = 'Properties']");
			var creationDate = ausProduct.PostDate;
			if (creationDate == null) {
				properties.Attributes["CreationDate"].Value = DateTime.UtcNow.ToString("o");
			} else {
				properties.Attributes["CreationDate"].Value = creationDate.Value.ToUniversalTime().ToString("o");
			}
			doc.Save(xmlFilePath);

			return new PreparedPackageData {
				RootPath = result.Root,
				XmlFilePath = xmlFilePath,
				BinDirectoryPath = productBinDirectoryPath,
				PackageId = sdp.PackageId,
				Meta = rootUpdateMetaBytes
			};
		}

		static SoftwareDistributionPackage InitializeSdp(SoftwareDistributionPackage sdp, AusProduct ausProduct, string rootUpdateFilePath)
		{
			sdp.VendorName = VendorName;

			bool idTruncated = false;
			// Ids longer than 15 characters are cut: a 20-character id keeps its first 15, and the
			// full id is then prefixed in brackets to each description.
			if (ausProduct.Id.Length > SecurityBulletinIdMaxLength) {
				sdp.SecurityBulletinId = ausProduct.Id.Substring(0, SecurityBulletinIdMaxLength);
				idTruncated = true;
			} else {
				sdp.SecurityBulletinId = ausProduct.Id;
			}

			sdp.KnowledgebaseArticleId = sdp.SecurityBulletinId;
			sdp.PackageType = PackageType.Utility;
			sdp.PackageUpdateClassification = PackageUpdateClassification.UpdateRollup;
			sdp.SecurityRating = SecurityRating.Low;

			sdp.ProductNames.Clear();
			sdp.ProductNames.Add(VendorName);

			var rootUpdateItem = new CommandLineItem(rootUpdateFilePath);
			rootUpdateItem.IsInstalledApplicabilityRule = string.Empty;
			rootUpdateItem.IsInstallableApplicabilityRule = string.Empty;
			sdp.InstallableItems.Add(rootUpdateItem);

			foreach (var language in ausProduct.Languages) {
				// Title and Description are stored per language, so CurrentLanguage must be
				// switched before each assignment and is reset to "en" afterwards.
				sdp.CurrentLanguage = language;

				var infoForLanguage = ausProduct.GetInfo(language);
				sdp.Title = LimitString(infoForLanguage.Title, 200);

				var description = idTruncated ? 
					string.Format("[{0}]\r\n{1}", ausProduct.Id, infoForLanguage.Description) : 
					infoForLanguage.Description;
				sdp.Description = LimitString(description, 1500);

				rootUpdateItem.Languages.Add(language);
			}

			sdp.DefaultLanguage = "en";

			sdp.CurrentLanguage = sdp.DefaultLanguage;
			return sdp;
		}

		static string LimitString(string s, int limit)
		{
			const string ellipsis = "...";
			if (s.IsNullOrEmpty() || s.Length <= limit) {
				return s;
			}
			// For example, a 1600-character description becomes its first 1497 characters plus
			// "...", exactly 1500.
			return s.Substring(0, limit - ellipsis.Length) + ellipsis;
		}

		public struct PreparedPackageData {
			public string RootPath { get; set; }
			public string XmlFilePath { get; set; }
			public string BinDirectoryPath { get; set; }
			public Guid PackageId { get; set; }
			public byte[] Meta { get; set; }
		}
	}
}
