/*
 * Dialog code-behind that passes a magnet link to the main window's torrent playlist, and fills
 * its combo box from MediaLogger entries under "torrent-magnetlink".
 */
using System.Windows;
using System.Windows.Controls;
using MediaPlayer.Shared.Components;

namespace MediaPlayer.Win.Controls.Dialogs
{
  /// <summary>
  /// Interaction logic for OpenMagnetLink.xaml
  /// </summary>
  public partial class OpenMagnetLink
  {
    /// <summary>
    /// Set once from the constructor and passed unchanged to OpenMagnetLinkAsync.
    /// </summary>
    private readonly bool _isAdd;
    private readonly MainWindow _mainWindow = (MainWindow)Application.Current.MainWindow;

    public OpenMagnetLink(bool isAdd)
    {
      _isAdd = isAdd;
      InitializeComponent();
    }

    private async void Open(object sender, RoutedEventArgs e)
    {
      // The result is set before the await, so it does not depend on the link finishing.
      ParentWindow.DialogResult = true;
      await _mainWindow.Playlist.TorrentPlaylist.OpenMagnetLinkAsync(UrlBox.Text, _isAdd);
    }

    private void ComboBox_Loaded(object sender, RoutedEventArgs e)
    {
      if (sender is ComboBox box)
      {
        box.ItemsSource = MediaLogger.Instance.Get("torrent-magnetlink", 10);
      }
    }
  }
}
