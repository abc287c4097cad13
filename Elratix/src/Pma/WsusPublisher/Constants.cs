/*
 * Holds the command names, argument keys, exit codes and key names shared by the publisher's
 * actions; UpdatePublisher returns 10, or 11 once something new was published.
 */
namespace Elratix.Pma.WsusPublisher
{
	public static class Constants
	{
		public const string WSUSP_PUBLISH_CMD = "publish";
		/// <summary>
		/// No errors
		/// </summary>
		public const int WSUSP_PUBLISH_OK = 10;
		/// <summary>
		/// No errors and new products were published
		/// </summary>
		public const int WSUSP_PUBLISH_OK_NEW_UPDATES = 11;

		public const string WSUSP_GET_SIGN_CERT_CMD = "get-sign-cert";
		/// <summary>
		/// These are keys into the dictionary passed to IAction.Run, and UpdatePublisher throws
		/// when catalog is missing.
		/// </summary>
		public const string WSUSP_CATALOG_PARAM = "catalog";
		public const string WSUSP_DATA_DIR_PARAM = "data-dir";
		public const string WSUSP_FILE_NAME_PARAM = "file-name";

		public const string WSUSP_UPDATE_PUBLISHED_INFO_CMD = "published-info";
		public const string WSUSP_UPDATE_INFO_CMD = "update-info";
		public const string WSUSP_REMOVE_CMD = "remove";

		public const string WSUSP_PRODUCT_KEY_NAME = "product-key";
		public const string WSUSP_PRODUCT_PACKAGES_NAME = "packages";
		public const string WSUSP_UPDATE_ID_NAME = "id";
		public const string WSUSP_UPDATE_REVISION_NAME = "revision";

		public const string WSUSP_PUBLISHED_PRODUCTS_HTTP_URL = "/PublishedProductsInfo";

        public const string WSUSP_PRODUCT_META_FILE_NAME = "meta.plist";
	}
}
