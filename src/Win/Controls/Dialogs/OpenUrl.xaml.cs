/*
 * Dialog code-behind that hands a media URL to the main window's media playlist, and fills its
 * combo box from MediaLogger entries under "media-url".
 */
using System.Windows;
using MediaPlayer.Shared.Components;

namespace MediaPlayer.Win.Controls.Dialogs
{
  /// <summary>
  /// Interaction logic for OpenUrl.xaml
  /// </summary>
  public partial class OpenUrl
  {
    private readonly MainWindow _mainWindow = (MainWindow)Application.Current.MainWindow;
    private readonly bool _isAdd;

    public OpenUrl(bool isAdd)
    {
      _isAdd = isAdd;
      InitializeComponent();
    }

    private void Open(object sender, RoutedEventArgs e)
    {
      ParentWindow.DialogResult = true;
      // Unlike the torrent and IPTV dialogs, this call is synchronous and not awaited.
      _mainWindow.Playlist.MediaPlaylist.OpenUrl(UrlBox.Text, _isAdd);
    }

    private void ComboBox_Loaded(object sender, RoutedEventArgs e)
    {
      if (sender is System.Windows.Controls.ComboBox box)
      {
        box.ItemsSource = MediaLogger.Instance.Get("media-url", 10);
      }
    }
  }
}
