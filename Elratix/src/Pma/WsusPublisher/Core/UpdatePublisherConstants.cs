/*
 * Holds the fixed vendor and product names for packages; both names have the same value.
 */
namespace Elratix.Pma.WsusPublisher.Core
{
	static class UpdatePublisherConstants
	{
        public const string PackageVendor = "Apple";
        public const string PackageProduct = "Apple";
    }
}
