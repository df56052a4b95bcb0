/*
 * Produces and caches channel logo images as files in an IPTV icons folder. Create draws a 100x100
 * PNG showing up to two uppercase letters on a random background color and names it from a double
 * hash of the normalized text, reusing the file when it already exists. GetFromUri returns a
 * usable local file unchanged; otherwise it returns a cached copy named from a hash of the URI
 * plus its path extension, or starts a download into that cache file. GetImage turns any of these
 * URIs into a BitmapImage. One lazily created instance is shared, and errors are swallowed and
 * returned as null.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Media.Imaging;
using MediaPlayer.Win.Components;
using SkiaSharp;

namespace MediaPlayer.Shared.Components.Drawing
{
    public class ChannelLogo
    {
        /// <summary>
        /// The private constructor leaves Instance as the only way to get an object, and the
        /// default Lazy mode builds it once even under concurrent first access.
        /// </summary>
        private static readonly Lazy<ChannelLogo> Lazy = new Lazy<ChannelLogo>(() => new ChannelLogo());

        public static ChannelLogo Instance => Lazy.Value;

        /// <summary>
        /// A color is drawn on each call, so a logo that is regenerated for the same text can get a
        /// different background.
        /// </summary>
        private readonly Random _random = new Random();

        public readonly List<SKColor> Colors = new List<SKColor>
        {
            SKColors.BlueViolet,
            SKColors.Brown,
            SKColors.BurlyWood,
            SKColors.CadetBlue,
            SKColors.Chocolate,
            SKColors.Coral,
            SKColors.DarkGray,
            SKColors.DarkGreen,
            SKColors.DarkBlue,
            SKColors.DarkCyan,
            SKColors.DarkGoldenrod,
            SKColors.DarkOliveGreen,
            SKColors.DarkKhaki,
            SKColors.DarkMagenta,
            SKColors.DarkOrange,
            SKColors.DarkOrchid,
            SKColors.DarkRed,
            SKColors.DarkSlateBlue,
            SKColors.DarkSlateGray,
            SKColors.DarkSalmon
        };

        /// <summary>
        /// Keys are Uri.GetHashCode values of URIs already handed to the downloader; only presence
        /// matters. Entries are never removed, so a failed download is not retried while this
        /// instance lives.
        /// </summary>
        private readonly Dictionary<int, short> _iconsDictionary;

        private ChannelLogo()
        {
            _iconsDictionary = new Dictionary<int, short>();
        }

        public SKColor GetRandomColor()
        {
            return Colors[_random.Next(Colors.Count)];
        }

        public Uri Create(string text)
        {
            try
            {
                if (string.IsNullOrWhiteSpace(FolderManager.IptvIconsFolder)) return null;
                // FormKC folds compatibility characters, such as full-width letters, into their
                // plain forms so that equivalent names hash to the same file.
                text = text.Normalize(NormalizationForm.FormKC);
                var iconFile = Helpers.PathToUri(
                    Path.Combine(Defaults.DefaultIptvIconsFolder,
                        Formatters.StringToHash(Formatters.StringToHash(text)) + ".png"));
                if (iconFile == null)
                    return null;
                if (File.Exists(iconFile.OriginalString))
                {
                    return iconFile;
                }

                // Runs of spaces collapse to one, so "BBC  One" splits into ["BBC", "One"]. A
                // leading space yields an empty first word, which sends the text to the else
                // branch.
                var words = Regex.Replace(text, @"[ ]{2,}", " ", RegexOptions.None).Split(' ');

                // "BBC One" gives "BO". "Sky +1" fails the letter-or-digit test on '+', so it
                // falls through and becomes "SK".
                if (words.Length > 1 && words[0].Length > 0 && words[1].Length > 0 &&
                    char.IsLetterOrDigit(words[1][0]))
                {
                    text = words[0].Substring(0, 1) + words[1].Substring(0, 1);
                }
                else
                {
                    // "E-4" becomes "E4". A one-character name keeps its single letter, and empty
                    // text draws no letters.
                    text = text.Replace("-", "");
                    if (text.Length > 1)
                        text = text.Substring(0, 2);
                }
                text = text.ToUpper();
                var imageWidth = 100;
                var imageHeight = 100;
                using (var bitmap = new SKBitmap(imageWidth, imageHeight,
                    SKImageInfo.PlatformColorType, SKAlphaType.Premul))
                using (var surface = SKSurface.Create(bitmap.Info))
                using (var canvas = surface.Canvas)
                {
                    canvas.Clear(GetRandomColor());
                    using (var paint = new SKPaint { TextSize = 40.0f, Color = SKColors.White, IsAntialias = true })
                    {
                        var bounds = new SKRect();
                        paint.MeasureText(text, ref bounds);

                        // The measured bounds are relative to the baseline origin, so subtracting
                        // their midpoint from the bitmap center centers the glyphs both ways.
                        var xText = bitmap.Width / 2f - bounds.MidX;
                        var yText = bitmap.Height / 2f - bounds.MidY;
                        canvas.DrawText(text, xText, yText, paint);
                    }
                    // FileMode.Create overwrites any partial file left by an earlier attempt.
                    using (var stream = new FileStream(iconFile.OriginalString, FileMode.Create, FileAccess.Write,
                        FileShare.None, 10000, true))
                    {
                        using (var image = surface.Snapshot())
                        using (var data = image.Encode(SKEncodedImageFormat.Png, 100))
                        {
                            data.SaveTo(stream);
                        }
                    }
                }

                return iconFile;
            }
            catch (Exception)
            {
                // ignored
            }

            return null;
        }

        public async Task<Uri> GetFromUri(Uri item)
        {
            if (item == null)
                return null;
            try
            {
                if (string.IsNullOrWhiteSpace(FolderManager.IptvIconsFolder)) return null;
                // A local file is accepted only when it exists and is non-empty; anything else
                // goes through the cache path.
                if (!string.IsNullOrWhiteSpace(item.OriginalString) && item.IsFile)
                {
                    var itemFileInfo = new FileInfo(item.OriginalString);
                    if (itemFileInfo.Exists && itemFileInfo.Length > 0)
                    {
                        return item;
                    }
                }
                // The extension is read from the path alone, so a query string such as "?v=2"
                // stays out of the file name.
                var cacheFile = Helpers.PathToUri(
                    Path.Combine(Defaults.DefaultIptvIconsFolder,
                        Formatters.StringToHash(item.OriginalString) + Path.GetExtension(item.AbsolutePath)));
                if (cacheFile == null)
                    return null;
                var cacheFileInfo = new FileInfo(cacheFile.OriginalString);
                if (cacheFileInfo.Exists && cacheFileInfo.Length > 0)
                {
                    return cacheFile;
                }

                // The key is recorded before awaiting, so a concurrent call for the same URI skips
                // the download and returns null instead of writing the same file twice.
                if (!_iconsDictionary.ContainsKey(item.GetHashCode()))
                {
                    _iconsDictionary.Add(item.GetHashCode(), 1);
                    try
                    {
                        if (await Downloader.DownloadAsync(item, cacheFile.OriginalString))
                        {
                            return cacheFile;
                        }
                    }
                    catch (Exception)
                    {
                        // ignored
                    }
                }
            }
            catch (Exception)
            {
                // ignored
            }

            return null;
        }

        public BitmapImage GetImage(Uri uri)
        {
            if (uri == null)
                return null;
            try
            {
                var res = new BitmapImage();
                res.BeginInit();
                // OnLoad reads the whole image during EndInit, so the source stream is not kept
                // open afterward.
                res.CreateOptions = BitmapCreateOptions.PreservePixelFormat | BitmapCreateOptions.IgnoreColorProfile;
                res.CacheOption = BitmapCacheOption.OnLoad;
                res.UriSource = uri;
                res.EndInit();
                return res;
            }
            catch (Exception)
            {
                // Undecodable or missing sources yield null rather than throwing to the caller.
                return null;
            }
        }

    }
}
