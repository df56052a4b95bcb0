/*
 * Keeps the volume slider, the mute button and the main window's volume button in step with the
 * player's volume. A slider value is sent to the player on mouse release, while the player's
 * VolumeChanged events move the slider unless a drag is in progress. A volume of -1 means muted.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using MediaPlayer.Shared.Components;
using MediaPlayer.Shared.Components.Gettext;

namespace MediaPlayer.Win.Controls
{
	public partial class VolumeControl
	{
		private readonly MainWindow _mainWindow = ((MainWindow)Application.Current.MainWindow);
		/// <summary>
		/// Set while the thumb is dragged so incoming volume events do not move it under the
		/// pointer.
		/// </summary>
		private bool _volumeSliderDragStarted;

		public VolumeControl()
		{
			InitializeComponent();

			MouseWheel += _mainWindow.PlayerControl.MediaControlOverlay_MouseWheel;
			// Runs on release, whether the click was on the track or ended a drag. The cast
			// truncates, so 42.7 becomes 42.
			VolumeSlider.PreviewMouseLeftButtonUp += (sender, args) =>
			{
				_mainWindow.PlayerControl.OnVolumeChanged((int) VolumeSlider.Value);
			};

			_mainWindow.PlayerControl.VolumeChanged += PlayerControl_VolumeChanged;
		}

		private void PlayerControl_VolumeChanged(object sender, VolumeChangedEventArgs e)
		{
			// Values outside 0..100, such as -1 for mute, leave the slider where it is.
			if (!_volumeSliderDragStarted && e.Volume >= 0 && e.Volume <= 100)
				VolumeSlider.Value = e.Volume;

			// Glyph levels are above 65, 31 to 65, 1 to 30, and 0 or less. A value of -1 first
			// falls to the last branch and is then overwritten below.
			if (e.Volume > 65)
			{
				_mainWindow.VolumeButton.Content = "\uEA26";
				MuteButton.Content = "\uEA26";
			}

			else if (e.Volume > 30)
			{
				_mainWindow.VolumeButton.Content = "\uEA27";
				MuteButton.Content = "\uEA27";
			}

			else if (e.Volume > 0)
			{
				_mainWindow.VolumeButton.Content = "\uEA28";
				MuteButton.Content = "\uEA28";
			}
			else
			{
				_mainWindow.VolumeButton.Content = "\uEA29";
				MuteButton.Content = "\uEA29";
			}

			if (e.Volume == -1)
			{
				_mainWindow.VolumeButton.Content = "\uEA2A";
				_mainWindow.VolumeButton.ToolTip = Lc._("Muted");

				MuteButton.Content = "\uEA2A";
				MuteButton.ToolTip = Lc._("Unmute");
			}
			else
			{
				_mainWindow.VolumeButton.ToolTip = e.Volume + "%";

				MuteButton.ToolTip = Lc._("Mute");
			}
		}

		private void VolumeSlider_OnValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
		{
			_mainWindow.VolumeSliderShowTime = DateTime.Now;
		}

		private void VolumeSlider_OnDragStarted(object sender, DragStartedEventArgs e)
		{
			_volumeSliderDragStarted = true;
		}

		private void VolumeSlider_OnDragCompleted(object sender, DragCompletedEventArgs e)
		{
			_volumeSliderDragStarted = false;
		}

		private void MuteButton_OnClick(object sender, RoutedEventArgs e)
		{
			// The stored isMute flag picks the direction: when muted it restores
			// PlayerControl.Volume, otherwise it sends -1.
			_mainWindow.PlayerControl.OnVolumeChanged(Settings.Instance.Get("isMute", "false") == "true" ? _mainWindow.PlayerControl.Volume : -1);
		}

		public void MuteButtonClick()
		{
			// The handler ignores its sender and arguments, so passing nulls works.
			MuteButton_OnClick(null, null);
		}
	}
}
