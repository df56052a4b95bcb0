/*
 * Static text formatters for durations, byte sizes and hashes.
 */
using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;


namespace MediaPlayer.Shared.Components {
	public static class Formatters {
		#region Fields

		private static readonly string[] SizeSuffixes = {"B", "KB", "MB", "GB", "TB", "PB", "EB", "ZB", "YB"};
		private const long ByteConversion = 1000;

		#endregion


		#region Public Methods

		/// <summary>
		/// Converts milliseconds to mm:ss, or to hh:mm:ss from one hour (3,600,000 ms) up;
		/// 3,725,000 gives "01:02:05", and a day or more counts on in hours, as "25:00:00".
		/// Out-of-range input falls back to 00:00.
		/// </summary>
		public static string LongToTime (long value) {
			TimeSpan time;
			try {
				time = TimeSpan.FromMilliseconds(value);
			}
			catch (Exception) {
				value = 0;
				time = TimeSpan.FromMilliseconds(value);
			}

			return value >= 3600000 ? $"{(int)time.TotalHours:D2}:{time.Minutes:D2}:{time.Seconds:D2}" : $"{time.Minutes:D2}:{time.Seconds:D2}";
		}

		/// <summary>
		/// Uses decimal units of 1000. For 1,500,000 the base-1000 log is about 2.06, which
		/// truncates to 2, so the value is divided by 1000² and shown as 1.50 MB with the current
		/// culture's separators. A negative value reuses the positive result with a minus sign in
		/// front.
		/// </summary>
		public static string LongToReadableFileSize (long value) {
			if (value < 0) {
				return "-" + LongToReadableFileSize(-value);
			}

			if (value == 0) {
				return "0.0 B";
			}

			var magnitude = (int)Math.Log(value, ByteConversion);
			var adjustedSize = value / Math.Pow(ByteConversion, magnitude);

			return $"{adjustedSize:n2} {SizeSuffixes[magnitude]}";
		}

		/// <summary>
		/// Returns the SHA-1 of the UTF-8 bytes as 40 lower-case hex digits. Null or whitespace
		/// input is hashed as the empty string.
		/// </summary>
		public static string StringToHash (string input) {
			if (string.IsNullOrWhiteSpace (input)) {
				input = "";
			}

			var hash = new SHA1Managed ().ComputeHash (Encoding.UTF8.GetBytes (input));
			return string.Join ("", hash.Select (b => b.ToString ("x2")).ToArray ());
		}

		/// <summary>
		/// Encodes with the system's default code page, then decodes those bytes as UTF-8.
		/// </summary>
		public static string StringToUtf8 (string input) {
			return Encoding.UTF8.GetString (Encoding.Default.GetBytes (input));
		}
		#endregion
	}
}
