/*
 * Holds the host address as strings and as parsed Uri values; the API address adds "api/" to the
 * host, and the live address reuses the host unchanged.
 */
using System;

namespace Symerex {
	static class Constants {
		public const string BaseUrl = "http://party-host.example/";

		public const string ApiBaseUrl = BaseUrl + "api/";

		public static readonly Uri BaseUri = new Uri(BaseUrl);

		public static readonly Uri ApiBaseUri = new Uri(ApiBaseUrl);

		public const string LiveApiUrl = BaseUrl;

		public static readonly Uri LiveApiUri = new Uri(LiveApiUrl);
	}

}
