/*
 * Dialog code-behind that opens an IPTV playlist URL in the main window's IPTV playlist and fills
 * its combo box from MediaLogger entries under "iptv-url".
 */
using System.Windows;
using System.Windows.Controls;
using MediaPlayer.Shared.Components;

namespace MediaPlayer.Win.Controls.Dialogs
{
  /// <summary>
  /// Interaction logic for OpenIptvUrl.xaml
  /// </summary>
  public partial class OpenIptvUrl
  {
    private readonly MainWindow _mainWindow = (MainWindow)Application.Current.MainWindow;

    public OpenIptvUrl()
    {
      InitializeComponent();
    }

    private async void Open(object sender, RoutedEventArgs e)
    {
      // The result is set before the await, so it does not depend on the load finishing.
      ParentWindow.DialogResult = true;
      await _mainWindow.Playlist.IptvPlaylist.OpenUrlAsync(UrlBox.Text, true);
    }

    private void ComboBox_Loaded(object sender, RoutedEventArgs e)
    {
      if (sender is ComboBox box)
      {
        box.ItemsSource = MediaLogger.Instance.Get("iptv-url", 10);
      }
    }
  }
}
