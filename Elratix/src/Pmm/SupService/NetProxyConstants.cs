namespace Elratix.Pmm.SupService {
	/// <summary>
	/// Env variables names for proxy configuration using with supass
	/// </summary>
	public static class NetProxyConstants {
		/// <summary>
		/// Environment variable names read for the outbound proxy settings; user name and password
		/// are optional credentials.
		/// </summary>
		public const string PMM_SUPSVC_NET_PROXY_TYPE_VARNAME = "NetProxyType";
		public const string PMM_SUPSVC_NET_PROXY_HOST_VARNAME = "NetProxyHost";
		public const string PMM_SUPSVC_NET_PROXY_PORT_VARNAME = "NetProxyPort";
		public const string PMM_SUPSVC_NET_PROXY_USER_VARNAME = "NetProxyUserName";
		public const string PMM_SUPSVC_NET_PROXY_PASS_VARNAME = "NetProxyUserPassword";
	}
}
