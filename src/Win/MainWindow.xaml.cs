/*
 * Code-behind for the main player window. On load it restores the saved layout and window state,
 * starts the torrent stream service, the update check and the cache, and routes arguments from the
 * command line or from a later instance to the torrent, IPTV or media playlist. Every toggle
 * (playlist, lock, fullscreen, GPU acceleration) changes the UI and also stores its value as a
 * string through Settings.Instance. A shared timer tick hides idle controls in fullscreen, closes
 * the volume popup, updates live-stream time and pings a server every ten minutes. When VLC starts
 * playing, the track menus are filled and default tracks are picked by name; the small EventArgs
 * classes carry data for events this window raises and handles itself.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using AutoUpdaterDotNET;
using MediaPlayer.Shared.Components;
using MediaPlayer.Shared.Components.Gettext;
using MediaPlayer.Shared.Components.Services;
using MediaPlayer.Shared.Models;
using MediaPlayer.Win.Components;
using MediaPlayer.Win.Controls;
using MediaPlayer.Win.Controls.Dialogs;
using NLog;
using Vlc.DotNet.Core;
using Vlc.DotNet.Core.Interops.Signatures;
using ContextMenu = System.Windows.Controls.ContextMenu;
using DragCompletedEventArgs = System.Windows.Controls.Primitives.DragCompletedEventArgs;
using DragCompletedEventHandler = System.Windows.Controls.Primitives.DragCompletedEventHandler;
using MenuItem = System.Windows.Controls.MenuItem;
using MessageBox = System.Windows.MessageBox;

namespace MediaPlayer.Win
{
	public partial class MainWindow
	{
		private NLog.Logger Logger { get; } = LogManager.GetCurrentClassLogger();
		/// <summary>
		/// Changed only by TogglePlaylistLock, which also persists it; while true, the timer tick
		/// never auto-hides the playlist in fullscreen.
		/// </summary>
		public bool PlaylistLock { get; private set; }
		/// <summary>
		/// Set by Restart just before Application.Current.Shutdown, so it is already true while
		/// shutdown runs.
		/// </summary>
		public bool IsRestart = false;
		/// <summary>
		/// Null until PlayerControl raises PlayerStarted; handlers check it together with
		/// PlayerControl.VlcControl before touching the player.
		/// </summary>
		public VlcMediaPlayer MediaPlayer;

		/// <summary>
		/// Flipped only by ToggleFullscreen; while true, MainWindow_StateChanged stops saving the
		/// window state, so the saved value stays the one from before fullscreen.
		/// </summary>
		public bool IsFullScreen;
		/// <summary>
		/// Mirrors whether a context menu is open, through ContextMenuStatusChanged; while true,
		/// the timer tick does not hide the controls.
		/// </summary>
		public bool BlockFullScreen = false;
		/// <summary>
		/// When true, the update handler also reports "latest version" and failed checks instead of
		/// staying silent; it is reset after every check result.
		/// </summary>
		public bool CheckForUpdatesPressed = false;

		/// <summary>
		/// Time the controls were last shown; MinValue means no hide is pending. For example, shown
		/// at 12:00:00 with hideControlsAfterSeconds = 2, the first tick after 12:00:02 tries to
		/// hide them.
		/// </summary>
		public DateTime ControlsShowTime = DateTime.MinValue;
		/// <summary>
		/// Same scheme for the volume popup, but with a fixed five-second timeout.
		/// </summary>
		public DateTime VolumeSliderShowTime = DateTime.MinValue;


		/// <summary>
		/// Menu source for audio tracks. It starts with one disabled placeholder, is reset to that
		/// placeholder when the play item changes, and is replaced with real tracks in
		/// MediaPlayer_Playing.
		/// </summary>
		public ObservableCollection<MenuItem> AudioTracksList = new ObservableCollection<MenuItem>
		{
			new MenuItem
			{
				Header = Lc._("Empty"),
				IsEnabled = false
			}
		};

		public ObservableCollection<MenuItem> VideoTracksList = new ObservableCollection<MenuItem>
		{
			new MenuItem
			{
				Header = Lc._("Empty"),
				IsEnabled = false
			}
		};

		public ObservableCollection<MenuItem> SubtitlesList = new ObservableCollection<MenuItem>
		{
			new MenuItem
			{
				Header = Lc._("Empty"),
				IsEnabled = false
			}
		};

		/// <summary>
		/// Holds the last window opened by ShowDialog; the timer tick does not hide controls while
		/// it is active.
		/// </summary>
		public Window DialogWindow;

		public Window TorrentFilePiecesWindow;

		/// <summary>
		/// The four events below are raised by the On... methods at the end of the class and
		/// handled by this window's own handlers, subscribed in the constructor.
		/// </summary>
		public event EventHandler<ContextMenuStatusChangedEventArgs> ContextMenuStatusChanged;

		public event EventHandler<TorrentSpeedLimitsChangedEventArgs> TorrentSpeedLimitsChanged;

		public event EventHandler<TorrentsFolderChangedEventArgs> TorrentsFolderChanged;

		public event EventHandler<PlayButtonClickedEventArgs> PlayButtonClicked;

		/// <summary>
		/// Built from the currentLocale setting (default en-US) and sent as the locale field in
		/// PingServer.
		/// </summary>
		public CultureInfo CultureInfo;

		/// <summary>
		/// Receives the tab name ("Torrent", "Iptv" or "Media") for each argument handled; after
		/// several arguments it holds the last one's tab.
		/// </summary>
		public string SetSelectedTabItem;

		/// <summary>
		/// MinValue makes the first timer tick ping at once.
		/// </summary>
		private DateTime _lastPingServerTime = DateTime.MinValue;

		/// <summary>
		/// Digits typed on the IPTV tab are collected here; 0 means no digits yet. Typing 1 then 2
		/// yields 12.
		/// </summary>
		private int _iptvChannelNumber;
		/// <summary>
		/// Time of the last typed digit; MinValue means no background wait is running.
		/// </summary>
		private DateTime _keyDownWaitUntil;




		public MainWindow()
		{

			// Another instance signals by creating a file named "args" in the application data
			// folder; watching for it is set up before the window is initialized.
			var argsWatcher = new FileSystemWatcher
			{
				Path = FolderManager.ApplicationDataFolder,
				Filter = "args"
			};
			argsWatcher.Created += (sender, args) =>
			{
				// FileSystemWatcher raises Created on a pool thread, so GetArgs is posted to the
				// dispatcher to touch the window.
				Dispatcher.BeginInvoke(new Action(GetArgs));
			};
			argsWatcher.EnableRaisingEvents = true;

			InitializeComponent();
			Loaded += MainWindow_Loaded;
			SizeChanged += MainWindow_SizeChanged;
			StateChanged += MainWindow_StateChanged;
			KeyDown += MainWindow_KeyDown;
			Closing += MainWindow_Closing;

			// Scrolling over the volume button uses the same wheel handler as the player overlay.
			VolumeButton.MouseWheel += PlayerControl.MediaControlOverlay_MouseWheel;

			PlayerControl.PlayerStarted += PlayerControl_PlayerStarted;
			PlayerControl.CurrentPlayItemChanged += PlayerControl_CurrentPlayItemChanged;

			ContextMenuStatusChanged += MainWindow_ContextMenuStatusChanged;
			TorrentSpeedLimitsChanged += MainWindow_TorrentSpeedLimitsChanged;
			TorrentsFolderChanged += MainWindow_TorrentsFolderChanged;
			PlayButtonClicked += MainWindow_PlayButtonClicked;

			// The shared timer drives idle hiding, popup closing, live time and pings in
			// Timer_Tick.
			Timer.Instance.Tick += Timer_Tick;


			CultureInfo = new CultureInfo(Settings.Instance.Get("currentLocale", "en-US"));

		}

		private void MainWindow_Loaded(object sender, RoutedEventArgs e)
		{




			// Activate plus a temporary Topmost brings the window to the front; Topmost is cleared
			// again once startup work is done.
			Activate();
			Topmost = true;
			// Only "Maximized" is restored as maximized; any other saved value gives Normal.
			// Nothing is applied when the saved value already matches.
			var savedWindowState = Settings.Instance.Get("windowState", "Normal");
			if (savedWindowState != WindowState.ToString())
			{
				if (savedWindowState == "Maximized")
				{
					WindowState = WindowState.Maximized;
				}
				else
				{
					WindowState = WindowState.Normal;
				}
			}

			CustomCommands.BindCommandsToWindow(this);

			if (Settings.Instance.Get("playlistVisibility", "visible") == "collapsed" && Playlist.IsVisible)
			{
				TogglePlaylist();
			}

			if (Playlist.IsVisible)
			{
				// The width is stored as an invariant-culture string and never applied below
				// Defaults.PlaylistWidth. Column 2 of MainGrid is the playlist column.
				double playlistWidth = Convert.ToDouble(Settings.Instance.Get("playlistWidth", Defaults.PlaylistWidth.ToString(CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture);
				MainGrid.ColumnDefinitions[2].Width = new GridLength(playlistWidth < Defaults.PlaylistWidth ? Defaults.PlaylistWidth : playlistWidth);
			}

			if (Settings.Instance.Get("playlistLock", "false") == "true" && !PlaylistLock)
			{
				TogglePlaylistLock();
			}

			if (Settings.Instance.Get("fullScreen", "false") == "true" && !IsFullScreen)
			{
				ToggleFullscreen();
			}

			// Re-applies the stored volume; the mute setting then goes through OnVolumeChanged
			// with -1.
			PlayerControl.OnVolumeChanged(PlayerControl.Volume);

			if (Settings.Instance.Get("isMute", "false") == "true")
			{
				PlayerControl.OnVolumeChanged(-1);
			}

			if (Settings.Instance.Get("useGpuAcceleration", "false") == "true")
			{
				ToggleGpuAcceleration(true);
			}

			// The torrent service runs from startup, using the configured torrents folder.
			TorrentStreamService.Instance.Start(FolderManager.TorrentsFolder);

			Topmost = false;

			AutoUpdater.CheckForUpdateEvent += AutoUpdater_CheckForUpdateEvent;
			// Proxy is cleared before the check; the result arrives in
			// AutoUpdater_CheckForUpdateEvent.
			AutoUpdater.Proxy = null;
			if (Settings.Instance.Get("autoCheckUpdates", "true") == "true")
			{
				AutoUpdater.Start("https://mediaplayer.example/download/" + Defaults.GetOs() + "/versionmediaplayer.xml", null);
			}

			CacheManager.Instance.Start(300);
		}

		/// <summary>
		/// Null args means the check failed. Messages for "no update" and for failure appear only
		/// when CheckForUpdatesPressed is set, so automatic checks stay silent unless an update
		/// exists.
		/// </summary>
		private void AutoUpdater_CheckForUpdateEvent(UpdateInfoEventArgs args)
		{
			if (args != null)
			{
				if (args.IsUpdateAvailable)
				{
					MessageBoxResult dialogResult;
					// A mandatory update offers only OK, so the user cannot decline it; an
					// optional one offers Yes/No.
					if (args.Mandatory)
					{
						var updateMessage = Lc._("There is new version %CurrentVersion% available. You are using version %InstalledVersion%. This is required update. Press Ok to begin updating the application.");
						updateMessage = updateMessage.Replace("%CurrentVersion%", args.CurrentVersion.ToString()).Replace("%InstalledVersion%", args.InstalledVersion.ToString());
						dialogResult = MessageBox.Show(updateMessage, Lc._("Update available"), MessageBoxButton.OK, MessageBoxImage.Information);
					}
					else
					{
						var updateMessage = Lc._("There is new version %CurrentVersion% available. You are using version %InstalledVersion%. Do you want to update the application now?");
						updateMessage = updateMessage.Replace("%CurrentVersion%", args.CurrentVersion.ToString()).Replace("%InstalledVersion%", args.InstalledVersion.ToString());
						dialogResult = MessageBox.Show(updateMessage, Lc._("Update available"), MessageBoxButton.YesNo, MessageBoxImage.Information);
					}
					if (dialogResult.Equals(MessageBoxResult.Yes) || dialogResult.Equals(MessageBoxResult.OK))
					{
						try
						{
							// The application shuts down only when DownloadUpdate returns true;
							// any exception is shown in a message box instead.
							if (AutoUpdater.DownloadUpdate())
							{
								Application.Current.Shutdown();
							}
						}
						catch (Exception exception)
						{
							MessageBox.Show(exception.Message, exception.GetType().ToString(), MessageBoxButton.OK, MessageBoxImage.Error);
						}
					}
				}
				else if (CheckForUpdatesPressed)
				{
					MessageBox.Show(Lc._("You have the latest version."), Lc._("No update available"), MessageBoxButton.OK, MessageBoxImage.Information);
				}
			}
			else if (CheckForUpdatesPressed)
			{
				MessageBox.Show(Lc._("Unable to fetch latest version from update server. Please try again later."), Lc._("Update check failed"), MessageBoxButton.OK, MessageBoxImage.Error);
			}

			CheckForUpdatesPressed = false;
		}

		/// <summary>
		/// Fire-and-forget report of install and window state. The timestamp is set first, so the
		/// next ping comes ten minutes after this attempt even when it fails.
		/// </summary>
		private async void PingServer()
		{
			_lastPingServerTime = DateTime.Now;
			Dictionary<string, string> post = new Dictionary<string, string>
			{
				{ "guid", Defaults.GetGuid() },
				{"version", App.VersionInfo.ProductVersion },
				{ "os", Defaults.GetOs() },
				{ "osversion", Environment.OSVersion.VersionString },
				{ "windowState", WindowState.ToString()},
				{"windowVisibility", Visibility.ToString() },
				{ "locale", CultureInfo.Name }
			};
			// Optional fields are added only when their source exists: the selected playlist tab,
			// the VLC state, and the current item's playlist type name.
			if (Playlist.TabControl?.SelectedItem != null)
			{
				post.Add("playlistControl", ((TabItem)Playlist.TabControl.SelectedItem).Name);
			}
			if (PlayerControl.VlcControl != null && MediaPlayer != null)
			{
				post.Add("playerState", MediaPlayer.State.ToString());
			}
			if (PlayerControl.CurrentPlayItem != null)
			{
				post.Add("mediaPlaylist", PlayerControl.CurrentPlayItem.Playlist.GetType().Name);
			}

			FormUrlEncodedContent content = new FormUrlEncodedContent(post);
			string response = "";
			int attempts = 0;

			try
			{
				using (HttpClient httpClient = new HttpClient(Defaults.GetHttpClientHandler()))
				{
					httpClient.Timeout = TimeSpan.FromSeconds(10);
					// Posts up to five times, each with a ten-second timeout, until the response
					// contains "ok!". Any exception ends the loop silently.
					while (!response.Contains("ok!") && attempts < 5)
					{
						HttpResponseMessage httpResponseMessage = await httpClient.PostAsync("https://ping.mediaplayer.example", content);
						response = await httpResponseMessage.Content.ReadAsStringAsync();
						attempts++;
					}
				}
			}
			catch (Exception)
			{
			}
		}

		/// <summary>
		/// Handles the signal from another instance. It reads one string from the memory-mapped
		/// file "args", expecting BinaryWriter's length-prefixed format, brings this window to the
		/// front and passes the parts on.
		/// </summary>
		private void GetArgs()
		{

			try
			{
				string args;
				using (MemoryMappedFile sharedMem = MemoryMappedFile.OpenExisting("args"))
				{
					using (MemoryMappedViewStream stream = sharedMem.CreateViewStream())
					{
						args = (new BinaryReader(stream)).ReadString();
					}
				}

				// A hidden window (for example one closed to the tray) is shown through the tray
				// command; a minimized one is restored.
				if (!IsVisible)
				{
					TrayIconCommands.Instance.HideShowWindowCommand.Execute(null);
				}
				else if (WindowState == WindowState.Minimized)
				{
					WindowState = WindowState.Normal;
				}

				Activate();
				Topmost = true;
				Topmost = false;

				// Several arguments travel as one string joined by " || ".
				HandleArgs(args.Split(new[] { " || " }, StringSplitOptions.None));
			}
			catch (Exception)
			{
			}

			try
			{
				// The args file is deleted even when reading failed, so the next signal creates
				// the file again and raises Created.
				var argsFile = Path.Combine(FolderManager.ApplicationDataFolder, "args");
				if (File.Exists(argsFile))
				{
					File.Delete(argsFile);
				}
			}
			catch (Exception)
			{
			}
		}

		public async void HandleArgs(string[] args)
		{
			var startMinimized = false;

			// Each argument is awaited in turn, so items open in the order given; "/minimized"
			// anywhere in the list keeps a hidden window hidden.
			foreach (var arg in args)
			{
				if (arg == "/minimized")
				{
					startMinimized = true;
				}
				else if ((arg.StartsWith("http://") || arg.StartsWith("https://")) && arg.EndsWith(".torrent"))
				{
					TorrentStreamService.Instance.Start(FolderManager.TorrentsFolder);
					await Playlist.TorrentPlaylist.OpenUrlAsync(arg, true);
					SetSelectedTabItem = "Torrent";
				}
				else if (arg.EndsWith(".torrent"))
				{
					TorrentStreamService.Instance.Start(FolderManager.TorrentsFolder);
					await Playlist.TorrentPlaylist.OpenFilesAsync(new[] { arg }, true);
					SetSelectedTabItem = "Torrent";
				}
				else if (arg.StartsWith("magnet:?xt="))
				{
					TorrentStreamService.Instance.Start(FolderManager.TorrentsFolder);
					await Playlist.TorrentPlaylist.OpenMagnetLinkAsync(arg, true);
					SetSelectedTabItem = "Torrent";
				}
				else if ((arg.StartsWith("http://") || arg.StartsWith("https://")) && (arg.EndsWith(".m3u") || arg.EndsWith(".m3u8")))
				{
					await Playlist.IptvPlaylist.OpenUrlAsync(arg, true);
					SetSelectedTabItem = "Iptv";
				}
				else if (arg.EndsWith(".m3u") || arg.EndsWith(".m3u8"))
				{
					await Playlist.IptvPlaylist.OpenFileAsync(arg, true);
					SetSelectedTabItem = "Iptv";
				}
				else if (arg.StartsWith("http://") || arg.StartsWith("https://"))
				{
					Playlist.MediaPlaylist.OpenUrl(arg, true);
					SetSelectedTabItem = "Media";
				}
				else if (!string.IsNullOrWhiteSpace(arg))
				{
					string filename = arg;
					// A relative path is resolved against the entry assembly's folder, not the
					// current directory: "clip.mp4" becomes "<exe folder>\clip.mp4".
					if (!Path.IsPathRooted(filename))
					{
						string directoryName = new FileInfo(Assembly.GetEntryAssembly().Location).DirectoryName;
						if (directoryName != null)
							filename = Path.Combine(directoryName, arg);
					}
					Playlist.MediaPlaylist.OpenFiles(new[] { filename }, true);
					SetSelectedTabItem = "Media";
				}
			}

			if (!startMinimized && !IsVisible)
			{
				TrayIconCommands.Instance.HideShowWindowCommand.Execute(null);
			}
		}

		private void MainWindow_SizeChanged(object sender, SizeChangedEventArgs e)
		{
			// Caps the playlist column so the player area keeps Defaults.PlaylistMaxWidthMinus of
			// the window width.
			MainGrid.ColumnDefinitions[2].MaxWidth = e.NewSize.Width - Defaults.PlaylistMaxWidthMinus;
		}

		private void MainWindow_StateChanged(object sender, EventArgs e)
		{
			// Only Normal or Maximized is saved, and only outside fullscreen, because
			// ToggleFullscreen restores from this value when leaving fullscreen.
			if (!IsFullScreen && WindowState != WindowState.Minimized)
			{
				if (Settings.Instance.Get("windowState", "Normal") != WindowState.ToString())
				{
					Settings.Instance.Set("windowState", WindowState.ToString());
				}
			}
		}

		private void MainWindow_KeyDown(object sender, KeyEventArgs e)
		{
			// Keys act only on the IPTV tab and only when it has channels.
			if (!Playlist.Iptv.IsSelected || !Playlist.IptvPlaylist.Items.Any())
			{
				return;
			}

			try
			{
				// Return shows the EPG block for the current item; the watched-channels panel is
				// shown too when both log settings are on.
				if (e.Key == Key.Return)
				{
					PlayerControl.MediaControlOverlay.ShowEpgBlock(PlayerControl.CurrentPlayItem, 2);
					if (Settings.Instance.Get("enableIptvChannelsLog", "true") == "true" && Settings.Instance.Get("showIptvWatchedChannelsPanel", "true") == "true")
					{
						PlayerControl.MediaControlOverlay.WatchedChannels.Visibility = Visibility.Visible;
						PlayerControl.MediaControlOverlay.StateBlockShowTime = DateTime.Now;
					}

				}

				if ((e.Key >= Key.D0 && e.Key <= Key.D9) || (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9))
				{
					int number = -1;
					if (e.Key >= Key.D0 && e.Key <= Key.D9)
					{
						// Relies on Key.D0..D9 and Key.NumPad0..9 being consecutive enum values,
						// so subtraction gives the digit.
						number = e.Key - Key.D0;
					}
					else if (e.Key >= Key.NumPad0 && e.Key <= Key.NumPad9)
					{
						number = e.Key - Key.NumPad0;
					}
					// Digits are appended as text; a leading 0 is replaced, so 0 then 5 gives 5.
					// Too many digits overflow int.Parse, and the catch reports "Channel not
					// found".
					_iptvChannelNumber = _iptvChannelNumber == 0 ? number : int.Parse(_iptvChannelNumber.ToString() + number, CultureInfo.InvariantCulture);
					Notifier.Instance.Show("TopRightNotifierBlock", _iptvChannelNumber.ToString(), Notifier.Types.Information, 5000);
					// Only the first digit starts a wait task; later digits just refresh the
					// timestamp and return.
					if (_keyDownWaitUntil > DateTime.MinValue)
					{
						_keyDownWaitUntil = DateTime.Now;
						return;
					}
					_keyDownWaitUntil = DateTime.Now;

					Task.Run(() =>
					{
						// Polls every 500 ms until two seconds pass without a new digit, so the
						// channel switches about 2 to 2.5 seconds after the last key.
						while (_keyDownWaitUntil.AddSeconds(2) > DateTime.Now)
						{
							System.Threading.Thread.Sleep(500);
						}

						// The number is taken and both fields are reset on the UI thread, where the
						// digits are typed, so the next digit starts a new number and a new wait.
						var channelNumber = 0;
						Dispatcher.Invoke(() =>
						{
							channelNumber = _iptvChannelNumber;
							_iptvChannelNumber = 0;
							_keyDownWaitUntil = DateTime.MinValue;
						});

						// Channel numbers are 1-based positions in the IPTV list. A lone 0 asks
						// for index -1, which gives null and the "Channel not found" notice.
						PlaylistItem playlistItem = Playlist.IptvPlaylist.Items.ElementAtOrDefault(channelNumber - 1);
						if (playlistItem != null)
						{
							Dispatcher.BeginInvoke(new Action(async () =>
							{
								await playlistItem.Play(false);
							}));
						}
						else
						{
							Dispatcher.BeginInvoke(new Action(() =>
							{
								Notifier.Instance.Show("NotifierBlock", Lc._("Channel not found"), Notifier.Types.Unsuccess, 10000);
							}));
						}
					});

				}

			}
			catch (Exception)
			{
				Dispatcher.BeginInvoke(new Action(() =>
				{
					Notifier.Instance.Show("NotifierBlock", Lc._("Channel not found"), Notifier.Types.Unsuccess, 10000);
				}));
			}
		}

		/// <summary>
		/// With closeToTray on, closing only hides the window and the close is cancelled; otherwise
		/// the window closes normally.
		/// </summary>
		private void MainWindow_Closing(object sender, System.ComponentModel.CancelEventArgs e)
		{
			if (Settings.Instance.Get("closeToTray", "false") == "true")
			{
				e.Cancel = true;
				if (IsVisible)
				{
					TrayIconCommands.Instance.HideShowWindowCommand.Execute(null);
				}
			}
		}

		private void MainWindow_ContextMenuStatusChanged(object sender, ContextMenuStatusChangedEventArgs e)
		{
			// Copies the context menu state into BlockFullScreen, which the timer tick checks
			// before hiding controls.
			BlockFullScreen = e.IsOpen;
		}

		private void MainWindow_TorrentSpeedLimitsChanged(object sender, TorrentSpeedLimitsChangedEventArgs e)
		{
			// Applies only to the current item when it is a torrent with a handle. Values are
			// multiplied by 1024 before reaching the handle, so 500 becomes 512000.
			if (PlayerControl.VlcControl != null && PlayerControl.CurrentPlayItem?.Type == PlaylistItem.Types.Torrent && PlayerControl.CurrentPlayItem?.TorrentHandle != null)
			{
				PlayerControl.CurrentPlayItem.TorrentHandle.set_download_limit(e.DownloadLimit * 1024);
				PlayerControl.CurrentPlayItem.TorrentHandle.set_upload_limit(e.UploadLimit * 1024);
			}
		}

		private void MainWindow_TorrentsFolderChanged(object sender, TorrentsFolderChangedEventArgs e)
		{
			// The torrent list is cleared before the service restarts in the new folder.
			Playlist.TorrentPlaylist.ClearPlaylist();
			TorrentStreamService.Instance.Restart(e.Folder);
		}

		/// <summary>
		/// Raised from PlayButton_OnClick before it switches on the player state. It acts only when
		/// a player, media and current item exist, and only for torrent items or stopped items.
		/// </summary>
		private void MainWindow_PlayButtonClicked(object sender, PlayButtonClickedEventArgs e)
		{
			if (PlayerControl.VlcControl == null || MediaPlayer?.GetMedia() == null || PlayerControl.CurrentPlayItem == null)
			{
				return;
			}

			if (PlayerControl.CurrentPlayItem.Type != PlaylistItem.Types.Torrent && PlayerControl.CurrentPlayItem.State != PlaylistItem.States.Stopped)
			{
				return;
			}

			// The paused flag is flipped, and the button glyph and tooltip follow it on the
			// dispatcher.
			PlayerControl.CurrentPlayItemIsPaused = !PlayerControl.CurrentPlayItemIsPaused;

			Dispatcher.BeginInvoke(new Action(() =>
			{
				if (PlayerControl.CurrentPlayItemIsPaused)
				{
					PlayButton.Content = "\uEA15";
					PlayButton.ToolTip = Lc._("Play");
				}
				else
				{
					PlayButton.Content = "\uEA16";
					PlayButton.ToolTip = Lc._("Pause");
				}
			}));
		}

		private void PlayerControl_PlayerStarted(object sender, PlayerStartedEventArgs e)
		{
			// The Playing handler is attached each time the player starts, so the track menus are
			// filled whenever playback begins.
			MediaPlayer = e.MediaPlayer;
			MediaPlayer.Playing += MediaPlayer_Playing;

		}

		private void PlayerControl_CurrentPlayItemChanged(object sender, CurrentPlayItemChangedEventArgs e)
		{
			// Forgetting the chosen tracks lets the next Playing event apply the defaults from
			// settings; the menus go back to a single placeholder.
			PlayerControl.CurrentAudioTrack = null;
			PlayerControl.CurrentSubtitles = null;

			AudioTracksList.Clear();
			AudioTracksList.Add(new MenuItem
			{
				Header = Lc._("Empty"),
				IsEnabled = false
			});

			VideoTracksList.Clear();
			VideoTracksList.Add(new MenuItem
			{
				Header = Lc._("Empty"),
				IsEnabled = false
			});

			SubtitlesList.Clear();
			SubtitlesList.Add(new MenuItem
			{
				Header = Lc._("Empty"),
				IsEnabled = false
			});
		}

		/// <summary>
		/// Fills the track menus and picks default tracks once VLC reports playing.
		/// </summary>
		private async void MediaPlayer_Playing(object sender, VlcMediaPlayerPlayingEventArgs e)
		{
			try
			{
				// Tracks can appear after playback starts, so the loop waits in 500 ms steps until
				// any list is non-empty or the player goes away.
				while (PlayerControl.VlcControl != null && MediaPlayer != null && (MediaPlayer.Audio.Tracks.Count <= 0 && MediaPlayer.Video.Tracks.Count <= 0 && MediaPlayer.SubTitles.Count <= 0))
				{
					await Task.Delay(500);
				}

				if (PlayerControl.VlcControl == null || MediaPlayer == null)
				{
					return;
				}

				if (PlayerControl.CurrentAudioTrack != null)
				{
					MediaPlayer.Audio.Tracks.Current = PlayerControl.CurrentAudioTrack;
				}
				else
				{
					// defaultAudioTrack is a comma-separated, case-insensitive list of name
					// fragments. Fragments are tried in order, and the first one that matches any
					// track name wins. With "eng, rus", every track is checked for "eng" first,
					// and "rus" is tried only if none matches.
					var defaultAudioTracks = Settings.Instance.Get("defaultAudioTrack", "").ToLower().Split(',');
					var setDefaultAudioTrack = false;
					foreach (var defaultAudioTrack in defaultAudioTracks)
					{
						var defaultAudioTrackTrimmed = defaultAudioTrack.Trim();
						if (!string.IsNullOrWhiteSpace(defaultAudioTrackTrimmed))
						{
							foreach (var audioTrack in MediaPlayer.Audio.Tracks.All)
							{
								if (audioTrack.Name.ToLower().Contains(defaultAudioTrackTrimmed))
								{
									MediaPlayer.Audio.Tracks.Current = audioTrack;
									setDefaultAudioTrack = true;
									break;
								}
							}
							if (setDefaultAudioTrack)
							{
								break;
							}
						}
					}
				}

				// Subtitles follow the same rule, using the defaultSubtitles setting; video tracks
				// get no default.
				if (PlayerControl.CurrentSubtitles != null)
				{
					MediaPlayer.SubTitles.Current = PlayerControl.CurrentSubtitles;
				}
				else
				{
					var defaultSubtitlesList = Settings.Instance.Get("defaultSubtitles", "").ToLower().Split(',');
					var setDefaultSubtitle = false;
					foreach (var defaultSubtitleItem in defaultSubtitlesList)
					{
						var defaultSubtitleItemTrimmed = defaultSubtitleItem.Trim();
						if (!string.IsNullOrWhiteSpace(defaultSubtitleItemTrimmed))
						{
							foreach (var subtitle in MediaPlayer.SubTitles.All)
							{
								if (subtitle.Name.ToLower().Contains(defaultSubtitleItemTrimmed))
								{
									MediaPlayer.SubTitles.Current = subtitle;
									setDefaultSubtitle = true;
									break;
								}
							}
							if (setDefaultSubtitle)
							{
								break;
							}
						}
					}
				}

				// Menus are rebuilt on the UI thread only when the track count differs from the
				// menu's current count; the checked entry is the track whose ID equals the current
				// one.
				await Dispatcher.BeginInvoke(new Action(() =>
				{
					try
					{
						if (MediaPlayer != null && MediaPlayer.Audio.Tracks.Count > 0 && MediaPlayer.Audio.Tracks.Count != AudioTracksList.Count)
						{
							AudioTracksList.Clear();
							foreach (var audioTrack in MediaPlayer.Audio.Tracks.All)
							{
								AudioTracksList.Add(new MenuItem
								{
									Header = audioTrack.Name,
									Uid = audioTrack.ID.ToString(),
									IsChecked = audioTrack.ID.ToString() == MediaPlayer.Audio.Tracks.Current.ID.ToString(),
									IsCheckable = true
								});
							}
						}

						if (MediaPlayer != null && MediaPlayer.Video.Tracks.Count > 0 && MediaPlayer.Video.Tracks.Count != VideoTracksList.Count)
						{
							VideoTracksList.Clear();
							foreach (var videoTrack in MediaPlayer.Video.Tracks.All)
							{
								VideoTracksList.Add(new MenuItem
								{
									Header = videoTrack.Name,
									Uid = videoTrack.ID.ToString(),
									IsChecked = videoTrack.ID.ToString() == MediaPlayer.Video.Tracks.Current.ID.ToString(),
									IsCheckable = true
								});
							}
						}

						if (MediaPlayer != null && MediaPlayer.SubTitles.Count > 0 && MediaPlayer.SubTitles.Count != SubtitlesList.Count)
						{
							SubtitlesList.Clear();
							foreach (var subtitle in MediaPlayer.SubTitles.All)
							{
								SubtitlesList.Add(new MenuItem
								{
									Header = subtitle.Name,
									Uid = subtitle.ID.ToString(),
									IsChecked = subtitle.ID.ToString() == MediaPlayer.SubTitles.Current.ID.ToString(),
									IsCheckable = true
								});
							}
						}
					}
					catch (Exception)
					{
					}
				}));
			}
			catch (Exception)
			{
			}
		}

		private void Timer_Tick(object sender, Timer.TickEventArgs e)
		{
			// The idle timeout is read on each tick, so a changed setting applies at once.
			double mouseHideTimeoutSec = double.Parse(Settings.Instance.Get("hideControlsAfterSeconds", "2"), CultureInfo.InvariantCulture);

			// Controls are hidden only when all of these hold: the timeout has passed, the IPTV
			// grid is closed, the window is fullscreen with no context menu open, the mouse is off
			// every control area (unless ignoreMousePositionToHideControls is on), the overlay
			// menu and volume popup are closed, and no dialog is active.
			if (ControlsShowTime > DateTime.MinValue && ControlsShowTime.AddSeconds(mouseHideTimeoutSec) < e.Time && !PlayerControl.IptvPlaylistGrid.IsVisible)
			{
				if (IsFullScreen && !BlockFullScreen)
				{
					if (Settings.Instance.Get("ignoreMousePositionToHideControls", "false") == "true" || (!Playlist.IsMouseOver && !MainMenu.IsMouseOver && !PlayerControls.IsMouseOver && !PlaylistPanelSplitter.IsMouseOver))
					{
						if (!PlayerControl.MediaControlOverlay.OverlayContextMenu.IsOpen && !VolumeControlPopup.IsOpen)
						{
							if (DialogWindow == null || !DialogWindow.IsActive)
							{
								if (MainMenu.IsVisible)
								{
									MainMenu.Visibility = Visibility.Collapsed;
								}

								if (PlayerControls.IsVisible)
								{
									PlayerControls.Visibility = Visibility.Collapsed;
								}

								if (Playlist.IsVisible && !PlaylistLock)
								{
									// A temporary toggle, so the user's saved playlist preference
									// is kept and ShowControls can bring the playlist back.
									TogglePlaylist(true);
								}

								Mouse.OverrideCursor = Cursors.None;
							}
						}
					}
				}
				// Reset whether or not anything was hidden, so each ShowControls call leads to at
				// most one hide attempt.
				ControlsShowTime = DateTime.MinValue;
			}

			if (VolumeSliderShowTime > DateTime.MinValue && VolumeSliderShowTime.AddSeconds(5) < DateTime.Now)
			{
				if (VolumeControlPopup != null && VolumeControlPopup.IsOpen && !VolumeControlPopup.IsMouseOver)
				{
					VolumeControlPopup.IsOpen = false;
				}
				// default(DateTime) equals MinValue, which disarms this check until the volume
				// button is clicked again.
				VolumeSliderShowTime = default;
			}


			if ((PlayerControl.VlcControl != null) && MediaPlayer != null && MediaPlayer.State == MediaStates.Playing)
			{
				// For IPTV items or items without a known duration, the elapsed time since the
				// live stream started is shown instead.
				if (PlayerControl.CurrentPlayItem.Playlist.GetType() == typeof(IptvPlaylist) || PlayerControl.CurrentPlayItem.Duration <= 0)
				{
					CurrentTime.Text = Formatters.LongToTime((long)(e.Time - PlayerControl.LiveStreamStartTime).TotalMilliseconds);
				}
			}


			// PingServer sets _lastPingServerTime itself, so this fires about once every ten
			// minutes.
			if (_lastPingServerTime.AddMinutes(10) < DateTime.Now)
			{
				PingServer();
			}
		}

		/// <summary>
		/// Brings back the menu, controls, cursor and, when the saved preference is "visible", the
		/// playlist. It also restarts the idle countdown.
		/// </summary>
		public void ShowControls()
		{
			if (!MainMenu.IsVisible)
			{
				MainMenu.Visibility = Visibility.Visible;
				PlayerControls.Visibility = Visibility.Visible;

				Mouse.OverrideCursor = Cursors.Arrow;

				if (Settings.Instance.Get("playlistVisibility", "visible") == "visible" && Playlist.Visibility == Visibility.Collapsed)
				{
					TogglePlaylist(true);
				}

			}
			ControlsShowTime = DateTime.Now;
		}

		/// <summary>
		/// Without a VLC control this starts playback: the current item is replayed, or else the
		/// first item of the selected tab is played (through PlayNext when shuffle is on). With
		/// media loaded it raises PlayButtonClicked, then pauses or resumes; other states are
		/// ignored.
		/// </summary>
		private async void PlayButton_OnClick(object sender, RoutedEventArgs e)
		{

			if (PlayerControl.VlcControl == null)
			{
				PlayerControl.CurrentPlayItemIsPaused = false;
				if (PlayerControl.CurrentPlayItem == null)
				{
					var currentTabItem = Playlist.TabControl.SelectedItem as TabItem;
					var currentPlaylist = currentTabItem?.Content as PlaylistBase;

					if (currentPlaylist != null && currentPlaylist.Items.Count > 0)
					{
						if (PlayerControl.Shuffle)
						{
							currentPlaylist.Items[0].PlayNext(PlayerControl.Loop, PlayerControl.Shuffle, false, false);
						}
						else
						{
							await currentPlaylist.Items[0].Play(false);
						}
					}
				}
				else
				{
					await PlayerControl.CurrentPlayItem.Play(false);
				}
			}
			else if (MediaPlayer?.GetMedia() != null && PlayerControl.CurrentPlayItem != null)
			{
				OnPlayButtonClicked();

				// A stopped torrent item is left to the PlayButtonClicked handler.
				if (PlayerControl.CurrentPlayItem.Type == PlaylistItem.Types.Torrent && PlayerControl.CurrentPlayItem.State == PlaylistItem.States.Stopped)
				{
					return;
				}

				switch (MediaPlayer.State)
				{
					case MediaStates.Playing:
						PlayerControl.CurrentPlayItemIsPaused = true;
						MediaPlayer.Pause();
						break;

					case MediaStates.Paused:
						PlayerControl.CurrentPlayItemIsPaused = false;
						MediaPlayer.Play();
						break;
				}
			}
		}

		/// <summary>
		/// The public ...Click wrappers call the handlers with null sender and args, which the
		/// handlers never read.
		/// </summary>
		public void PlayButtonClick()
		{
			PlayButton_OnClick(null, null);
		}

		private async void StopButton_OnClick(object sender, RoutedEventArgs e)
		{
			if (PlayerControl.CurrentPlayItem != null)
			{
				await PlayerControl.CurrentPlayItem?.Stop(false);
			}
		}

		public void StopButtonClick()
		{
			StopButton_OnClick(null, null);
		}

		private void PreviousButton_OnClick(object sender, RoutedEventArgs e)
		{
			// Differs from the next button only in PlayNext's last argument.
			PlayerControl.CurrentPlayItem?.PlayNext(PlayerControl.Loop, PlayerControl.Shuffle, true, true);
		}

		public void PreviousButtonClick()
		{
			PreviousButton_OnClick(null, null);
		}

		private void NextButton_OnClick(object sender, RoutedEventArgs e)
		{
			PlayerControl.CurrentPlayItem?.PlayNext(PlayerControl.Loop, PlayerControl.Shuffle, true, false);
		}

		public void NextButtonClick()
		{
			NextButton_OnClick(null, null);
		}

		/// <summary>
		/// Replays a channel from the IPTV log, matched by exact name.
		/// </summary>
		public async void PlayPreviousByLog()
		{
			if (!Playlist.Iptv.IsSelected)
			{
				return;
			}

			if (Settings.Instance.Get("enableIptvChannelsLog", "true") != "true" || !Playlist.IptvPlaylist.Items.Any())
			{
				return;
			}

			// When an IPTV item is current, the log is asked for the entry one step back instead
			// of the latest one.
			int backsteps = PlayerControl.CurrentPlayItem?.Playlist.GetType() == typeof(IptvPlaylist) ? 1 : 0;
			string channelName = MediaLogger.Instance.GetPrevious("iptv-channel", backsteps);
			if (string.IsNullOrWhiteSpace(channelName))
			{
				return;
			}

			await Task.Run(() =>
			{

				// The search runs on a snapshot array in a worker task; the first match is played
				// on the dispatcher.
				var playlistItems = Playlist.IptvPlaylist.Items.ToArray();
				for (var i = 0; i < playlistItems.Length; i++)
				{
					PlaylistItem playlistItem = playlistItems[i];
					if (playlistItem.Name == channelName)
					{
						Dispatcher.BeginInvoke(new Action(async () =>
						{
							await playlistItem.Play(false);
						}));
						break;
					}
				}
			});
		}

		private void LoopButton_OnClick(object sender, RoutedEventArgs e)
		{

			// Each click cycles None, then Single, then All, then back to None.
			if (PlayerControl.Loop == PlayerControl.LoopTypes.None)
			{
				PlayerControl.Loop = PlayerControl.LoopTypes.Single;
				LoopButton.Content = "\uE907";
				LoopButton.Foreground = Brushes.LightCoral;
				LoopButton.ToolTip = Lc._("Loop Single");
			}
			else if (PlayerControl.Loop == PlayerControl.LoopTypes.Single)
			{
				PlayerControl.Loop = PlayerControl.LoopTypes.All;
				LoopButton.Content = "\uE908";
				LoopButton.Foreground = Brushes.LightCoral;
				LoopButton.ToolTip = Lc._("Loop Playlist");
			}
			else
			{
				PlayerControl.Loop = PlayerControl.LoopTypes.None;
				LoopButton.Content = "\uE908";
				LoopButton.Foreground = Brushes.Black;
				LoopButton.Background = Brushes.White;
				LoopButton.ToolTip = Lc._("Loop");
			}
		}

		private void ShuffleButton_OnClick(object sender, RoutedEventArgs e)
		{
			PlayerControl.Shuffle = !PlayerControl.Shuffle;

			ShuffleButton.Foreground = PlayerControl.Shuffle ? Brushes.LightCoral : Brushes.Black;
			ShuffleButton.ToolTip = PlayerControl.Shuffle ? Lc._("Unshuffle Playlist") : Lc._("Shuffle Playlist");
		}

		private void VolumeButton_OnClick(object sender, RoutedEventArgs e)
		{
			VolumeControlPopup.IsOpen = !VolumeControlPopup.IsOpen;

			VolumeSliderShowTime = DateTime.Now;
		}

		private void PlaylistPanelSplitter_DragCompleted(object sender, DragCompletedEventArgs e)
		{
			// The column width is read back through its string form and stored as no less than
			// Playlist.MinWidth.
			double playlistWidth = Convert.ToDouble(MainGrid.ColumnDefinitions[2].Width.ToString(), CultureInfo.InvariantCulture);
			playlistWidth = playlistWidth >= Playlist.MinWidth ? playlistWidth : Playlist.MinWidth;
			Settings.Instance.Set("playlistWidth", playlistWidth.ToString(CultureInfo.InvariantCulture));
		}

		private void TogglePlaylist_OnClick(object sender, RoutedEventArgs e)
		{
			TogglePlaylist();
		}

		/// <summary>
		/// isTemp hides or shows the panel without changing the saved playlistVisibility, which is
		/// how the timer tick and ShowControls use it. Collapsing also sets the column width to 0.
		/// </summary>
		public void TogglePlaylist(bool isTemp)
		{

			if (Playlist.IsVisible)
			{
				if (!isTemp)
				{
					Settings.Instance.Set("playlistVisibility", "collapsed");
				}
				MainGrid.ColumnDefinitions[2].Width = new GridLength(0);
				Playlist.Visibility = Visibility.Collapsed;
				PlaylistPanelSplitter.Visibility = Visibility.Collapsed;
				TogglePlaylistButton.ToolTip = Lc._("Show Playlist");
			}
			else
			{
				if (!isTemp)
				{
					Settings.Instance.Set("playlistVisibility", "visible");
				}
				double playlistWidth = Convert.ToDouble(Settings.Instance.Get("playlistWidth", Defaults.PlaylistWidth.ToString(CultureInfo.InvariantCulture)), CultureInfo.InvariantCulture);
				// Showing uses the saved width, with the same lower bound as on load.
				MainGrid.ColumnDefinitions[2].Width = new GridLength(playlistWidth < Defaults.PlaylistWidth ? Defaults.PlaylistWidth : playlistWidth);
				Playlist.Visibility = Visibility.Visible;
				PlaylistPanelSplitter.Visibility = Visibility.Visible;
				TogglePlaylistButton.ToolTip = Lc._("Hide Playlist");
			}

		}

		public void TogglePlaylist()
		{
			TogglePlaylist(false);
		}

		/// <summary>
		/// Keeps the menu and overlay check marks in step, and stores the value as "true" or
		/// "false".
		/// </summary>
		public void TogglePlaylistLock()
		{
			PlaylistLock = !PlaylistLock;
			MainMenu.LockPlaylist.IsChecked = PlaylistLock;
			PlayerControl.MediaControlOverlay.LockPlaylist.IsChecked = PlaylistLock;
			Settings.Instance.Set("playlistLock", PlaylistLock.ToString().ToLower());
		}

		private void ToggleFullscreen_OnClick(object sender, RoutedEventArgs e)
		{
			ToggleFullscreen();
		}

		public void ToggleFullscreen()
		{
			if (!IsFullScreen)
			{
				IsFullScreen = true;
				WindowStyle = WindowStyle.None;
				ResizeMode = ResizeMode.NoResize;
				// A window that is already maximized is set to Normal and then to Maximized, so it
				// is maximized again without its border.
				if (WindowState == WindowState.Maximized)
				{
					WindowState = WindowState.Normal;
				}
				WindowState = WindowState.Maximized;
				ToggleFullscreenButton.Content = "\uE98A";
				ToggleFullscreenButton.ToolTip = Lc._("Exit Fullscreen");

				Settings.Instance.Set("fullScreen", "true");
			}
			else
			{
				IsFullScreen = false;
				WindowStyle = WindowStyle.SingleBorderWindow;
				ResizeMode = ResizeMode.CanResize;
				// The state to return to comes from the saved windowState, which
				// MainWindow_StateChanged leaves alone during fullscreen.
				WindowState = Settings.Instance.Get("windowState", "Normal") == "Normal" ? WindowState.Normal : WindowState.Maximized;
				ToggleFullscreenButton.Content = "\uE989";
				ToggleFullscreenButton.ToolTip = Lc._("Fullscreen");

				Settings.Instance.Set("fullScreen", "false");

				// The controls may have been hidden by the timer while in fullscreen.
				ShowControls();
			}
		}

		/// <summary>
		/// Opens the control in a modal, fixed-size window that blocks until closed; exceptions
		/// from ShowDialog are ignored. DialogWindow keeps pointing at it after it closes.
		/// </summary>
		public void ShowDialog(DialogBase control, string title)
		{
			DialogWindow = new Window
			{
				Title = title,
				Name = "MainWindowDialog",
				Content = control,
				SizeToContent = SizeToContent.WidthAndHeight,
				ResizeMode = ResizeMode.NoResize
			};
			control.ParentWindow = DialogWindow;

			DialogWindow.Loaded += DialogWindow_Loaded;

			try
			{
				DialogWindow.ShowDialog();
			}
			catch (Exception)
			{
				// ignored
			}
		}

		/// <summary>
		/// Centres the dialog over this window once sizes are known. For example, with Left 100, a
		/// width of 1000 and a dialog width of 400, the dialog's Left is 100 + 300 = 400.
		/// </summary>
		private void DialogWindow_Loaded(object sender, RoutedEventArgs e)
		{
			if (sender is Window window)
			{
				PresentationSource source = PresentationSource.FromVisual(this);
				if (source?.CompositionTarget != null)
				{
					window.Left = Left + (this.ActualWidth - window.ActualWidth) / 2;
					window.Top = Top + (this.ActualHeight - window.ActualHeight) / 2;
				}

			}
		}

		public void PlaylistItem_DurationChanged(long duration)
		{
			Dispatcher.BeginInvoke(new Action(() =>
			{
				var isIptv = PlayerControl.CurrentPlayItem.Playlist.GetType() == typeof(IptvPlaylist);
				// IPTV items and durations of 0 or less count as live: the total shows "LIVE" and
				// the slider is disabled with a maximum of 0.
				var isLive = isIptv || !(duration > 0);
				TotalTime.Text = !isLive ? Formatters.LongToTime(duration) : "LIVE";
				TotalTime.Foreground = !isLive ? Brushes.Black : Brushes.LightCoral;
				TotalTime.FontWeight = !isLive ? FontWeights.Normal : FontWeights.Bold;
				TimeSlider.Slider.Maximum = !isLive ? duration : 0;
				TimeSlider.Slider.IsEnabled = !isLive;
			}));
		}

		public void VideoAdjustments_OnClick(object sender, RoutedEventArgs e)
		{
			ShowDialog(new VideoAdjustments(), Lc._("Video adjustments"));
		}

		public void PlayerSettings_OnClick(object sender, RoutedEventArgs e)
		{
			ShowDialog(new PlayerSettings(), Lc._("Settings"));
		}

		public void UseGpuAcceleration_OnClick(object sender, RoutedEventArgs e)
		{
			// Uses the check state of the menu item that raised the click.
			if (!(e.OriginalSource is MenuItem menuItem))
			{
				return;
			}

			ToggleGpuAcceleration(menuItem.IsChecked);
		}

		/// <summary>
		/// With null, the stored setting is inverted, so a stored "false" turns acceleration on.
		/// The setting is written only when it changes, both check marks follow, and a running item
		/// is restarted.
		/// </summary>
		public void ToggleGpuAcceleration(bool? useGpuAcceleration = null)
		{
			if (useGpuAcceleration == null)
			{
				useGpuAcceleration = Settings.Instance.Get("useGpuAcceleration", "false") == "false";
			}

			if (useGpuAcceleration.ToString().ToLower() != Settings.Instance.Get("useGpuAcceleration", "false"))
			{
				Settings.Instance.Set("useGpuAcceleration", useGpuAcceleration.ToString().ToLower());
			}

			MainMenu.UseGpuAcceleration.IsChecked = useGpuAcceleration == true;
			PlayerControl.MediaControlOverlay.UseGpuAcceleration.IsChecked = useGpuAcceleration == true;

			if (PlayerControl.VlcControl != null)
			{
				PlayerControl.CurrentPlayItem?.Restart();
			}
		}

		/// <summary>
		/// The splitter shows a resize cursor only while the mouse is over it.
		/// </summary>
		private void PlaylistPanelSplitter_OnMouseEnter(object sender, MouseEventArgs e)
		{
			Mouse.OverrideCursor = Cursors.ScrollWE;
		}

		private void PlaylistPanelSplitter_OnMouseLeave(object sender, MouseEventArgs e)
		{
			Mouse.OverrideCursor = Cursors.Arrow;
		}

		/// <summary>
		/// Starts a new process from the application assembly's path, then shuts this one down.
		/// </summary>
		public void Restart()
		{
			IsRestart = true;
			Process.Start(Application.ResourceAssembly.Location);
			Application.Current.Shutdown();
		}

		/// <summary>
		/// The On... methods raise the events with fresh args; the handlers subscribed in the
		/// constructor do the work.
		/// </summary>
		public void OnContextMenuStatusChanged(bool isOpen)
		{
			ContextMenuStatusChanged?.Invoke(this, new ContextMenuStatusChangedEventArgs(isOpen));
		}

		public void OnTorrentSpeedLimitsChanged(int downloadLimit, int uploadLimit)
		{
			TorrentSpeedLimitsChanged?.Invoke(this, new TorrentSpeedLimitsChangedEventArgs(downloadLimit, uploadLimit));
		}

		public void OnTorrentsFolderChanged(string folder)
		{
			TorrentsFolderChanged?.Invoke(this, new TorrentsFolderChangedEventArgs(folder));
		}

		public void OnPlayButtonClicked()
		{
			PlayButtonClicked?.Invoke(this, new PlayButtonClickedEventArgs());
		}
	}

	/// <summary>
	/// Carries whether a context menu is open; the handler copies it into BlockFullScreen.
	/// </summary>
	public class ContextMenuStatusChangedEventArgs : EventArgs
	{
		public ContextMenuStatusChangedEventArgs(bool isOpen)
		{
			IsOpen = isOpen;
		}

		public virtual bool IsOpen { get; }
	}

	/// <summary>
	/// Carries the new limits, which the handler multiplies by 1024 before applying them to the
	/// current torrent.
	/// </summary>
	public class TorrentSpeedLimitsChangedEventArgs : EventArgs
	{
		public TorrentSpeedLimitsChangedEventArgs(int downloadLimit, int uploadLimit)
		{
			DownloadLimit = downloadLimit;
			UploadLimit = uploadLimit;
		}

		public virtual int DownloadLimit { get; }
		public virtual int UploadLimit { get; }
	}

	/// <summary>
	/// Carries the new torrents folder that the torrent service restarts with.
	/// </summary>
	public class TorrentsFolderChangedEventArgs : EventArgs
	{
		public TorrentsFolderChangedEventArgs(string folder)
		{
			Folder = folder;
		}

		public virtual string Folder { get; }
	}

	/// <summary>
	/// Carries no data; only the event itself matters.
	/// </summary>
	public class PlayButtonClickedEventArgs : EventArgs
	{
	}
}
