/*
 * Starts the WPF player as a single instance. The constructor extends the process PATH with
 * bundled runtime folders and loads the NLog configuration from an embedded resource. OnStartup
 * then either applies the file-association switches and quits, or uses a named mutex to choose
 * between forwarding the arguments to a running instance and starting this one. The first instance
 * builds the main window through the Startup event, shows the tray icon and hooks crash handlers
 * that post the exception text to a telemetry service. On exit the tray icon is disposed, playback
 * and the torrent service are stopped, and the torrents folder may be deleted.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.MemoryMappedFiles;
using System.Net.Http;
using System.Reflection;
using System.Threading;
using System.Windows;
using System.Windows.Threading;
using System.Xml;
using System.Diagnostics.CodeAnalysis;
using Application = System.Windows.Application;
using Cursors = System.Windows.Input.Cursors;
using Environment = System.Environment;
using FileInfo = System.IO.FileInfo;
using H.NotifyIcon;
using MediaPlayer.Shared.Components;
using MediaPlayer.Shared.Components.Services;
using MediaPlayer.Win.Components;
using NLog;
using NLog.Config;


namespace MediaPlayer.Win {
    public partial class App : Application {

        /// <summary>
        /// Read once from the entry assembly's file: ProductName names the mutex, FileVersion
        /// drives the cache reset and ProductVersion goes into crash reports.
        /// </summary>
        public static FileVersionInfo VersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location);
        private MainWindow _mainWindow;
        private TaskbarIcon _trayIcon;
        /// <summary>
        /// Kept in a field for the life of the app so the named mutex handle stays open and later
        /// starts find it already created; the Exit handler closes it.
        /// </summary>
        private Mutex _mutex;
        private Logger Logger { get; } = LogManager.GetCurrentClassLogger();

        public App() {
            var appPath = new FileInfo(Assembly.GetEntryAssembly().Location).DirectoryName ?? Environment.CurrentDirectory;
            var crt = Path.Combine(appPath, @"lib\crt");
            var ucrt = Path.Combine(appPath, @"lib\ucrt");
            Environment.SetEnvironmentVariable("PATH", Environment.GetEnvironmentVariable("PATH") + ";" + crt + ";" + ucrt);
            SessionEnding += (sender, args) => {
                Current.Shutdown();
            };

            try {
                // When the embedded resource is absent the stream is null and NLog keeps its
                // default configuration.
                var stream = Assembly.GetEntryAssembly().GetManifestResourceStream(@"MediaPlayer.Win.NLog.config");
                if (stream != null) {
                    using (var reader = XmlReader.Create(stream)) {
                        LogManager.Configuration = new XmlLoggingConfiguration(reader, appPath);
                    }
                }
            }
            catch (Exception ex) { }
        }

        protected override void OnStartup(StartupEventArgs e) {
            var needShutdown = false;
            // Both switches may be given in one run; each is compared exactly and
            // case-sensitively, and other arguments are ignored here.
            foreach (var arg in e.Args) {
                if (arg == "/associateTorrent") {
                    FileAssociation.SetExt(".torrent");
                    needShutdown = true;
                    continue;
                }

                if (arg == "/associateMagnet") {
                    FileAssociation.SetUri("Magnet");
                    needShutdown = true;
                    continue;
                }
            }

            // An association run quits before the single-instance check, so it never shows a
            // window or forwards its arguments.
            if (needShutdown) {
                Current.Shutdown();
                return;
            }

            // Spaces are removed from the product name, so "My Player" becomes "MyPlayer";
            // isNewInstance is false when another process already created that mutex.
            _mutex = new Mutex(true, VersionInfo.ProductName.Replace(" ", ""), out bool isNewInstance);
            if (!isNewInstance) {
                // Pass the arguments to the running instance
                var file = MemoryMappedFile.CreateOrOpen("args", 10000);
                using (var stream = file.CreateViewStream()) {
                    var writer = new BinaryWriter(stream);
                    writer.Write(string.Join(" || ", e.Args));
                }

                try {
                    var argsFile = Path.Combine(FolderManager.ApplicationDataFolder, "args");
                    if (File.Exists(argsFile)) {
                        File.Delete(argsFile);
                    }
                    File.Create(Path.Combine(FolderManager.ApplicationDataFolder, "args")).Dispose();
                } catch (Exception ex) {

                }

                Current.Shutdown();
            }
            else {
                // First time opened. base.OnStartup raises the Startup event, so App_Startup
                // creates the main window and handles the arguments in this instance alone.
                base.OnStartup(e);

                // Added only in the first instance, so a forwarding instance neither closes a
                // mutex nor reports crashes.
                Exit += (sender, args) => { _mutex?.Close(); };
                DispatcherUnhandledException += App_DispatcherUnhandledException;
                AppDomain.CurrentDomain.UnhandledException += CurrentDomain_UnhandledException;

                _trayIcon = (TaskbarIcon)FindResource("TrayIcon");
                // An icon kept in the resources, not in a window, shows only once it is created;
                // false leaves the app out of Efficiency Mode, since its window is shown.
                _trayIcon.ForceCreate(false);
            }
        }

        private void App_Startup(object sender, StartupEventArgs e) {
            var appDataFolder = Defaults.DefaultApplicationDataFolder;
            
            Settings.Instance.Set("lastStartupArgs", string.Join(" ", e.Args));
            // A FileVersion that differs from the stored playerVersion, which defaults to "" when
            // none is stored, deletes the whole local application data folder.
            if (!string.IsNullOrWhiteSpace(VersionInfo.FileVersion) && !VersionInfo.FileVersion.Equals(Settings.Instance.Get("playerVersion", ""))) {
                try {
                    Directory.Delete(FolderManager.LocalApplicationDataFolder, true);
                    // Saved only once the cached data is gone, so a failed delete is tried again
                    // on the next start.
                    Settings.Instance.Set("playerVersion", VersionInfo.FileVersion);
                } catch (Exception ex) {

                }
            }

            _mainWindow = new MainWindow();
            _mainWindow.HandleArgs(e.Args);
        }

        /// <summary>
        /// base.OnExit raises the Exit event, so the tray icon is removed before App_Exit and the
        /// mutex-closing handler run.
        /// </summary>
        protected override void OnExit(ExitEventArgs e) {
            _trayIcon?.Dispose();
            base.OnExit(e);
        }

        /// <summary>
        /// All steps share one try block: an exception in any step skips the ones after it,
        /// including the torrents folder deletion.
        /// </summary>
        private void App_Exit(object sender, ExitEventArgs e) {
            try {
                if (_mainWindow.PlayerControl.VlcControl != null && _mainWindow.PlayerControl.CurrentPlayItem?.Playlist.GetType() != typeof(Win.Controls.IptvPlaylist)) {
                    _mainWindow.PlayerControl.CurrentPlayItem?.Stop(false);
                }

                _mainWindow.PlayerControl.StopPlayer();

                TorrentStreamService.Instance.Stop();

                // The setting defaults to "true", so the folder is deleted with its contents
                // unless another value was stored.
                if (Settings.Instance.Get("clearTorrentsFolderOnExit", "true") == "true") {
                    Directory.Delete(FolderManager.TorrentsFolder, true);
                }
            }
            catch (Exception ex) {

            }
        }

        /// <summary>
        /// Handled is left unset, so the exception keeps its normal course once the report has been
        /// started.
        /// </summary>
        private void App_DispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e) {
            SendTrace("App_DispatcherUnhandledException", e.Exception.ToString());
        }

        private void CurrentDomain_UnhandledException(object sender, UnhandledExceptionEventArgs e) {
            SendTrace("CurrentDomain_UnhandledException", ((Exception) e.ExceptionObject).ToString());

            // SendTrace returns at its first await, so the pause gives the post up to five seconds
            // to finish before the process ends.
            Thread.Sleep(5 * 1000);
        }


        /// <summary>
        /// Posts the handler name, trace and machine details as form fields, making at most two
        /// attempts of up to 10 seconds each while the reply lacks "ok!"; any exception ends the
        /// attempts. Being async void, it cannot be awaited.
        /// </summary>
        private async void SendTrace(string handler, string trace) {
            var values = new Dictionary<string, string>
            {
                { "guid", Defaults.GetGuid() },
                { "version", VersionInfo.ProductVersion },
                { "os", Defaults.GetOs() },
                { "osversion", Environment.OSVersion.VersionString },
                { "handler", handler },
                { "trace", trace }
            };

            var content = new FormUrlEncodedContent(values);
            var response = "";
            var attempts = 0;
            try {
                using (var client = new HttpClient(Defaults.GetHttpClientHandler())) {
                    client.Timeout = TimeSpan.FromSeconds(10);
                    while (!response.Contains("ok!") && attempts < 2) {
                        var responseMessage = await client.PostAsync("https://ping.player-telemetry.example/trace.php", content);
                        response = await responseMessage.Content.ReadAsStringAsync();
                        attempts++;
                    }
                }
            }
            catch (Exception ex) { }
        }
    }
}
