/*
 * Renders a day-by-day programme guide for one IPTV channel inside the player overlay. A caller
 * sets PlaylistItem and makes the control visible. That visibility change resizes the panels,
 * resets the day to today and calls ShowChannelEpg, which queries the channel's programme tree for
 * that day and rebuilds the text blocks. The previous- and next-day buttons shift the shared _date
 * by one day and rebuild the same way, and a right-click hides the control.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using MediaPlayer.Shared.Components.Gettext;
using MediaPlayer.Shared.Components.RangeTree;
using MediaPlayer.Shared.Models;
using RangeTree;

namespace MediaPlayer.Win.Controls
{
    /// <summary>
    /// Interaction logic for IptvChannelEpg.xaml
    /// </summary>
    public partial class IptvChannelEpg
    {
        private readonly MainWindow _mainWindow = (MainWindow)Application.Current.MainWindow;
        /// <summary>
        /// Day whose programmes are shown; only its date part is used, since ShowChannelEpg builds
        /// the query range from its midnight.
        /// </summary>
        private DateTime _date;

        /// <summary>
        /// Must be set before the control becomes visible; if it is null when ShowChannelEpg runs,
        /// the control hides itself instead of drawing.
        /// </summary>
        public PlaylistItem PlaylistItem;

        public IptvChannelEpg()
        {
            InitializeComponent();

            Loaded += IptvChannelEpg_Loaded;
        }

        private void IptvChannelEpg_Loaded(object sender, RoutedEventArgs e)
        {
            MouseMove += _mainWindow.PlayerControl.MediaControlOverlay.MediaControlOverlay_MouseMove;
            IsVisibleChanged += IptvChannelEpg_IsVisibleChanged;

            PreviewMouseRightButtonUp += (o, args) => { Visibility = Visibility.Hidden; };

            // Keeps sizes in step with the overlay: for an overlay 1200 by 800 the scroll viewer
            // becomes 1160 by 520 and the panel 1100 wide.
            _mainWindow.PlayerControl.MediaControlOverlay.SizeChanged += (o, args) =>
            {
                ChannelEpgScrollViewer.Width =
                    _mainWindow.PlayerControl.MediaControlOverlay.ActualWidth - 40;
                ChannelEpgScrollViewer.Height =
                    _mainWindow.PlayerControl.MediaControlOverlay.ActualHeight - 280;
                ChannelEpgPanel.Width =
                    _mainWindow.PlayerControl.MediaControlOverlay.ActualWidth - 100;
            };
        }

        private void IptvChannelEpg_IsVisibleChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (!IsVisible)
            {
                return;
            }

            ChannelEpgScrollViewer.Width =
                _mainWindow.PlayerControl.MediaControlOverlay.ActualWidth - 40;
            ChannelEpgScrollViewer.Height =
                _mainWindow.PlayerControl.MediaControlOverlay.ActualHeight - 280;
            ChannelEpgPanel.Width = _mainWindow.PlayerControl.MediaControlOverlay.ActualWidth - 100;

            // Each opening starts on today, dropping whatever day the user had paged to before it
            // was hidden.
            _date = DateTime.Now.Date;

            ShowChannelEpg();
        }

        public void ShowChannelEpg()
        {
            ChannelEpgPanel.Children.Clear();

            if (PlaylistItem == null)
            {
                Visibility = Visibility.Hidden;
                return;
            }

            ChannelName.Text = PlaylistItem.Name;
            CurrentDay.Text = _date.ToLongDateString();

            DateTime previous = _date.AddDays(-1);
            DateTime next = _date.AddDays(1);

            ShowPreviousDay.Content = previous.ToLongDateString();
            ShowNextDay.Content = next.ToLongDateString();

            var programmeItems = new List<XmlTvRangeItem>();
            if (PlaylistItem.IptvChannelProgrammes != null)
            {
                // The day becomes a numeric range of yyyyMMddHHmmss values: midnight formats as
                // ...000000 and plus one gives ...000001, while one tick before the next midnight
                // formats as ...235959, so the query spans 00:00:01 to 23:59:59 of _date.
                long start =
                    long.Parse(_date.ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture),
                        CultureInfo.InvariantCulture) + 1;
                long stop =
                    long.Parse(_date.AddDays(1).AddTicks(-1).ToString("yyyyMMddHHmmss", CultureInfo.InvariantCulture),
                        CultureInfo.InvariantCulture);
                var currentRange = new Range<long>(start, stop);
                // The list returned by the range tree is sorted in place with
                // XmlTvRangeItemComparer, and the blocks are added in that order.
                programmeItems = PlaylistItem.IptvChannelProgrammes.Query(currentRange);
                programmeItems.Sort(new XmlTvRangeItemComparer());

                foreach (XmlTvRangeItem programmeItem in programmeItems)
                {
                    IptvChannelProgramme iptvChannelProgramme = programmeItem.IptvChannelProgramme;

                    // Only the first title is shown, because the loop breaks after one block; a
                    // programme with no titles adds nothing.
                    foreach (KeyValuePair<string, string> title in iptvChannelProgramme.Titles)
                    {
                        string text =
                            iptvChannelProgramme.Start.ToShortTimeString() + @" - " +
                            iptvChannelProgramme.Stop.ToShortTimeString();

                        var textBlock = new TextBlock
                        {
                            FontSize = 20,
                            Foreground = Brushes.White,
                            Text = text + @" " + title.Value,
                            TextWrapping = TextWrapping.Wrap
                        };
                        ChannelEpgPanel.Children.Add(textBlock);
                        break;
                    }
                }
            }

            // The fallback message appears when the channel has no programme tree or the day's
            // query matched nothing.
            if (PlaylistItem.IptvChannelProgrammes != null && programmeItems.Any())
            {
                return;
            }

            var noEpgTextBlock = new TextBlock
            {
                FontSize = 20,
                Foreground = Brushes.White,
                Text = Lc._("There is no EPG for current channel for selected date"),
                TextWrapping = TextWrapping.Wrap
            };
            ChannelEpgPanel.Children.Add(noEpgTextBlock);
        }

        /// <summary>
        /// Both day buttons only move _date; ShowChannelEpg recomputes the heading and both button
        /// captions from the new date.
        /// </summary>
        private void ShowPreviousDay_OnClick(object sender, RoutedEventArgs e)
        {
            _date = _date.AddDays(-1);

            ShowChannelEpg();
        }

        private void ShowNextDay_OnClick(object sender, RoutedEventArgs e)
        {
            _date = _date.AddDays(1);

            ShowChannelEpg();
        }
    }
}
