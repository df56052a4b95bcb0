/*
 * Exposes the shared tray commands as instance properties for the tray icon to bind.
 */
using System.Windows.Input;

namespace MediaPlayer.Win.Components
{
    public class TrayIcon
    {
        public ICommand HideShowWindowCommand => TrayIconCommands.Instance.HideShowWindowCommand;

        public ICommand ExitApplicationCommand => TrayIconCommands.Instance.ExitApplicationCommand;
    }
}
