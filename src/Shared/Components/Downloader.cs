/*
 * Fetches a URL and writes the response body to a file, reporting the outcome as a bool instead of
 * throwing.
 */
using System;
using System.IO;
using System.Net.Http;
using System.Threading.Tasks;


namespace MediaPlayer.Shared.Components {
	public static class Downloader {
		public static Task<bool> DownloadAsync (string requestUri, string filename) {
			// A blank URL returns false and sends no request. A malformed URL throws from the Uri
			// constructor, which runs outside the async method's try.
			return string.IsNullOrWhiteSpace (requestUri) ? Task.FromResult (false) : DownloadAsync (new Uri (requestUri), filename);
		}

		public static async Task<bool> DownloadAsync (Uri requestUri, string filename) {
			try {
				if (filename == null) {
					return false;
				}

				using (HttpClient httpClient = new HttpClient (Defaults.GetHttpClientHandler ())) {
					HttpResponseMessage httpResponseMessage = await httpClient.GetAsync (requestUri);
					if (!httpResponseMessage.IsSuccessStatusCode) {
						return false;
					}

					using (Stream contentStream = await httpResponseMessage.Content.ReadAsStreamAsync ()) {
						// FileMode.Create replaces any existing file. A non-success status returns
						// false before the file is opened.
						using (Stream stream = new FileStream (filename, FileMode.Create, FileAccess.Write, FileShare.None, 10000, true)) {
							await contentStream.CopyToAsync (stream);
							return true;
						}
					}
				}
			}
			catch (Exception) {
			}

			return false;
		}
	}
}
