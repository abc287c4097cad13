using System;
using System.Collections.Generic;
using System.Linq;

using Microsoft.UpdateServices.Administration;

namespace Elratix.Pma.WsusPublisher.Core
{
	static class AppleUpdatesEnumerator
	{
		/// <summary>
		/// The server's updates published under the Apple vendor and product, each with the
		/// product id it was published under (its first non-empty security bulletin).
		/// </summary>
		public static IEnumerable<Tuple<string, IUpdate>> AppleUpdates(IUpdateServer updateServer)
		{
			return from u in updateServer.GetUpdates()
				where u.CompanyTitles.Contains(UpdatePublisherConstants.PackageVendor)
					&& u.ProductTitles.Contains(UpdatePublisherConstants.PackageProduct)
				select Tuple.Create(u.SecurityBulletins.GetFirstNotEmptyString(), u);
		}
	}
}
