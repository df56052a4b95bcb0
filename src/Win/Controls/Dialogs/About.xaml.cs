/*
 * Fills the about dialog's text fields from the entry assembly's file version info, a localized
 * description, the OS string and the current year. It builds the license link from the main
 * window's culture, and opens the link in a new process when it is clicked.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Windows;
using MediaPlayer.Shared.Components;
using Gettext = MediaPlayer.Shared.Components.Gettext;

namespace MediaPlayer.Win.Controls.Dialogs
{
    public partial class About
    {
        private readonly MainWindow _mainWindow = (MainWindow) Application.Current.MainWindow;

        public About()
        {
            InitializeComponent();
            var versionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location);
            ProductName.Text = versionInfo.ProductName;
            ProductDescription.Text =
                Gettext.Lc._("Media player for video, audio, torrent files and IPTV");
            ProductVersion.Text = versionInfo.ProductVersion + " " + Defaults.GetOs();
            Copyright.Text = "© Dorvara " + DateTime.Today.Year;
            // The culture name is lower-cased into the path, so the license address varies with
            // the main window's UI culture.
            LicenseHyperlink.NavigateUri =
                new Uri("https://www.dorvara.com/" + _mainWindow.CultureInfo.Name.ToLower() + "/mediaplayer/license");
        }

        private void Hyperlink_RequestNavigate(object sender, System.Windows.Navigation.RequestNavigateEventArgs e)
        {
            // Passes the clicked URI string to Process.Start, which hands it to the shell's
            // default handler.
            Process.Start(e.Uri.ToString());
        }
    }
}
