/*
 * Shows short text messages in named StackPanels inside the main window's media control overlay
 * and hides them when their time runs out. Show posts its work to the window's dispatcher,
 * replaces the panel's content and records an expiry time for that panel name. On each Tick of the
 * shared Timer, every 500 ms, panels past their expiry are collapsed and emptied. The main window
 * is read once, when the singleton is created, so Instance must not be used before the application
 * has set it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MediaPlayer.Win;

namespace MediaPlayer.Shared.Components
{
    public sealed class Notifier
    {
        private static readonly Lazy<Notifier> Lazy =
            new Lazy<Notifier>(() => new Notifier());

        public static Notifier Instance { get { return Lazy.Value; } }

        private readonly MainWindow _mainWindow = (MainWindow)Application.Current.MainWindow;
        /// <summary>
        /// Maps a panel name to the time after which it is hidden. There is one entry per panel, so
        /// a new message resets that panel's deadline.
        /// </summary>
        private readonly Dictionary<string, DateTime> _panelsList;

        private Notifier()
        {
            _panelsList = new Dictionary<string, DateTime>();
            Timer.Instance.Tick += Timer_Tick;
        }

        private void Timer_Tick(object sender, Timer.TickEventArgs e)
        {
            // Entries can be removed inside the loop because it iterates over a ToArray copy of
            // the dictionary.
            if (_panelsList.Count > 0)
            {
                // iterate over the _panelsList... if (panel.time < DateTime.Now) collapse the panel and remove it from the list
                foreach (var item in _panelsList.ToArray())
                {
                    if (item.Value < DateTime.Now)
                    {
                        // An expired name is removed from the list even when no StackPanel by that
                        // name is found.
                        if (_mainWindow.PlayerControl.MediaControlOverlay.FindName(item.Key) is StackPanel panel)
                        {
                            panel.Visibility = Visibility.Collapsed;
                            panel.Children.Clear();
                        }

                        _panelsList.Remove(item.Key);
                    }
                }
            }
        }

        public enum Types
        {
            Information,
            Success,
            Unsuccess,
            Warning,
            Error
        }

        public void Show(string panelName, string text, Types type, int plusTime)
        {
            // BeginInvoke returns at once. The panel update and the new expiry entry happen later
            // on the dispatcher's thread, so Show can be called from other threads.
            _mainWindow.Dispatcher.BeginInvoke((Action)(() =>
            {
                if (_mainWindow.PlayerControl.MediaControlOverlay.FindName(panelName) is StackPanel panel)
                {
                    // The TopRightNotifierBlock panel gets font size 50 and horizontal-only
                    // margins; every other panel gets size 14 and a margin of 5 on all sides.
                    var txtBlock = new TextBlock
                    {
                        Text = text,
                        Margin = panelName == "TopRightNotifierBlock" ? new Thickness(10, 0, 10, 0) : new Thickness(5),
                        Foreground = Brushes.White,
                        FontSize = panelName == "TopRightNotifierBlock" ? 50 : 14
                    };

                    // Empty or whitespace text just clears the panel and returns, leaving its
                    // visibility and any existing expiry unchanged.
                    panel.Children.Clear();
                    if (string.IsNullOrWhiteSpace(text))
                    {
                        return;
                    }

                    panel.Children.Add(txtBlock);
                    if (_panelsList.ContainsKey(panelName))
                    {
                        _panelsList.Remove(panelName);
                    }

                    // plusTime is in milliseconds. Expiry is only checked on the 500 ms tick, so a
                    // message shown for 2000 ms disappears between 2000 and about 2500 ms later.
                    _panelsList.Add(panelName, DateTime.Now.AddMilliseconds(plusTime));
                    panel.Visibility = Visibility.Visible;
                }
            }));
        }
    }
}
