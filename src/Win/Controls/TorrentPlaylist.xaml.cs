/*
 * Builds a grouped playlist with one row for each file inside a torrent, loading torrents from
 * .torrent files, URLs or magnet links through TorrentService, and answers the stream service's
 * byte-range checks for those rows. The constructor binds the table to ItemsView, groups it by
 * Category and subscribes to the shared stream service. Initialized starts the torrent service.
 * The first Loaded sets column headers and, when the setting is on, scans the torrent folder.
 * Every open path ends in AddItemAsync, which asks TorrentService for a handle and turns each file
 * in it into a PlaylistItem with its piece range. Removing and clearing stop a playing torrent
 * item before dropping rows and session torrents.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using ltnet;
using MediaPlayer.Shared.Components;
using MediaPlayer.Shared.Components.Gettext;
using MediaPlayer.Shared.Components.Services;
using MediaPlayer.Shared.Models;
using MediaPlayer.Win.Components;
using static MediaPlayer.Shared.Components.Services.TorrentStreamService;

namespace MediaPlayer.Win.Controls
{
	public partial class TorrentPlaylist
	{
		/// <summary>
		/// Lets the Loaded handler run once only, because WPF raises Loaded again each time the
		/// control is put back into the visual tree.
		/// </summary>
		private bool _isFirstRunLoaded = true;
		public TorrentPlaylist()
		{
			// Hooked before InitializeComponent so the handler is in place for an Initialized
			// raised while the XAML loads.
			Initialized += TorrentPlaylist_Initialized;
			InitializeComponent();

			Loaded += TorrentPlaylist_Loaded;

			TorrentStreamService.Instance.RangeRequest += TorrentStreamService_RangeRequest;
			TorrentStreamService.Instance.CheckRange += TorrentStreamService_CheckRange;

			PlaylistTable.ItemsSource = ItemsView;
			Table = PlaylistTable;

			// AddItemAsync sets Category to the torrent name, so each torrent's files appear under
			// one group header.
			ItemsView.GroupDescriptions.Add(new PropertyGroupDescription("Category"));
		}

		private void TorrentPlaylist_Initialized(object sender, EventArgs e)
		{
			TorrentService.Instance.Start();
		}
		
		private void TorrentPlaylist_Loaded(object sender, RoutedEventArgs e)
		{
			if (!_isFirstRunLoaded)
				return;

			_isFirstRunLoaded = false;

			// Headers are matched by display position: column 0 gets Name and column 1 gets
			// Duration, while any other column keeps its XAML header.
			foreach (var column in PlaylistTable.Columns)
			{
				if (column.DisplayIndex == 0)
					column.Header = Lc._("Name");
				else if (column.DisplayIndex == 1)
					column.Header = Lc._("Duration");
			}

			// The setting is stored as a string, and only the exact value "true" starts the scan.
			// AddTorrentsFromFolder is async void, so this catch only sees exceptions thrown
			// before its first await.
			if (Settings.Instance.Get("loadTorrentFilesOnStart", "false") == "true")
			{
				try
				{
					AddTorrentsFromFolder(FolderManager.TorrentFilesFolder);
				}
				catch (Exception)
				{
				}
			}
		}

		/// <summary>
		/// Files in one folder are added one after another. The recursive calls for subfolders are
		/// not awaited, so their adds can interleave with this folder's.
		/// </summary>
		private async void AddTorrentsFromFolder(string folder)
		{
			if (string.IsNullOrWhiteSpace(folder))
				return;

			var directory = new DirectoryInfo(folder);

			if (!directory.Exists || !FolderManager.IsDirectoryReadable(directory.FullName))
				return;

			foreach (var file in directory.GetFiles())
			{
				// The suffix check uses the default case-sensitive comparison, so "a.TORRENT" is
				// skipped.
				if (file.FullName.EndsWith(".torrent"))
					await AddItemAsync(file.FullName, TorrentService.TorrentTypes.File);
			}

			foreach (var dir in directory.GetDirectories())
				AddTorrentsFromFolder(dir.FullName);
		}

		/// <summary>
		/// Returns the torrent name on success. Returns null on any failure, which the user is told
		/// of; no exception leaves here.
		/// </summary>
		public async Task<string> AddItemAsync(string fileName, TorrentService.TorrentTypes type)
		{
			try
			{
				string loadText;
				string unsuccessText;

				// Only the notification wording depends on the type. Any unlisted type uses the
				// file wording.
				switch (type)
				{
					case TorrentService.TorrentTypes.File:
						loadText = Lc._("Loading torrent from file");
						unsuccessText = Lc._("Unable to load torrent from file");
						break;

					case TorrentService.TorrentTypes.Url:
						loadText = Lc._("Loading torrent from url");
						unsuccessText = Lc._("Unable to load torrent from url");
						break;

					case TorrentService.TorrentTypes.Magnet:
						loadText = Lc._("Loading torrent from magnet link");
						unsuccessText = Lc._("Unable to load torrent from magnet link url");
						break;

					default:
						loadText = Lc._("Loading torrent from file");
						unsuccessText = Lc._("Unable to load torrent from file");
						break;
				}
				Notifier.Instance.Show("NotifierBlock", loadText, Notifier.Types.Information, 5000);

				var torrentHandle = await TorrentService.Instance.AddItem(fileName, type);
				// A null handle, or a handle whose torrent_file() is null, counts as a failure and
				// returns null without adding any rows.
				if (torrentHandle?.torrent_file() == null)
				{
					Notifier.Instance.Show("NotifierBlock", unsuccessText, Notifier.Types.Unsuccess, 10000);
					return null;
				}

				var categoryName = Formatters.StringToUtf8(torrentHandle.torrent_file().name());
				Notifier.Instance.Show("NotifierBlock", Lc._("Torrent") + " \"" + categoryName + "\" " + Lc._("loaded"), Notifier.Types.Success, 5000);

				for (var i = 0; i < torrentHandle.torrent_file().num_files(); i++)
				{
					// The start piece is the piece that holds the file's first byte. With a piece
					// length of 16384 and an offset of 40000, 40000/16384 = 2.44, which floors to
					// piece 2.
					var startPiece = (int)Math.Floor(torrentHandle.torrent_file().file_storage().file_offset(i) / (double)torrentHandle.torrent_file().piece_length());

					var isLastIndex = i + 1 >= torrentHandle.torrent_file().num_files();
					var nextIndex = isLastIndex ? i : i + 1;
					// For the last file, the end piece is the torrent's final piece. For any other
					// file, it is the piece that holds the next file's first byte, so a next
					// offset of 100000 gives 6.1, which floors to 6.
					var endPiece = i == nextIndex ? torrentHandle.torrent_file().num_pieces() - 1 : (int)Math.Floor(torrentHandle.torrent_file().file_storage().file_offset(nextIndex) / (double)torrentHandle.torrent_file().piece_length());

					var filePath = Formatters.StringToUtf8(torrentHandle.torrent_file().file_at(i));
					// Every file is set to priority 0 here. This method never raises a priority.
					torrentHandle.file_priority(i, 0);
					// An .avi file is given a file URI at its download path. Every other file is
					// given a URI on the local stream service's port, with the torrent-relative
					// path as the URI path.
					var uri = filePath.EndsWith(".avi")
						? new Uri(Path.Combine(FolderManager.TorrentsFolder, filePath))
						: new Uri(new Uri("http://localhost:" + TorrentStreamService.Instance.Port), filePath);

					var playlistItem = new PlaylistItem
					{
						Name = filePath,
						File = Path.Combine(FolderManager.TorrentsFolder, filePath),
						Uri = uri,
						Type = PlaylistItem.Types.Torrent,
						Category = categoryName,
						Playlist = this,
						TorrentPiecesMap = new[] { startPiece, endPiece },
						TorrentHandle = torrentHandle
					};

					// This relies on PlaylistItem's equality. An item reported as already present
					// is neither added nor has its file deleted.
					if (!ItemsCollection.Contains(playlistItem))
					{
						ItemsCollection.Add(playlistItem);

						// A leftover file at the download path is deleted only if its full path
						// resolves inside TorrentsFolder, so a path such as ..\x that resolves
						// outside is kept. Deletion errors are ignored.
						if (File.Exists(playlistItem.File) && IsInsideFolder(FolderManager.TorrentsFolder, playlistItem.File))
						{
							try
							{
								File.Delete(playlistItem.File);
							}
							catch (Exception)
							{
							}
						}
					}

				}
				
				return categoryName;

			}
			catch (Exception)
			{
				// Any exception in the steps above ends in this general message and a null result.
				Notifier.Instance.Show("NotifierBlock", Lc._("Unable to load torrent"), Notifier.Types.Unsuccess, 10000);
			}
			return null;
		}

		private static bool IsInsideFolder(string folder, string path)
		{
			try
			{
				// The base becomes a full path with exactly one trailing separator, and null or
				// empty means the current directory. A base of C:\T therefore matches C:\T\a.mp4
				// but not C:\TT\a.mp4. The comparison ignores case.
				var baseDir = Path.GetFullPath(string.IsNullOrEmpty(folder) ? "." : folder)
					.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
				var fullPath = Path.GetFullPath(path);
				return fullPath.StartsWith(baseDir, StringComparison.OrdinalIgnoreCase);
			}
			catch (Exception)
			{
				// A path that GetFullPath rejects counts as outside.
				return false;
			}
		}

		public async Task AddItemsAsync(string[] fileNames, TorrentService.TorrentTypes type)
		{
			// Torrents are added one at a time, in array order.
			foreach (var file in fileNames)
				await AddItemAsync(file, type);
		}

		public async Task OpenFilesAsync(string[] fileNames, bool isAdd)
		{
			if (!isAdd)
				ClearPlaylist();

			await AddItemsAsync(fileNames, TorrentService.TorrentTypes.File);

			try
			{
				MainWindow.Playlist.Torrent.IsSelected = true;
			}
			catch (Exception)
			{
			}

			// Every name given is logged, even one whose load failed.
			foreach (var fileName in fileNames)
				MediaLogger.Instance.Add("torrent-file", fileName);
		}

		public async Task OpenUrlAsync(string url, bool isAdd)
		{
			if (string.IsNullOrWhiteSpace(url))
				return;

			if (!isAdd)
				ClearPlaylist();

			await AddItemAsync(url, TorrentService.TorrentTypes.Url);

			try
			{
				MainWindow.Playlist.Torrent.IsSelected = true;
			}
			catch (Exception)
			{
			}

			MediaLogger.Instance.Add("torrent-url", url);

		}

		public async Task OpenMagnetLinkAsync(string url, bool isAdd)
		{
			if (string.IsNullOrWhiteSpace(url))
				return;

			if (!isAdd)
				ClearPlaylist();

			// Input may arrive as "name || link", the same form logged at the end of this method.
			// The part after the first separator is used: "Foo || magnet:?x" gives "magnet:?x".
			// Input with no separator is used whole.
			var segments = url.Split(new[] { " || " }, StringSplitOptions.None);
			url = segments.Length > 1 ? segments[1] : segments[0];

			var categoryName = await AddItemAsync(url, TorrentService.TorrentTypes.Magnet);

			try
			{
				MainWindow.Playlist.Torrent.IsSelected = true;
			}
			catch (Exception)
			{
			}

			// The link is logged only when a torrent name came back, paired with the link so it
			// can be split again above.
			if (!string.IsNullOrWhiteSpace(categoryName))
				MediaLogger.Instance.Add("torrent-magnetlink", categoryName + " || " + url);
		}

		public async void RemoveSelectedTorrents()
		{
			// The selection is copied because removing rows changes SelectedItems. Each selected
			// row removes every row that shares its handle, so the whole torrent goes.
			foreach (var playlistItem in Table.SelectedItems.OfType<PlaylistItem>().ToArray())
			{
				if (playlistItem == null)
					continue;

				var torrentHandle = playlistItem.TorrentHandle;

				foreach (var item in ItemsCollection.ToArray())
				{
					if (item.TorrentHandle.Equals(torrentHandle))
					{
						if (MainWindow.PlayerControl.CurrentPlayItem?.Type == PlaylistItem.Types.Torrent &&
						   MainWindow.PlayerControl.CurrentPlayItem.Equals(item))
						{
							// The current item is stopped and cleared before its row goes, so the
							// player is not left holding a removed item.
							await MainWindow.PlayerControl.CurrentPlayItem?.Stop(false);
							MainWindow.PlayerControl.CurrentPlayItem = null;
						}
						ItemsCollection.Remove(item);
					}
				}

				TorrentService.Instance.Session?.remove_torrent(torrentHandle, 0);
			}
		}

		public void ClearPlaylist()
		{
			if (MainWindow.PlayerControl.CurrentPlayItem?.Type == PlaylistItem.Types.Torrent)
			{
				// Stop is not awaited here, so clearing goes on while it runs. Every torrent in
				// the session is then removed, not only the ones listed in the table.
				MainWindow.PlayerControl.CurrentPlayItem?.Stop(false);
				MainWindow.PlayerControl.CurrentPlayItem = null;
			}
				
			ItemsCollection.Clear();

			if (TorrentService.Instance.Session != null)
			{
				foreach (var torrentHandle in TorrentService.Instance.Session.get_torrents())
					TorrentService.Instance.Session.remove_torrent(torrentHandle, 0);
			}
		}

		/// <summary>
		/// Shows the pieces of the selected file in the main window's pieces window, which holds one
		/// file at a time.
		/// </summary>
		private void ShowPieces_OnClick(object sender, RoutedEventArgs e)
		{
			if (!(Table.SelectedItem is PlaylistItem playlistItem))
				return;

			MainWindow.TorrentFilePiecesWindow?.Close();
			MainWindow.TorrentFilePiecesWindow = new Window
			{
				Title = playlistItem.Name,
				Content = new Windows.TorrentFilePieces(playlistItem),
				Owner = MainWindow,
				Width = 300,
				Height = 500
			};
			MainWindow.TorrentFilePiecesWindow.Show();
		}

		private void TorrentStreamService_RangeRequest(object sender, RangeRequestEventArgs e)
		{
			var playlistItem = Items.Find(x => x.Uri == e.Uri);
		}

		private void TorrentStreamService_CheckRange(object sender, CheckRangeEventArgs e)
		{
			// With no matching row, no result is sent back for this request.
			var playlistItem = Items.Find(x => x.Uri == e.Uri);

			if (playlistItem == null)
				return;

			// The check asks whether the pieces covering LowerByte..UpperByte are downloaded. The
			// answer goes back with the same Uri, bounds and cancellation source so the service
			// can match it to its request.
			var isDownloaded = playlistItem.IsTorrentPiecesRangeDownloaded(e.LowerByte, e.UpperByte, false);
			TorrentStreamService.Instance.OnCheckRangeResult(e.Uri, e.LowerByte, e.UpperByte, isDownloaded, e.Cts);
		}
	}

}
