/*
 * Reads one package metadata document from raw bytes and reduces it to a small dictionary with
 * identifier, version and optional postinstall-action and content-type. The bytes are gunzipped
 * first when they start with the gzip magic bytes. Two XML shapes are accepted: a /plist root read
 * through PListSerializator, or a /pkg-info root whose attributes carry the values. Any failure,
 * including a missing identifier or version, is logged in GetPackageInfo and turned into the
 * shared empty dictionary.
 */
namespace Elratix.Pma.WsusPublisher.Core {
	using System;
	using System.Collections.Generic;
	using System.Xml;
	using System.Linq;
	using System.IO;
	using System.IO.Compression;
	using Elratix.Pma.Common;
	using Elratix.Pma.Common.PList;
	using NLog;

	class PkmInfoReader {
		public IDictionary<string, object> GetPackageInfo(byte[] data)
		{
			try {
				return ReadPkm(ParsePkmData(data));
			} catch (Exception ex) {
				Logger.Warn(ex, "Unable to get package info");
				return EmptyDictionary;
			}
		}

		static readonly Logger Logger = LogManager.GetCurrentClassLogger();

		const UInt16 GZipLeadBytes = 0x8b1f;

		static bool IsGZipCompressedData(byte[] data)
		{
			// BitConverter reads the first two bytes in machine order, so on little-endian
			// hardware the bytes 1F 8B give 0x8B1F. Input shorter than two bytes is never treated
			// as compressed.
			return (data.Length >= 2) && BitConverter.ToUInt16(data, 0) == GZipLeadBytes;
		}

		static IDictionary<string, object> ReadPkm(XmlDocument doc)
		{
			var plistNode = doc.SelectSingleNode("/plist");
			if (plistNode != null) {
				var plistSerializator = new PListSerializator();
				var plist = (IDictionary<string, object>)plistSerializator.Read(plistNode);
				return PostProcessPList(plist);
			}

			var pkgInfoNode = doc.SelectSingleNode("/pkg-info");
			if (pkgInfoNode != null && pkgInfoNode.Attributes != null) {
				// Attribute names become dictionary keys as written; XML forbids repeated
				// attributes, so ToDictionary meets no duplicate keys.
				var pkgInfo = pkgInfoNode.Attributes
						.OfType<XmlAttribute>()
						.ToDictionary(a => a.Name, a => (object)a.Value);
				return PostProcessPkgInfo(pkgInfo);
			}

			return EmptyDictionary;
		}

		static IDictionary<string, object> PostProcessPList(IDictionary<string, object> plist)
		{
			var identifier = plist.Get("CFBundleIdentifier");
			var version = plist.Get("CFBundleShortVersionString");
			if (identifier == null || version == null) {
				throw new ApplicationException("Incorrect pkm's plist");
			}

			var info = new Dictionary<string, object> {
				{"identifier", identifier},
				{"version", version}
			};

			var restart = plist.Get("IFPkgFlagRestartAction");
			// Only the exact value RequiredRestart maps to postinstall-action "restart"; any other
			// restart flag adds nothing.
			if (restart != null && restart.ToString() == "RequiredRestart") {
				info.Add("postinstall-action", "restart");
			}

			return info;
		}

		static IDictionary<string, object> PostProcessPkgInfo(IDictionary<string, object> pkgInfo)
		{
			var identifier = pkgInfo.Get("identifier");
			var version = pkgInfo.Get("version");
			if (identifier == null || version == null) {
				throw new ApplicationException("Incorrect pkg-info");
			}

			var info = new Dictionary<string, object> {
				{"identifier", identifier},
				{"version", version}
			};

			var postInstallAction = pkgInfo.Get("postinstall-action");
			if (postInstallAction != null) {
				info.Add("postinstall-action", postInstallAction);
			}

			var contentType = pkgInfo.Get("content-type");
			if (contentType != null) {
				info.Add("content-type", contentType);
			}

			return info;
		}

		static XmlDocument ParsePkmData(byte[] data)
		{
			Stream stream = new MemoryStream(data, false);
			if (IsGZipCompressedData(data)) {
				stream = new GZipStream(stream, CompressionMode.Decompress);
			}

			// XmlResolver is null, so Load does not fetch external DTDs or entities.
			var doc = new XmlDocument { XmlResolver = null };
			doc.Load(stream);
			return doc;
		}

		static readonly IDictionary<string, object> EmptyDictionary = new Dictionary<string, object>();
	}
}
