using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

using Elratix.Pma.Common.PList;
using Elratix.Pma.WsusPublisher.Core;
using Elratix.Pma.WsusPublisher.IO;
using Elratix.Pmm.SupService;

using Xunit;

namespace Elratix.Tests
{
	/// <summary>
	/// The CabReader tests build cabinets by hand, so each field sits exactly where the cabinet
	/// format puts it.
	/// </summary>
	public class CabReaderTests
	{
		/// <summary>
		/// A cabinet of one folder holding one file, "meta.plist", over the given CFDATA blocks
		/// (uncompressed size, stored bytes).
		/// </summary>
		static byte[] Cabinet(int compression, int fileSize, params KeyValuePair<int, byte[]>[] blocks)
		{
			var name = Encoding.ASCII.GetBytes("meta.plist\0");
			var output = new MemoryStream();
			var w = new BinaryWriter(output);
			Action<int[]> ints = values => { foreach (var v in values) w.Write(v); };
			Action<int[]> shorts = values => { foreach (var v in values) w.Write((short)v); };
			w.Write(Encoding.ASCII.GetBytes("MSCF"));
			// The files area starts after the 36-byte header and the single 8-byte CFFOLDER entry.
			// A zero checksum is allowed, as is a total size left at zero.
			ints(new[] { 0, 0, 0, 36 + 8, 0 });
			shorts(new[] { 0x0103, 1, 1, 0, 0, 0 });
			// The data starts after the header, the folder, and the 16 fixed CFFILE bytes plus the
			// name with its terminating zero.
			ints(new[] { 36 + 8 + 16 + name.Length });
			// The compression type is 0 for stored, 1 for MSZIP and 3 for LZX.
			shorts(new[] { blocks.Length, compression });
			ints(new[] { fileSize, 0 });
			shorts(new[] { 0, 0, 0, 0 });
			w.Write(name);
			foreach (var block in blocks)
			{
				// In the cabinet format a zero checksum means the block carries no checksum.
				ints(new[] { 0 });
				shorts(new[] { block.Value.Length, block.Key });
				w.Write(block.Value);
			}
			return output.ToArray();
		}

		static string Extract(byte[] cabinet, string name)
		{
			using (var reader = new CabReader(cabinet))
			{
				byte[] contents;
				int length;
				reader.ExtractFile(name, out contents, out length);
				return contents == null ? "missing " + length : Encoding.ASCII.GetString(contents, 0, length);
			}
		}

		[Fact]
		public void MsZipBlocksMayReferBackIntoThePreviousBlock()
		{
			var first = new MemoryStream();
			first.Write(Encoding.ASCII.GetBytes("CK"));
			// The deflater must be disposed before first.ToArray(), so that its final block is
			// written.
			using (var deflater = new DeflateStream(first, CompressionLevel.Optimal, true))
				deflater.Write(Encoding.ASCII.GetBytes("hello"));
			// A fixed-Huffman block holding only a match of 5 bytes at distance 5: "hello" again.
			var second = new byte[] { (byte)'C', (byte)'K', 3, 19, 0 };
			var cabinet = Cabinet(1, 10, new KeyValuePair<int, byte[]>(5, first.ToArray()), new KeyValuePair<int, byte[]>(5, second));

			// The name is matched case-insensitively. The second block can only decode if the
			// MSZIP history carries over from the first block.
			Assert.Equal("hellohello", Extract(cabinet, "META.plist"));
			// An absent file gives null contents and a length of 0, not an exception.
			Assert.Equal("missing 0", Extract(cabinet, "other.plist"));
		}

		[Fact]
		public void StoredFoldersAreReadAndOtherDataThrows()
		{
			Assert.Equal("plain", Extract(Cabinet(0, 5, new KeyValuePair<int, byte[]>(5, Encoding.ASCII.GetBytes("plain"))), "meta.plist"));
			// The input lacks the "MSCF" signature.
			Assert.Throws<InvalidDataException>(() => Extract(Encoding.ASCII.GetBytes("<plist>not a cabinet at all</plist>"), "meta.plist"));
			Assert.Throws<NotSupportedException>(() => Extract(Cabinet(3, 1, new KeyValuePair<int, byte[]>(1, new byte[1])), "meta.plist"));
			// The MSZIP block lacks its "CK" prefix.
			Assert.Throws<InvalidDataException>(() => Extract(Cabinet(1, 1, new KeyValuePair<int, byte[]>(1, new byte[] { 1, 2, 3 })), "meta.plist"));
		}
	}

	public class AusProductFactoryTests
	{
		[Fact]
		public void ReadsTitlesPlainDescriptionsLanguageCodesAndPostDate()
		{
			var html = "<html><head><title>head</title></head><body><p>Fast &amp; <b>safe</b></p></body></html>";
			var metadata = new PListSerializator().ToXml(new Dictionary<string, object> {
				{ "localization", new Dictionary<string, object> {
					{ "English", new Dictionary<string, object> { { "title", "Update" }, { "description", new Base64Tag(Convert.ToBase64String(Encoding.UTF8.GetBytes(html))) } } },
					{ "Japanese", new Dictionary<string, object> { { "title", "アップデート" } } },
					{ "zh_CN", new Dictionary<string, object> { { "title", "更新" } } } } }
			}, b => b);
			var postDate = new DateTime(2024, 5, 13, 17, 0, 0, DateTimeKind.Utc);

			var product = new AusProductFactory(url => url == "smd" ? metadata : null).ReadFrom("041-1",
				new Dictionary<string, object> { { "ServerMetadataURL", "smd" }, { "PostDate", postDate } });

			Assert.Equal("041-1", product.Id);
			Assert.Equal(postDate, product.PostDate);
			// Language names map to codes, and codes such as "zh_CN" are kept as given.
			Assert.Equal(new[] { "en", "ja", "zh_CN" }, product.Languages);
			Assert.Equal("Update", product.GetInfo("en").Title);
			// The description comes from the body text, with markup stripped and entities decoded.
			// The head title is left out.
			Assert.Equal("Fast & safe", product.GetInfo("en").Description);
			Assert.Equal("アップデート", product.GetInfo("ja").Title);
			Assert.Empty(product.PackagesInfo);
		}
	}

	public class CachedFileStorageTests
	{
		[Fact]
		public void AQueryGivesAFileNameWithoutTheQueryCharacter()
		{
			var dir = Directory.CreateTempSubdirectory("elratix-").FullName;
			var source = new Uri(Path.Combine(dir, "source.cab")).AbsoluteUri;
			File.WriteAllText(Path.Combine(dir, "source.cab"), "cab");
			var storage = new CachedFileStorage(new FsStore(() => Path.Combine(dir, "cache")));
			var path = storage.GetLocalPath(source + "?v=1");
			Assert.Equal("cab", File.ReadAllText(path));
			// Each query gets its own cache file.
			Assert.NotEqual(path, storage.GetLocalPath(source + "?v=2"));
			Assert.DoesNotContain("?", path);
			Directory.Delete(dir, true);
		}
	}

	/// <summary>
	/// These tests change process environment variables, so they share a collection and never run
	/// in parallel with one another.
	/// </summary>
	[Collection("Environment")]
	public class WebClientFactoryTests
	{
		static string ReadRequest(TcpClient client)
		{
			var request = new StringBuilder();
			var stream = client.GetStream();
			while (!request.ToString().EndsWith("\r\n\r\n"))
				request.Append((char)stream.ReadByte());
			return request.ToString();
		}

		static void Answer(TcpClient client, string response)
		{
			var bytes = Encoding.ASCII.GetBytes(response);
			client.GetStream().Write(bytes, 0, bytes.Length);
			client.Close();
		}

		[Fact]
		public async Task DownloadsGoThroughTheProxyWithItsCredentials()
		{
			var listener = new TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			var requests = new List<string>();
			var proxy = Task.Run(() =>
				{
					var client = listener.AcceptTcpClient();
					requests.Add(ReadRequest(client));
					// Connection: close makes the client retry with credentials on a second
					// connection, which the second accept expects.
					Answer(client, "HTTP/1.1 407 Proxy Authentication Required\r\nProxy-Authenticate: Basic realm=\"proxy\"\r\nContent-Length: 0\r\nConnection: close\r\n\r\n");
					client = listener.AcceptTcpClient();
					requests.Add(ReadRequest(client));
					Answer(client, "HTTP/1.1 200 OK\r\nContent-Length: 7\r\nConnection: close\r\n\r\nproxied");
				});
			var variables = new Dictionary<string, string> {
				{ NetProxyConstants.PMM_SUPSVC_NET_PROXY_HOST_VARNAME, "127.0.0.1" },
				{ NetProxyConstants.PMM_SUPSVC_NET_PROXY_PORT_VARNAME, ((IPEndPoint)listener.LocalEndpoint).Port.ToString() },
				{ NetProxyConstants.PMM_SUPSVC_NET_PROXY_USER_VARNAME, "user" },
				{ NetProxyConstants.PMM_SUPSVC_NET_PROXY_PASS_VARNAME, "pass" }
			};
			try
			{
				foreach (var v in variables)
					Environment.SetEnvironmentVariable(v.Key, v.Value);
				using (var client = WebClientFactory.Create())
					Assert.Equal("proxied", client.DownloadString("http://updates.test/catalog"));
			}
			finally
			{
				foreach (var v in variables)
					Environment.SetEnvironmentVariable(v.Key, null);
				listener.Stop();
			}
			// Awaiting the task rethrows any failure from the fake proxy.
			await proxy;

			// The absolute-form request line shows the request went to the proxy. The host
			// updates.test is never resolved.
			Assert.StartsWith("GET http://updates.test/catalog HTTP/1.1", requests[0]);
			Assert.Contains("Proxy-Authorization: Basic " + Convert.ToBase64String(Encoding.ASCII.GetBytes("user:pass")), requests[1]);
		}
	}
}
