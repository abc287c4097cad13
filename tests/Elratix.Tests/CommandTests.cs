using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Text.RegularExpressions;

using Elratix.Pma.Common.PList;
using Elratix.Pma.WsusPublisher;
using Elratix.Pma.WsusPublisher.Core;
using Microsoft.UpdateServices.Administration;

using Xunit;

namespace Elratix.Tests
{
	/// <summary>
	/// Every command run through Program.Main against the WSUS stand-in, each test in a folder of
	/// its own. The stand-in's folder is an environment variable, so these tests run one at a time.
	/// </summary>
	[Collection("Environment")]
	public class CommandTests : IDisposable
	{
		static readonly Dictionary<string, string> Identifiers = new Dictionary<string, string> {
			{ "041-0001", "com.example.update" }, { "041-0002", "com.example.tool" } };

		readonly string _dir = Directory.CreateTempSubdirectory("elratix-").FullName;
		readonly string _catalog;

		public CommandTests()
		{
			Environment.SetEnvironmentVariable("WSUS_STUB_DIR", Path.Combine(_dir, "wsus"));
			var pkgInfo = new MemoryStream();
			using (var gzip = new GZipStream(pkgInfo, CompressionMode.Compress))
				gzip.Write(Encoding.UTF8.GetBytes("<pkg-info identifier=\"com.example.tool\" version=\"2.1\"/>"));
			var packages = new Dictionary<string, string> {
				{ "041-0001", Save("1.pkm", Plist(new Dictionary<string, object> { { "CFBundleIdentifier", "com.example.update" }, { "CFBundleShortVersionString", "1.0" } })) },
				{ "041-0002", Save("2.pkm", pkgInfo.ToArray()) } };
			_catalog = Save("catalog.sucatalog", Plist(new Dictionary<string, object> {
				{ "Products", packages.ToDictionary(p => p.Key, p => (object)new Dictionary<string, object> {
					{ "ServerMetadataURL", Save(p.Key + ".smd", Plist(new Dictionary<string, object> { { "localization", new Dictionary<string, object> {
						{ "English", new Dictionary<string, object> { { "title", "Title " + p.Key },
							{ "description", new Base64Tag(Convert.ToBase64String(Encoding.UTF8.GetBytes("<p>About " + p.Key + "</p>"))) } } } } } })) },
					{ "PostDate", DateTime.UtcNow },
					{ "Packages", new List<object> { new Dictionary<string, object> { { "MetadataURL", p.Value } },
						new Dictionary<string, object> { { "MetadataURL", p.Value + ".missing" } } } } }) } }));
		}

		public void Dispose()
		{
			Environment.SetEnvironmentVariable("WSUS_STUB_DIR", null);
			Directory.Delete(_dir, true);
		}

		static byte[] Plist(object root)
		{
			return new PListSerializator().ToXml(root, b => b);
		}

		string Save(string name, byte[] contents)
		{
			var path = Path.Combine(_dir, name);
			File.WriteAllBytes(path, contents);
			return path;
		}

		/// <summary>
		/// The exit code and what the program logged.
		/// </summary>
		static Tuple<int, string> Run(params string[] args)
		{
			var output = new StringWriter();
			var console = Console.Out;
			Console.SetOut(output);
			try
			{
				return Tuple.Create(Program.Main(args), output.ToString());
			}
			finally
			{
				Console.SetOut(console);
			}
		}

		int Publish(string dataDir, params string[] more)
		{
			return Run(new[] { "publish", "--catalog=" + _catalog, "--data-dir=" + Path.Combine(_dir, dataDir) }.Concat(more).ToArray()).Item1;
		}

		static IDictionary<string, IUpdate> ServerUpdates()
		{
			return AdminProxy.GetUpdateServer().GetUpdates().ToDictionary(u => u.SecurityBulletins[0]);
		}

		[Fact]
		public void PublishBuildsEachProductOnceAndFilters()
		{
			Assert.Equal(Constants.WSUSP_PUBLISH_OK_NEW_UPDATES, Publish("data"));
			var updates = ServerUpdates();
			Assert.Equal(Identifiers.Keys, updates.Keys.OrderBy(k => k));
			foreach (var update in updates)
			{
				var meta = new PListSerializator().Read(Encoding.UTF8.GetString(UpdateMetaInfoRepoFactory.GetProductMetaFile(new WebClient(), update.Value)));
				Assert.Equal(update.Key, meta["product-key"]);
				Assert.Equal(Identifiers[update.Key], ((IDictionary<string, object>)meta.GetArray("packages").Single())["identifier"]);
			}
			Assert.Equal(Constants.WSUSP_PUBLISH_OK, Publish("data"));

			Environment.SetEnvironmentVariable("WSUS_STUB_DIR", Path.Combine(_dir, "other-wsus"));
			Assert.Equal(Constants.WSUSP_PUBLISH_OK_NEW_UPDATES, Publish("other-data", "--filter=041-0002"));
			Assert.Equal(new[] { "041-0002" }, ServerUpdates().Keys);
		}

		void AssertPublishedInfo(string dataDir)
		{
			var file = Path.Combine(_dir, dataDir + ".plist");
			Assert.Equal(0, Run("published-info", "--file-name=" + file, "--data-dir=" + Path.Combine(_dir, dataDir)).Item1);
			var info = new PListSerializator().Read(File.ReadAllText(file));
			var updates = ServerUpdates();
			Assert.Equal(Identifiers.Keys, info.Keys.OrderBy(k => k));
			foreach (var product in info.Select(p => new { p.Key, Value = (IDictionary<string, object>)p.Value }))
			{
				Assert.Equal(updates[product.Key].Id.UpdateId.ToString("D"), product.Value["id"]);
				Assert.Equal(1L, product.Value["revision"]);
				Assert.Equal(Identifiers[product.Key], ((IDictionary<string, object>)product.Value.GetArray("packages").Single())["identifier"]);
			}
		}

		[Fact]
		public void PublishedInfoListsProductsFromTheCacheOrFromTheServer()
		{
			Publish("data");
			AssertPublishedInfo("data");
			AssertPublishedInfo("fresh-data");
		}

		[Fact]
		public void UpdateInfoLogsEachAppleUpdate()
		{
			Publish("data");
			var log = Run("update-info");
			Assert.Equal(0, log.Item1);
			foreach (var update in ServerUpdates())
			{
				Assert.Contains(string.Format("Update {0}\n  wsus id = {1}.1\n  aus id (knoweledgebase article) = {0}\n  sb = {0}\n  product title = Apple\n  company title = Apple",
					update.Key, update.Value.Id.UpdateId), log.Item2);
				Assert.Contains("file name " + update.Value.Id.UpdateId + ".cab", log.Item2);
			}
			Assert.Single(Regex.Matches(Run("update-info", "--n=1").Item2, "^Update ", RegexOptions.Multiline));
			Assert.Equal(2, Regex.Matches(Run("update-info", "--check-cab=true").Item2, "Cab has been downloaded").Count);
		}

		[Fact]
		public void RemoveDeletesOnlyTheFilteredUpdate()
		{
			Publish("data");
			Assert.Equal(0, Run("remove", "--filter=041-0001").Item1);
			var log = Run("update-info").Item2;
			Assert.DoesNotContain("Update 041-0001", log);
			Assert.Contains("Update 041-0002", log);
		}

		[Fact]
		public void GetSignCertSavesTheCertificateAndMissingArgumentsFail()
		{
			var file = Path.Combine(_dir, "signing.cer");
			Assert.Equal(0, Run("get-sign-cert", "--file-name=" + file).Item1);
			Assert.NotEmpty(X509CertificateLoader.LoadCertificateFromFile(file).Thumbprint);

			var failed = Run("get-sign-cert");
			Assert.Equal(1, failed.Item1);
			Assert.Contains("Certificate file name was missed", failed.Item2);
			Assert.Equal(1, Run("no-such-command").Item1);
		}
	}
}
