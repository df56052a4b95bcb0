/*
 * Base for dialog user controls, giving each a public ParentWindow slot and a typed main-window
 * reference taken when the control is constructed.
 */
using System.Windows;

namespace MediaPlayer.Win.Controls.Dialogs
{
    public class DialogBase : System.Windows.Controls.UserControl
    {
        public Window ParentWindow;
        protected readonly MainWindow MainWindow = (MainWindow) Application.Current.MainWindow;
    }
}
