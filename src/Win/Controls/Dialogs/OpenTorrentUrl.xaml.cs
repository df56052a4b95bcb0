/*
 * Dialog code-behind that passes a torrent URL to the main window's torrent playlist, and fills
 * its combo box from MediaLogger entries under "torrent-url".
 */
using System.Windows;
using MediaPlayer.Shared.Components;

namespace MediaPlayer.Win.Controls.Dialogs
{
  /// <summary>
  /// Interaction logic for OpenTorrentUrl.xaml
  /// </summary>
  public partial class OpenTorrentUrl
  {

    /// <summary>
    /// Set once from the constructor and passed unchanged to OpenUrlAsync.
    /// </summary>
    private readonly bool _isAdd;
    private readonly MainWindow _mainWindow = (MainWindow)Application.Current.MainWindow;

    public OpenTorrentUrl(bool isAdd)
    {
      _isAdd = isAdd;

      InitializeComponent();
    }

    private async void Open(object sender, RoutedEventArgs e)
    {
      // Set before the await, so the result does not depend on the download finishing.
      ParentWindow.DialogResult = true;

      await _mainWindow.Playlist.TorrentPlaylist.OpenUrlAsync(UrlBox.Text, _isAdd);
    }

    private void ComboBox_Loaded(object sender, RoutedEventArgs e)
    {
      if (sender is System.Windows.Controls.ComboBox box)
      {
        box.ItemsSource = MediaLogger.Instance.Get("torrent-url", 10);
      }
    }
  }
}
