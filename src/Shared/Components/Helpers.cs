/*
 * Turns a path or URL string into an absolute Uri, or null.
 */
using System;
using System.IO;
using MediaPlayer.Win.Annotations;
using MediaPlayer.Win.Components;


namespace MediaPlayer.Shared.Components {
	public static class Helpers {
		#region Methods

		/// <summary>
		/// Anything Uri accepts as absolute, such as C:\a.mp4 or an http URL, is returned as it is.
		/// Otherwise a non-rooted path is combined with the local application-data folder. A rooted
		/// path that Uri rejects, blank input or any exception gives null.
		/// </summary>
		[CanBeNull]
		public static Uri PathToUri (string path) {
			if (string.IsNullOrWhiteSpace(path)) {
				return null;
			}

			try {
				if (Uri.TryCreate (path, UriKind.Absolute, out Uri uri)) {
					return uri;
				}

				if (!Path.IsPathRooted (path)) {
					var localApplicationDataFolder = FolderManager.LocalApplicationDataFolder;
					if (localApplicationDataFolder != null && Uri.TryCreate(Path.Combine (localApplicationDataFolder, path), UriKind.Absolute, out uri)) {
						return uri;
					}
				}
			}
			catch (Exception) {
			}

			return null;
		}
		#endregion
	}
}
