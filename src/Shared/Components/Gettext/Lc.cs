using System;
using System.Globalization;
using System.IO;
using NGettext;

namespace MediaPlayer.Shared.Components.Gettext
{
    /// <summary>
    /// Translations from the gettext catalog locale/{culture}/LC_MESSAGES/MediaPlayer.mo next to
    /// the program, for the culture of the currentLocale setting. Without a catalog the text is
    /// returned as given.
    /// </summary>
    public static class Lc
    {
        private static readonly object Lock = new object();
        private static ICatalog _catalog;
        private static bool _isLoading;

        public static string _(string text)
        {
            var catalog = GetCatalog();

            return catalog == null ? text : catalog.GetString(text);
        }

        private static ICatalog GetCatalog()
        {
            lock (Lock)
            {
                // Reading the setting loads Defaults, whose static initialisers call back in here;
                // those calls get the text untranslated instead of loading the catalog twice.
                if (_catalog != null || _isLoading)
                {
                    return _catalog;
                }

                _isLoading = true;
                var culture = new CultureInfo("en-US");
                try
                {
                    culture = new CultureInfo(Settings.Instance.Get("currentLocale", "en-US"));
                }
                catch (Exception)
                {
                    // Without a readable setting the default locale is used, as MainWindow does.
                }
                finally
                {
                    _isLoading = false;
                }

                _catalog = new Catalog("MediaPlayer", Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "locale"), culture);

                return _catalog;
            }
        }
    }
}
