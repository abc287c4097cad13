// Stand-in for the WSUS administration API's package description (see UpdateServer.cs). Save
// writes the package as XML, which GetPublisher reads back.
using System;
using System.Collections.Generic;
using System.Collections.Specialized;
using System.IO;
using System.Linq;
using System.Xml.Linq;

namespace Microsoft.UpdateServices.Administration
{
	public enum PackageType
	{
		Utility
	}

	/// <summary>
	/// Only UpdateRollup here, while the real enum also has Critical, Security and other
	/// classifications.
	/// </summary>
	public enum PackageUpdateClassification
	{
		UpdateRollup
	}

	public enum SecurityRating
	{
		Low
	}

	public class SoftwareDistributionPackage
	{
		readonly Dictionary<string, string> _titles = new Dictionary<string, string>();
		readonly Dictionary<string, string> _descriptions = new Dictionary<string, string>();

		public SoftwareDistributionPackage()
		{
			PackageId = Guid.NewGuid();
			ProductNames = new StringCollection();
			InstallableItems = new List<CommandLineItem>();
		}

		public Guid PackageId { get; private set; }
		public string VendorName { get; set; }
		public string SecurityBulletinId { get; set; }
		public string KnowledgebaseArticleId { get; set; }
		public PackageType PackageType { get; set; }
		public PackageUpdateClassification PackageUpdateClassification { get; set; }
		public SecurityRating SecurityRating { get; set; }
		public StringCollection ProductNames { get; private set; }
		public List<CommandLineItem> InstallableItems { get; private set; }
		public string CurrentLanguage { get; set; }
		public string DefaultLanguage { get; set; }

		/// <summary>
		/// The title in the current language.
		/// </summary>
		public string Title
		{
			get { return _titles.GetValueOrDefault(CurrentLanguage); }
			set { _titles[CurrentLanguage] = value; }
		}

		/// <summary>
		/// The description in the current language.
		/// </summary>
		public string Description
		{
			get { return _descriptions.GetValueOrDefault(CurrentLanguage); }
			set { _descriptions[CurrentLanguage] = value; }
		}

		/// <summary>
		/// Writes a small XML of its own, read back by this stub's GetPublisher, rather than the
		/// package format the real Save writes.
		/// </summary>
		public void Save(string path)
		{
			new XElement("SoftwareDistributionPackage",
				new XAttribute("PackageId", PackageId),
				new XElement("Properties",
					new XAttribute("CreationDate", DateTime.UtcNow.ToString("o")),
					new XAttribute("VendorName", VendorName),
					new XAttribute("SecurityBulletinId", SecurityBulletinId),
					new XAttribute("KnowledgebaseArticleId", KnowledgebaseArticleId),
					new XAttribute("PackageType", PackageType),
					new XAttribute("PackageUpdateClassification", PackageUpdateClassification),
					new XAttribute("SecurityRating", SecurityRating),
					new XAttribute("DefaultLanguage", DefaultLanguage),
					ProductNames.Cast<string>().Select(p => new XElement("ProductName", p))),
				_titles.Keys.Select(l => new XElement("LocalizedProperties",
					new XAttribute("Language", l),
					new XElement("Title", _titles[l]),
					new XElement("Description", _descriptions.GetValueOrDefault(l)))),
				InstallableItems.Select(i => new XElement("CommandLineItem",
					new XAttribute("File", Path.GetFileName(i.FilePath)),
					new XAttribute("IsInstalledApplicabilityRule", i.IsInstalledApplicabilityRule),
					new XAttribute("IsInstallableApplicabilityRule", i.IsInstallableApplicabilityRule),
					i.Languages.Cast<string>().Select(l => new XElement("Language", l))))
			).Save(path);
		}
	}

	public class CommandLineItem
	{
		public CommandLineItem(string filePath)
		{
			FilePath = filePath;
			Languages = new StringCollection();
		}

		public string FilePath { get; private set; }
		public string IsInstalledApplicabilityRule { get; set; }
		public string IsInstallableApplicabilityRule { get; set; }
		public StringCollection Languages { get; private set; }
	}
}
