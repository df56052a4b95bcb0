/*
 * Supplies the tray icon's commands from a lazily created singleton that captures the main window
 * when it is first used. Hiding the window pauses playing media and records this in _pausedByTray;
 * showing it again resumes only media the tray paused. Exit shuts the application down.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace MediaPlayer.Win.Components
{
    public class TrayIconCommands
    {
        /// <summary>
        /// True only between a hide that paused playback and the next show; cleared on every show,
        /// so a pause made by the user stays paused.
        /// </summary>
        private bool _pausedByTray;

        public static TrayIconCommands Instance => Lazy.Value;

        /// <summary>
        /// Captured once when the singleton is built; if no main window exists then, the hide/show
        /// command stays disabled.
        /// </summary>
        private readonly MainWindow _mainWindow = (MainWindow) System.Windows.Application.Current.MainWindow;

        private TrayIconCommands()
        {
        }

        private static readonly Lazy<TrayIconCommands> Lazy =
            new Lazy<TrayIconCommands>(() => new TrayIconCommands());

        /// <summary>
        /// Each read builds a new command, but the paused flag lives on the singleton, so state
        /// carries across them.
        /// </summary>
        public ICommand HideShowWindowCommand
        {
            get
            {
                return new DelegateCommand
                {
                    CanExecuteFunc = () => _mainWindow != null,
                    CommandAction = () =>
                    {
                        if (_mainWindow == null)
                            return;

                        if (_mainWindow.IsVisible)
                        {
                            _mainWindow.Visibility = Visibility.Hidden;

                            // Pauses only while something is playing and not already paused, so a
                            // pause made by the user is not claimed by the tray.
                            if (_mainWindow.PlayerControl.CurrentPlayItem?.IsPlaying == true
                                && _mainWindow.PlayerControl.VlcControl != null
                                && _mainWindow.PlayerControl.MediaPlayer.State !=
                                Vlc.DotNet.Core.Interops.Signatures.MediaStates.Paused)
                            {
                                _mainWindow.PlayerControl.MediaPlayer.Pause();
                                _pausedByTray = true;
                            }
                        }
                        else
                        {
                            _mainWindow.Visibility = Visibility.Visible;

                            if (_pausedByTray
                                && _mainWindow.PlayerControl.CurrentPlayItem?.IsPlaying == true
                                && _mainWindow.PlayerControl.VlcControl != null
                                && _mainWindow.PlayerControl.MediaPlayer.State ==
                                Vlc.DotNet.Core.Interops.Signatures.MediaStates.Paused)
                            {
                                _mainWindow.PlayerControl.MediaPlayer.Play();
                            }

                            _pausedByTray = false;
                        }

                        // Clears any cursor override so the normal cursor shows again.
                        Mouse.OverrideCursor = null;
                    }
                };
            }
        }

        public ICommand ExitApplicationCommand => new DelegateCommand
        {
            CommandAction = () => { System.Windows.Application.Current.Shutdown(); }
        };
    }
}
