using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;

using Elratix.Pma.Common;
using Elratix.Pma.Common.PList;

using mshtml;

namespace Elratix.Pma.WsusPublisher.Core
{
	/// <summary>
	/// Builds an AusProduct from its catalog entry. Titles and descriptions come from the
	/// product's server metadata, downloaded with the given function.
	/// </summary>
	class AusProductFactory
	{
		readonly Func<string, byte[]> _download;

		public AusProductFactory(Func<string, byte[]> download)
		{
			_download = download;
		}

		public AusProduct ReadFrom(string productId, IDictionary<string, object> productData)
		{
			var metadata = new PListSerializator().Read(Encoding.UTF8.GetString(_download(productData.GetDefault<string>("ServerMetadataURL"))));
			var infos = metadata.GetDict("localization", true).ToDictionary(
				x => LanguageCode(x.Key),
				x => ReadInfo((IDictionary<string, object>)x.Value));

			return new AusProduct(productId, productData.GetNullable<DateTime>("PostDate"), new PackagesInfoBuilder().GetPackagesInfo(productData), infos);
		}

		static AusProduct.LocalizedInfo ReadInfo(IDictionary<string, object> localization)
		{
			// The description is HTML held in <data>.
			var description = localization.Get("description") as Base64Tag;
			return new AusProduct.LocalizedInfo {
				Title = localization.GetDefault<string>("title"),
				Description = description == null ? null : HtmlToText(Encoding.UTF8.GetString(Convert.FromBase64String(description.Base64String)))
			};
		}

		static string HtmlToText(string html)
		{
			IHTMLDocument2 document = new HTMLDocument();
			document.write(html);
			document.close();
			return document.body.outerText;
		}

		/// <summary>
		/// A language's English name (English, French) becomes its two-letter code (en, fr); any
		/// other key stays as it is.
		/// </summary>
		static string LanguageCode(string localizationKey)
		{
			var culture = CultureInfo.GetCultures(CultureTypes.NeutralCultures).FirstOrDefault(c => c.EnglishName == localizationKey);
			return culture == null ? localizationKey : culture.TwoLetterISOLanguageName;
		}
	}
}
