/*
 * Holds the application's folder paths, fixed constants and menu-item collections, plus small
 * helpers for IDs, hashing, HTTP and platform naming. The static collections read Settings once,
 * when the class is first used, to decide which item starts checked. GetGuid returns a per-install
 * identifier kept encrypted in Settings and tied to a hash of the machine's volume serial, CPU id
 * and MAC address, so the identifier is regenerated when that hash stops matching.
 */
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Windows.Controls;
using MediaPlayer.Shared.Components.Gettext;
using MediaPlayer.Shared.Components.Security;
using MediaPlayer.Win.Components;


namespace MediaPlayer.Shared.Components {
	public static class Defaults {
		/// <summary>
		/// Roaming and local application-data roots. The cache folders below are built under the
		/// local root, while snapshots and torrents go under the user's documents folder.
		/// </summary>
		public static readonly string DefaultApplicationDataFolder = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.ApplicationData), "Dorvara/Media Player");
		public static readonly string DefaultLocalApplicationDataFolder = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.LocalApplicationData), "Dorvara/Media Player");
		/// <summary>
		/// Built from FolderManager's folder, not from the roaming path above.
		/// </summary>
		public static readonly string MediaPlayerDb = Path.Combine (FolderManager.ApplicationDataFolder, "mediaplayer.db");
		public static readonly string MediaPlayerDbPassword = "DB_PASSWORD_PLACEHOLDER";
		public static readonly string DefaultIptvTmpFolder = Path.Combine (DefaultLocalApplicationDataFolder, "cache/iptv/tmp");
		public static readonly string DefaultIptvIconsFolder = Path.Combine (DefaultLocalApplicationDataFolder, "cache/iptv/icons");
		public static readonly string DefaultIptvEpgFolder = Path.Combine (DefaultLocalApplicationDataFolder, "cache/iptv/epg");
		public static readonly string DefaultOpenFileFolder = Environment.GetFolderPath (Environment.SpecialFolder.Personal);
		public static readonly string DefaultSnapshotsFolder = Path.Combine (Environment.GetFolderPath (Environment.SpecialFolder.Personal), "Dorvara/Media Player/Snapshots");
		public static readonly string DefaultTorrentsFolder = Path.Combine(Environment.GetFolderPath (Environment.SpecialFolder.Personal), "Dorvara/Media Player/Torrents");
		public static readonly string DefaultTorrentFilesFolder = "";
		
		/// <summary>
		/// Each item's Uid is the exact value stored under videoAspectRatio, and IsChecked is
		/// computed once, at type initialisation. The first item has an empty Uid, so it is checked
		/// when the setting is empty or absent, because the lookup defaults to empty.
		/// </summary>
		public static ObservableCollection<MenuItem> AspectRatiosList = new ObservableCollection<MenuItem> {
			new MenuItem {
				Uid = "",
				Header = Lc._("Default"),
				IsCheckable = true,
				IsChecked = Settings.Instance.Get ("videoAspectRatio", "") == ""
			},
			new MenuItem {
				Uid = "fill",
				Header = Lc._ ("Fill"),
				IsCheckable = true,
				IsChecked = Settings.Instance.Get ("videoAspectRatio", "") == "fill"
			},
			new MenuItem {
				Uid = "fill_width",
				Header = Lc._("Fill Width"),
				IsCheckable = true,
				IsChecked = Settings.Instance.Get ("videoAspectRatio", "") == "fill_width"
			},
			new MenuItem {
				Uid = "16:9",
				Header = @"16:9",
				IsCheckable = true,
				IsChecked = Settings.Instance.Get ("videoAspectRatio", "") == "16:9"
			},
			new MenuItem {
				Uid = "4:3",
				Header = @"4:3",
				IsCheckable = true,
				IsChecked = Settings.Instance.Get ("videoAspectRatio", "") == "4:3"
			},
			new MenuItem {
				Uid = "1:1",
				Header = @"1:1",
				IsCheckable = true,
				IsChecked = Settings.Instance.Get ("videoAspectRatio", "") == "1:1"
			},
			new MenuItem {
				Uid = "16:10",
				Header = @"16:10",
				IsCheckable = true,
				IsChecked = Settings.Instance.Get ("videoAspectRatio", "") == "16:10"
			},
			new MenuItem {
				Uid = "2.21:1",
				Header = @"2.21:1",
				IsCheckable = true,
				IsChecked = Settings.Instance.Get ("videoAspectRatio", "") == "2.21:1"
			},
			new MenuItem {
				Uid = "2.35:1",
				Header = @"2.35:1",
				IsCheckable = true,
				IsChecked = Settings.Instance.Get ("videoAspectRatio", "") == "2.35:1"
			},
			new MenuItem {
				Uid = "2.39:1",
				Header = @"2.39:1",
				IsCheckable = true,
				IsChecked = Settings.Instance.Get ("videoAspectRatio", "") == "2.39:1"
			},
			new MenuItem {
				Uid = "5:4",
				Header = @"5:4",
				IsCheckable = true,
				IsChecked = Settings.Instance.Get ("videoAspectRatio", "") == "5:4"
			}
		};

		public static ObservableCollection<MenuItem> Deinterlace = new ObservableCollection<MenuItem> {
			new MenuItem {
				// Uids are the stored deinterlace values: 0 is off, -1 is automatic and 1 is on.
				// An absent setting reads as 0, so Off starts checked.
				Uid = "0",
				Header = Lc._ ("Off"),
				IsCheckable = true,
				IsChecked = Settings.Instance.Get ("deinterlace", "0") == "0"
			},
			new MenuItem {
				Uid = "-1",
				Header = Lc._ ("Automatic"),
				IsCheckable = true,
				IsChecked = Settings.Instance.Get ("deinterlace", "0") == "-1"
			},
			new MenuItem {
				Uid = "1",
				Header = Lc._ ("On"),
				IsCheckable = true,
				IsChecked = Settings.Instance.Get ("deinterlace", "0") == "1"
			}
		};

		public static ObservableCollection<MenuItem> DeinterlaceMode = new ObservableCollection<MenuItem> {
			new MenuItem {
				// Uids are the stored deinterlaceMode values. An absent setting reads as blend, so
				// Blend starts checked.
				Uid = "discard",
				Header = Lc._ ("Discard"),
				IsCheckable = true,
				IsChecked = Settings.Instance.Get ("deinterlaceMode", "blend") == "discard"
			},
			new MenuItem {
				Uid = "blend",
				Header = Lc._ ("Blend"),
				IsCheckable = true,
				IsChecked = Settings.Instance.Get ("deinterlaceMode", "blend") == "blend"
			},
			new MenuItem {
				Uid = "mean",
				Header = Lc._ ("Mean"),
				IsCheckable = true,
				IsChecked = Settings.Instance.Get ("deinterlaceMode", "blend") == "mean"
			},
			new MenuItem {
				Uid = "bob",
				Header = Lc._ ("Bob"),
				IsCheckable = true,
				IsChecked = Settings.Instance.Get ("deinterlaceMode", "blend") == "bob"
			},
			new MenuItem {
				Uid = "linear",
				Header = Lc._ ("Linear"),
				IsCheckable = true,
				IsChecked = Settings.Instance.Get ("deinterlaceMode", "blend") == "linear"
			},
			new MenuItem {
				Uid = "x",
				Header = Lc._ ("X"),
				IsCheckable = true,
				IsChecked = Settings.Instance.Get ("deinterlaceMode", "blend") == "x"
			},
			new MenuItem {
				Uid = "yadif",
				Header = Lc._ ("Yadif"),
				IsCheckable = true,
				IsChecked = Settings.Instance.Get ("deinterlaceMode", "blend") == "yadif"
			},
			new MenuItem {
				Uid = "yadif2x",
				Header = Lc._ ("Yadif (2x)"),
				IsCheckable = true,
				IsChecked = Settings.Instance.Get ("deinterlaceMode", "blend") == "yadif2x"
			},
			new MenuItem {
				Uid = "phosphor",
				Header = Lc._ ("Phosphor"),
				IsCheckable = true,
				IsChecked = Settings.Instance.Get ("deinterlaceMode", "blend") == "phosphor"
			},
			new MenuItem {
				Uid = "ivtc",
				Header = Lc._ ("Film NTSC (IVTC)"),
				IsCheckable = true,
				IsChecked = Settings.Instance.Get ("deinterlaceMode", "blend") == "ivtc"
			}
		};

		/// <summary>
		/// Maps each corner key to its translated label. The labels are translated once, when the
		/// dictionary is built.
		/// </summary>
		public static System.Collections.Generic.Dictionary<string, string> CurrentTimeCorners = new System.Collections.Generic.Dictionary<string, string> {
			{"no", Lc._("Don't Show")},
			{"topLeft", Lc._("Top Left")},
			{"topRight", Lc._("Top Right")},
			{"bottomRight", Lc._("Bottom Right")},
			{"bottomLeft", Lc._ ("Bottom Left")}
		};

		/// <summary>
		/// Reads a const, which the compiler inlines, so this works even though the const is
		/// declared further down.
		/// </summary>
		public static DataGridLength PlaylistColumnNameWidthLength = new DataGridLength(PlaylistColumnNameWidth);

		private static readonly Random Random = new Random ();
		public const string EncryptionKey = "ENCRYPTION_KEY_PLACEHOLDER";

		public const double PlaylistWidth = 400.0;
		public const double PlaylistMaxWidthMinus = 300.0;
		public const double PlaylistColumnNameWidth = 280.0;
		public const double PlaylistColumnDurationWidth = 100.0;
		public const double PlaylistSplitterWidth = 1.0;

		/// <summary>
		/// Picks each of the length characters independently from the 36 lower-case letters and
		/// digits. A length of 0 gives an empty string, and a negative length throws from
		/// Enumerable.Repeat.
		/// </summary>
		public static string GetRandomString (int length = 20) {
			const string chars = "abcdefghijklmnopqrstuvwxyz0123456789";
			return new string (Enumerable.Repeat (chars, length).Select (s => s[Random.Next (s.Length)]).ToArray ());
		}

		/// <summary>
		/// Format N gives 32 hex digits with no hyphens, which is the length GetGuidData checks
		/// for.
		/// </summary>
		private static string GetNewGuid () {
			return Guid.NewGuid().ToString("N");
		}

		private static string[] GetGuidData () {
			// Machine fingerprint: a SHA-1 hex hash of the volume serial, CPU id and MAC address
			// concatenated.
			var mdKey = Formatters.StringToHash($"{MachineInfo.GetVolumeSerial ("C")}{MachineInfo.GetCpuId ()}{MachineInfo.GetMacAddress ()}");
			string keys;
			// The stored value decrypts to "guid || fingerprint". If decryption throws, a fresh
			// pair is stored and used, and that pair then passes the check below without a second
			// write.
			try {
				keys = StringCipher.Decrypt (Settings.Instance.Get ("guid", ""), EncryptionKey);
			}
			catch (Exception) {
				keys = $"{GetNewGuid()} || {mdKey}";
				Settings.Instance.Set ("guid", StringCipher.Encrypt (keys, EncryptionKey));
			}

			var data = keys.Split (new[] {" || "}, StringSplitOptions.None);

			// Regenerates when the text has no separator, when the first part is not 32
			// characters, or when the fingerprint differs, as happens when the settings move to
			// another machine. The old GUID is then discarded.
			if (data.Length < 2 || data[0].Length != 32 || data[1] != mdKey) {
				var guid = GetNewGuid();
				Settings.Instance.Set ("guid", StringCipher.Encrypt ($"{guid} || {mdKey}", EncryptionKey));
				data = new[] {guid, mdKey};
			}

			return data;
		}

		/// <summary>
		/// Each call reads and decrypts the setting, and may rewrite it.
		/// </summary>
		public static string GetGuid () {
			var guidData = GetGuidData ();
			return guidData [0];
		}

		/// <summary>
		/// Streams the file through MD5 and returns 32 lower-case hex digits. A missing or
		/// unreadable file throws.
		/// </summary>
		public static string CalculateFileMd5 (string filename) {
			using (var md5 = MD5.Create ()) {
				using (var stream = File.OpenRead (filename)) {
					var hash = md5.ComputeHash (stream);
					return BitConverter.ToString (hash).Replace ("-", "").ToLowerInvariant ();
				}
			}
		}

		/// <summary>
		/// Requests made through this handler ignore any system proxy and connect directly.
		/// </summary>
		public static HttpClientHandler GetHttpClientHandler () {
			return new HttpClientHandler () {
				Proxy = null,
				UseProxy = false
			};
		}

		/// <summary>
		/// Decided by process bitness, not by the OS: a 32-bit process on 64-bit Windows reports
		/// win32.
		/// </summary>
		public static string GetOs () {
			if (Environment.Is64BitProcess) {
				return "win64";
			}

			return "win32";
		}
	}
}
