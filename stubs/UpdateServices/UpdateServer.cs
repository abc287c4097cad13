// Stand-in for the WSUS administration API (Microsoft.UpdateServices.Administration), which
// drives a WSUS server that can't be had here. The "server" is a folder: WSUS_STUB_DIR, else
// wsus-stub under the system's temp folder. updates/ holds a record of each published update
// (its package XML), content/ each update's cabinet, signing.cer the signing certificate.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Xml.Linq;

namespace Microsoft.UpdateServices.Administration
{
	public static class AdminProxy
	{
		public static IUpdateServer GetUpdateServer()
		{
			var dir = Environment.GetEnvironmentVariable("WSUS_STUB_DIR");
			return new UpdateServer(string.IsNullOrEmpty(dir) ? Path.Combine(Path.GetTempPath(), "wsus-stub") : dir);
		}
	}

	public interface IUpdateServer
	{
		IList<IUpdate> GetUpdates();
		IPublisher GetPublisher(string packageXmlPath);
		void DeleteUpdate(Guid updateId);
		IUpdateServerConfiguration GetConfiguration();
	}

	public interface IUpdateServerConfiguration
	{
		/// <summary>
		/// Writes the server's package-signing certificate (DER) to the file.
		/// </summary>
		void GetSigningCertificate(string fileName);
	}

	public interface IUpdate
	{
		UpdateRevisionId Id { get; }
		StringCollection KnowledgebaseArticles { get; }
		StringCollection SecurityBulletins { get; }
		StringCollection ProductTitles { get; }
		StringCollection CompanyTitles { get; }
		IList<IInstallableItem> GetInstallableItems();
	}

	public interface IInstallableItem
	{
		IList<UpdateFile> Files { get; }
	}

	public class UpdateRevisionId
	{
		public Guid UpdateId { get; set; }
		public int RevisionNumber { get; set; }
	}

	public class UpdateFile
	{
		public Uri FileUri { get; set; }
		public string Name { get; set; }
	}

	class UpdateServer : IUpdateServer, IUpdateServerConfiguration
	{
		readonly string _root;

		public UpdateServer(string root)
		{
			_root = Directory.CreateDirectory(root).FullName;
		}

		public IList<IUpdate> GetUpdates()
		{
			return Directory.GetFiles(UpdatesDir(), "*.xml")
				.Select(XElement.Load)
				.Select(p => (IUpdate)new Update(p, Directory.GetFiles(ContentDir((Guid)p.Attribute("PackageId"))).Single()))
				.ToList();
		}

		public IPublisher GetPublisher(string packageXmlPath)
		{
			return new Publisher(XElement.Load(packageXmlPath), this);
		}

		public void DeleteUpdate(Guid updateId)
		{
			if (!File.Exists(RecordPath(updateId)))
				throw new ArgumentException(string.Format("The server has no update {0}", updateId), "updateId");
			File.Delete(RecordPath(updateId));
			Directory.Delete(ContentDir(updateId), true);
		}

		public IUpdateServerConfiguration GetConfiguration()
		{
			return this;
		}

		/// <summary>
		/// When the folder has no certificate, a self-signed one is made and kept, so every later
		/// call copies the same file; the real server exports its configured signing certificate
		/// instead.
		/// </summary>
		public void GetSigningCertificate(string fileName)
		{
			var certificatePath = Path.Combine(_root, "signing.cer");
			if (!File.Exists(certificatePath))
			{
				using (var key = RSA.Create(2048))
				using (var certificate = new CertificateRequest("CN=WSUS Publishers Self-signed", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1)
					.CreateSelfSigned(DateTimeOffset.UtcNow, DateTimeOffset.UtcNow.AddYears(10)))
				{
					File.WriteAllBytes(certificatePath, certificate.Export(X509ContentType.Cert));
				}
			}
			File.Copy(certificatePath, fileName, true);
		}

		internal string RecordPath(Guid updateId)
		{
			return Path.Combine(UpdatesDir(), updateId + ".xml");
		}

		string UpdatesDir()
		{
			return Directory.CreateDirectory(Path.Combine(_root, "updates")).FullName;
		}

		internal string ContentDir(Guid updateId)
		{
			return Directory.CreateDirectory(Path.Combine(_root, "content", updateId.ToString())).FullName;
		}
	}

	/// <summary>
	/// An update that the server holds, read from its record.
	/// </summary>
	class Update : IUpdate, IInstallableItem
	{
		public Update(XElement package, string cabinetPath)
		{
			var properties = package.Element("Properties");
			// The revision is fixed at 1 here, whereas the real server numbers each revision of an
			// update.
			Id = new UpdateRevisionId { UpdateId = (Guid)package.Attribute("PackageId"), RevisionNumber = 1 };
			CompanyTitles = Strings((string)properties.Attribute("VendorName"));
			ProductTitles = Strings(properties.Elements("ProductName").Select(e => e.Value).ToArray());
			SecurityBulletins = Strings((string)properties.Attribute("SecurityBulletinId"));
			KnowledgebaseArticles = Strings((string)properties.Attribute("KnowledgebaseArticleId"));
			Files = new[] { new UpdateFile { FileUri = new Uri(cabinetPath), Name = Path.GetFileName(cabinetPath) } };
		}

		public UpdateRevisionId Id { get; private set; }
		public StringCollection KnowledgebaseArticles { get; private set; }
		public StringCollection SecurityBulletins { get; private set; }
		public StringCollection ProductTitles { get; private set; }
		public StringCollection CompanyTitles { get; private set; }
		public IList<UpdateFile> Files { get; private set; }

		public IList<IInstallableItem> GetInstallableItems()
		{
			return new IInstallableItem[] { this };
		}

		static StringCollection Strings(params string[] values)
		{
			var result = new StringCollection();
			result.AddRange(values);
			return result;
		}
	}
}
