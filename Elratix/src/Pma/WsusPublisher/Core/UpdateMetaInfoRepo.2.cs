using System.Data.SQLite;

using Microsoft.UpdateServices.Administration;

using Elratix.Pma.Common;
using Elratix.Pma.Common.PList;


namespace Elratix.Pma.WsusPublisher.Core
{
	enum UpdateMetaInfoRepoState {
		New,
		Initialized
	}


	static class UpdatePublisherConstants
	{
        /// <summary>
        /// Vendor and product names used for the published packages.
        /// </summary>
        public const string PackageVendor = "Apple";
        public const string PackageProduct = "Apple";
    }
}
