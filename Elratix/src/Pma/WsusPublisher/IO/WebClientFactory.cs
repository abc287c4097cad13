/*
 * Builds a WebClient whose proxy comes from environment variables. With no proxy host set, the
 * client keeps its default proxy. Otherwise the type, host and port form the proxy address, and a
 * set user adds credentials with the password variable.
 */
using System;
using System.Net;

using Elratix.Pma.Common;
using Elratix.Pmm.SupService;

namespace Elratix.Pma.WsusPublisher.IO
{
	/// <summary>
	/// Makes web clients that go through the proxy named by the NetProxyConstants environment
	/// variables, when the host one is set.
	/// </summary>
	static class WebClientFactory
	{
		public static WebClient Create()
		{
			var client = new WebClient();
			var host = Environment.GetEnvironmentVariable(NetProxyConstants.PMM_SUPSVC_NET_PROXY_HOST_VARNAME);
			if (host.IsNullOrEmpty())
				return client;

			var type = Environment.GetEnvironmentVariable(NetProxyConstants.PMM_SUPSVC_NET_PROXY_TYPE_VARNAME);
			var port = Environment.GetEnvironmentVariable(NetProxyConstants.PMM_SUPSVC_NET_PROXY_PORT_VARNAME);
			// An empty type gives http, and an empty port gives -1, which UriBuilder takes as the
			// scheme's default port; a port that is not a number makes int.Parse throw.
			var proxy = new WebProxy(new UriBuilder(type.IsNullOrEmpty() ? "http" : type, host, port.IsNullOrEmpty() ? -1 : int.Parse(port)).Uri);

			var user = Environment.GetEnvironmentVariable(NetProxyConstants.PMM_SUPSVC_NET_PROXY_USER_VARNAME);
			if (!user.IsNullOrEmpty())
				proxy.Credentials = new NetworkCredential(user, Environment.GetEnvironmentVariable(NetProxyConstants.PMM_SUPSVC_NET_PROXY_PASS_VARNAME));

			client.Proxy = proxy;
			return client;
		}
	}
}
