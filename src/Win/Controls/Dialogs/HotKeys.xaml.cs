/*
 * Code-behind that only loads the hot keys dialog's markup and captures the main window.
 */
using System.Windows;

namespace MediaPlayer.Win.Controls.Dialogs
{
    public partial class HotKeys
    {
        private readonly MainWindow _mainWindow = (MainWindow) Application.Current.MainWindow;

        public HotKeys()
        {
            InitializeComponent();
        }
    }
}
