// Stand-in for the AutoUpdater.NET library, which no registry here serves. It reads an update
// description (<item><version/><url/><mandatory/></item>), compares its version with the running
// program's and leaves the download to the shell; the README names it.
using System;
using System.Diagnostics;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Xml.Linq;

namespace AutoUpdaterDotNET
{
    public delegate void CheckForUpdateEventHandler(UpdateInfoEventArgs args);

    public class UpdateInfoEventArgs : EventArgs
    {
        public bool IsUpdateAvailable => CurrentVersion > InstalledVersion;
        public bool Mandatory { get; set; }
        public Version CurrentVersion { get; set; }
        public Version InstalledVersion { get; set; }
        public string DownloadURL { get; set; }
    }

    public static class AutoUpdater
    {
        private static UpdateInfoEventArgs _lastUpdate;

        public static event CheckForUpdateEventHandler CheckForUpdateEvent;

        public static IWebProxy Proxy { get; set; }

        /// <summary>
        /// Raises CheckForUpdateEvent with what the description at appCast says, or with null when
        /// it can't be read. The version compared is the given assembly's, else the running
        /// program's.
        /// </summary>
        public static async void Start(string appCast, Assembly assembly = null)
        {
            UpdateInfoEventArgs args = null;
            try
            {
                var handler = new HttpClientHandler { Proxy = Proxy, UseProxy = Proxy != null };
                using (var client = new HttpClient(handler))
                {
                    var item = XElement.Parse(await client.GetStringAsync(appCast));
                    args = new UpdateInfoEventArgs
                    {
                        CurrentVersion = new Version((string)item.Element("version")),
                        InstalledVersion = (assembly ?? Assembly.GetEntryAssembly()).GetName().Version,
                        DownloadURL = (string)item.Element("url"),
                        Mandatory = (bool?)item.Element("mandatory") ?? false
                    };
                }
            }
            catch (Exception)
            {
                args = null;
            }

            _lastUpdate = args;
            CheckForUpdateEvent?.Invoke(args);
        }

        public static bool DownloadUpdate()
        {
            Process.Start(_lastUpdate.DownloadURL);
            return true;
        }
    }
}
