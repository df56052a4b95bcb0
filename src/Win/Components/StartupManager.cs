/*
 * Set writes and Delete removes one value, named from the product name without spaces, under the
 * current user's Run key.
 */
using System.Reflection;
using Microsoft.Win32;

namespace MediaPlayer.Win.Components
{
    /// <summary>
    /// Starts the program with Windows for the current user, through the user's Run key.
    /// </summary>
    public static class StartupManager
    {
        private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";

        private static string ValueName => App.VersionInfo.ProductName.Replace(" ", "");

        public static void Set(string arguments)
        {
            using (var key = Registry.CurrentUser.CreateSubKey(RunKey))
            {
                // Quoting keeps a path with spaces whole; TrimEnd drops the space left when
                // arguments is empty.
                key?.SetValue(ValueName, $"\"{Assembly.GetEntryAssembly().Location}\" {arguments}".TrimEnd());
            }
        }

        public static void Delete()
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RunKey, true))
            {
                // Passing false means a missing value raises no exception.
                key?.DeleteValue(ValueName, false);
            }
        }
    }
}
