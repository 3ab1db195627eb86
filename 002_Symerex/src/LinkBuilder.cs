/*
 * Converts between bare identifiers and colon-separated Spotify URIs: artist and track ids get a
 * fixed prefix, and links are reduced to the text after their last colon.
 */
using System.Linq;
using System.Diagnostics.Contracts;

namespace Symerex {
	public static class LinkBuilder {
		public static string ArtistIdToLink(string id) {
			Contract.Requires<System.ArgumentNullException>(!string.IsNullOrWhiteSpace(id));
			Contract.Requires<System.ArgumentException>(!id.Contains(':'));

			return "spotify:artist:" + id;
		}

		public static string TrackIdToLink(string id) {
			Contract.Requires<System.ArgumentNullException>(!string.IsNullOrWhiteSpace(id));
			Contract.Requires<System.ArgumentException>(!id.Contains(':'));

			return "spotify:track:" + id;
		}
		
		public static string LinkToId(string link) {
			Contract.Requires<System.ArgumentNullException>(!string.IsNullOrWhiteSpace(link));

			// With no colon, LastIndexOf gives -1, so the whole string comes back;
			// "spotify:track:abc" yields "abc".
			return link.Substring(link.LastIndexOf(':') + 1);
		}
	}
}
