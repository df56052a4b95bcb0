/*
 * Dialog for tuning contrast, brightness, hue, saturation and gamma of the playing video with five
 * sliders that share one change handler. On load, stored values from Settings are applied to the
 * sliders, which fires the handler, so the player and the text readouts update. On unload, the
 * slider values are written back to Settings as whole numbers. Save only sets the dialog result;
 * persisting happens in the unload handler.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using MediaPlayer.Shared.Components;
using Settings = MediaPlayer.Shared.Components.Settings;

namespace MediaPlayer.Win.Controls.Dialogs
{
  /// <summary>
  /// Interaction logic for VideoAdjustments.xaml
  /// </summary>
  public partial class VideoAdjustments
  {
    /// <summary>
    /// Holds the adjustment name taken from the last slider that changed; it is read only inside
    /// Slider_ValueChanged.
    /// </summary>
    private string _adjustmentName;
    
    private readonly MainWindow _mainWindow = (MainWindow)Application.Current.MainWindow;

    public VideoAdjustments()
    {
      InitializeComponent();

      // Settings are applied on Loaded rather than in the constructor, after the handlers below
      // are attached, so loading drives the player too.
      Loaded += VideoAdjustments_Loaded;
      Unloaded += VideoAdjustments_Unloaded;

      ContrastSlider.ValueChanged += Slider_ValueChanged;
      BrightnessSlider.ValueChanged += Slider_ValueChanged;
      HueSlider.ValueChanged += Slider_ValueChanged;
      SaturationSlider.ValueChanged += Slider_ValueChanged;
      GammaSlider.ValueChanged += Slider_ValueChanged;
    }

    private void VideoAdjustments_Loaded(object sender, RoutedEventArgs e)
    {
      // Defaults are 100 for the scaled adjustments and 0 for hue, the same values Reset uses.
      ContrastSlider.Value = Convert.ToDouble(Settings.Instance.Get("videoContrast", "100"));
      BrightnessSlider.Value = Convert.ToDouble(Settings.Instance.Get("videoBrightness", "100"));
      HueSlider.Value = Convert.ToDouble(Settings.Instance.Get("videoHue", "0"));
      SaturationSlider.Value = Convert.ToDouble(Settings.Instance.Get("videoSaturation", "100"));
      GammaSlider.Value = Convert.ToDouble(Settings.Instance.Get("videoGamma", "100"));
    }

    private void VideoAdjustments_Unloaded(object sender, RoutedEventArgs e)
    {
      // The int cast truncates, e.g. a value of 123.7 is saved as "123".
      Settings.Instance.Set("videoContrast", ((int)ContrastSlider.Value).ToString());
      Settings.Instance.Set("videoBrightness", ((int)BrightnessSlider.Value).ToString());
      Settings.Instance.Set("videoHue", ((int)HueSlider.Value).ToString());
      Settings.Instance.Set("videoSaturation", ((int)SaturationSlider.Value).ToString());
      Settings.Instance.Set("videoGamma", ((int)GammaSlider.Value).ToString());
    }

    private void Slider_ValueChanged(object sender, RoutedPropertyChangedEventArgs<double> e)
    {
      // The slider name without "Slider" selects the case, e.g. "GammaSlider" gives "Gamma"; a
      // source that is not a Slider gives null and no case matches.
      var slider = e.OriginalSource as Slider;
      _adjustmentName = slider?.Name.Replace("Slider", "");

      switch (_adjustmentName)
      {
        case "Contrast":
          // The player gets the value only when VlcControl exists, but the readout always updates;
          // e.g. 150 becomes 1.5 and shows as "1.50", with the invariant culture keeping the dot
          // separator.
          if (_mainWindow.PlayerControl.VlcControl != null) _mainWindow.MediaPlayer.Video.Adjustments.Contrast = (float)e.NewValue / 100.0f;
          VideoContrast.Text = ((float)e.NewValue / 100.0f).ToString("0.00", CultureInfo.InvariantCulture);
          break;
        case "Brightness":
          if (_mainWindow.PlayerControl.VlcControl != null) _mainWindow.MediaPlayer.Video.Adjustments.Brightness = (float)e.NewValue / 100.0f;
          VideoBrightness.Text = ((float)e.NewValue / 100.0f).ToString("0.00", CultureInfo.InvariantCulture);
          break;
        case "Hue":
          // Hue is passed and shown as a whole number, without the division by 100.
          if (_mainWindow.PlayerControl.VlcControl != null) _mainWindow.MediaPlayer.Video.Adjustments.Hue = (int)e.NewValue;
          VideoHue.Text = ((int)e.NewValue).ToString();
          break;
        case "Saturation":
          if (_mainWindow.PlayerControl.VlcControl != null) _mainWindow.MediaPlayer.Video.Adjustments.Saturation = (float)e.NewValue / 100.0f;
          VideoSaturation.Text = ((float)e.NewValue / 100.0f).ToString("0.00", CultureInfo.InvariantCulture);
          break;
        case "Gamma":
          if (_mainWindow.PlayerControl.VlcControl != null) _mainWindow.MediaPlayer.Video.Adjustments.Gamma = (float)e.NewValue / 100.0f;
          VideoGamma.Text = ((float)e.NewValue / 100.0f).ToString("0.00", CultureInfo.InvariantCulture);
          break;
      }
    }

    private void SaveButton_OnClick(object sender, RoutedEventArgs e)
    {
      ParentWindow.DialogResult = true;
    }

    /// <summary>
    /// Each slider that actually changes fires the shared handler, so the player resets at once;
    /// the values reach Settings when the dialog unloads.
    /// </summary>
    private void ResetButton_OnClick(object sender, RoutedEventArgs e)
    {
      ContrastSlider.Value = 100;
      BrightnessSlider.Value = 100;
      HueSlider.Value = 0;
      SaturationSlider.Value = 100;
      GammaSlider.Value = 100;
    }
  }
}
