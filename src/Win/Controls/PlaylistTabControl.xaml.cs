/*
 * Selects the playlist tab on load, using the main window's SetSelectedTabItem when it is set and
 * otherwise the saved "playlistSelectedTab" setting, which defaults to "media". Each later tab
 * change by the user saves the new tab's name back to that setting.
 */
using System.Windows;
using System.Windows.Controls;
using MediaPlayer.Shared.Components;

namespace MediaPlayer.Win.Controls
{
    public partial class PlaylistTabControl : UserControl
    {
        private readonly MainWindow _mainWindow = (MainWindow) Application.Current.MainWindow;

        public PlaylistTabControl()
        {
            InitializeComponent();

            Loaded += PlaylistTabControl_Loaded;
        }

        private void PlaylistTabControl_Loaded(object sender, RoutedEventArgs e)
        {
            var selectedTab = Settings.Instance.Get("playlistSelectedTab", "media");
            if (_mainWindow.SetSelectedTabItem != null) selectedTab = _mainWindow.SetSelectedTabItem;

            foreach (TabItem tabItem in TabControl.Items)
                if (tabItem.Name == selectedTab)
                {
                    tabItem.IsSelected = true;
                    break;
                }

            // Subscribing only after the restore keeps the initial selection from being written
            // back to the settings.
            TabControl.SelectionChanged += TabControl_SelectionChanged;
        }

        private void TabControl_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            // This runs on every selection change, including the ones ignored below.
            _mainWindow.BlockFullScreen = false;
            
            // SelectionChanged bubbles up from selectors inside the tabs, so only changes raised
            // by the TabControl itself are saved.
            if (!(e.Source is TabControl)) return;
            if (!(e.AddedItems[0] is TabItem item)) return;

            Settings.Instance.Set("playlistSelectedTab", item.Name);
        }
    }
}
