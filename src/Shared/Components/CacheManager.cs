/*
 * Deletes expired files from the IPTV icon and EPG cache folders on a background task, after an
 * optional delay. Start cancels the previous run's token and shares a fresh
 * CancellationTokenSource with the new task. The age limit for each folder comes from a setting
 * that is parsed with the invariant culture, so "0.25" reads as a quarter day.
 */
using System;
using System.Globalization;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using MediaPlayer.Win.Components;


namespace MediaPlayer.Shared.Components {
	public sealed class CacheManager {
		#region Properties

		public static CacheManager Instance => Lazy.Value;

		public CancellationTokenSource CancellationTokenSource;

		#endregion


		#region Initialisation

		private static readonly Lazy<CacheManager> Lazy = new Lazy<CacheManager> (() => new CacheManager ());

		private CacheManager () {
		}

		#endregion


		#region Methods

		/// <summary>
		/// A file is kept while its creation time plus days is still at or after now, or while it
		/// is locked. With days 0.25 (six hours), a file created seven hours ago is deleted. A
		/// missing folder or any I/O error ends the sweep without a signal.
		/// </summary>
		private static void DeleteCacheFiles (string folder, double days) {
			try {
				if (!Directory.Exists(folder)) {
					return;
				}

				var fileNames = Directory.GetFiles(folder);
				foreach (var fileName in fileNames) {
					var fileInfo = new FileInfo(fileName);
					if (fileInfo.CreationTime.AddDays (days) >= DateTime.Now || FolderManager.IsFileLocked (fileInfo)) {
						continue;
					}

					try {
						File.Delete(fileInfo.FullName);
					}
					catch (Exception) {
					}
				}
			}
			catch (Exception) {
			}
		}

		public void Start (int delaySeconds = 0) {
			// Cancelling the previous source stops a run that is still waiting in its delay. A
			// deletion already under way gets no token and runs to the end.
			if (CancellationTokenSource != null) {
				if (CancellationTokenSource.Token.CanBeCanceled) {
					CancellationTokenSource.Cancel();
				}
			}

			CancellationTokenSource = new CancellationTokenSource();

			Task.Run(async () => {
				try {
					await Task.Delay(delaySeconds * 1000, CancellationTokenSource.Token);
					// The icons folder is swept first. If its setting fails to parse, the
					// exception skips the EPG sweep as well.
					DeleteCacheFiles (Defaults.DefaultIptvIconsFolder, double.Parse (Settings.Instance.Get ("iptvChannelsIconsCacheExpireDays", "180"), CultureInfo.InvariantCulture));
					DeleteCacheFiles (Defaults.DefaultIptvEpgFolder, double.Parse (Settings.Instance.Get ("iptvChannelsEpgCacheExpireDays", "0.25"), CultureInfo.InvariantCulture));
				}
				catch (Exception) {
				}
			},
			CancellationTokenSource.Token);
		}

		#endregion
	}
}
