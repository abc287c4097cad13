using System;
using System.Collections.Generic;

namespace Elratix.Pma.WsusPublisher.Core
{
	/// <summary>
	/// A product of the Apple software-update catalog, with its title and description in each of
	/// its languages (WSUS language codes).
	/// </summary>
	class AusProduct
	{
		readonly IDictionary<string, LocalizedInfo> _infos;

		public AusProduct(string id, DateTime? postDate, IList<IDictionary<string, object>> packagesInfo, IDictionary<string, LocalizedInfo> infos)
		{
			Id = id;
			PostDate = postDate;
			PackagesInfo = packagesInfo;
			_infos = infos;
		}

		public string Id { get; private set; }

		public DateTime? PostDate { get; private set; }

		public IList<IDictionary<string, object>> PackagesInfo { get; private set; }

		public IEnumerable<string> Languages
		{
			get { return _infos.Keys; }
		}

		public LocalizedInfo GetInfo(string language)
		{
			return _infos[language];
		}

		public class LocalizedInfo
		{
			public string Title { get; set; }
			public string Description { get; set; }
		}
	}
}
