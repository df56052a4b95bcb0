/*
 * Registers the running executable as the handler for a file extension or URI scheme by writing
 * default values under HKEY_CLASSES_ROOT, then asks the Windows shell to refresh once anything has
 * changed. SetExt and SetUri build the arguments from the entry assembly: the program identifier,
 * description, command path and icon path. They pass these to SetExtAssociation or
 * SetUriAssociation. Those two route most writes through SetKeyDefaultValue, which writes only
 * when the stored default differs. So when nothing has changed, the registry is left as it is and
 * the return value is false.
 */
using System;
using System.Diagnostics;
using System.Reflection;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace MediaPlayer.Win.Components
{
  public static class FileAssociation
  {
    [DllImport("Shell32.dll")]
    private static extern int SHChangeNotify(int eventId, int flags, IntPtr item1, IntPtr item2);

    /// <summary>
    /// Associates a file type (extension) to the current application.
    /// By using SHChangeNotify, it notifies Windows for immediate changes.
    /// </summary>
    /// <param name="extension">File extension to associate. Include the '.'</param>
    /// <param name="progId">Must be unique and exclude the '.'.</param>
    /// <param name="progDescription">Description in Windows Shell.</param>
    /// <param name="applicationFilePath">Path to the executable. Include the filename.</param>
    /// <param name="defaultIcon">Icon path. Include ",0"</param>
    /// <returns><c>true</c> if the registry was changed, <c>false</c> otherwise</returns>
    public static bool SetExtAssociation(string extension, string progId, string progDescription, string applicationFilePath, string defaultIcon)
    {
      // Each assignment below uses |=, so every write still runs after an earlier one returns
      // true, and the flag stays true once any write happened.
      bool hasChanged = false;

      // The extension key's default names the progId key, which is how the shell finds the
      // description, icon and command written next.
      hasChanged |= SetKeyDefaultValue(extension, progId);
      hasChanged |= SetKeyDefaultValue(progId, progDescription);
      hasChanged |= SetKeyDefaultValue(progId + @"\DefaultIcon", defaultIcon);
      // When the key has no default value yet, the null here equals the stored null, so the call
      // only creates the key.
      hasChanged |= SetKeyDefaultValue(progId + @"\OpenWithList\" + progId, null);
      // Quoting both parts keeps paths with spaces whole, e.g. "C:\Apps\Player.exe" "%1", where
      // the shell puts the opened file's path in place of %1.
      hasChanged |= SetKeyDefaultValue(progId + @"\Shell\Open\Command", "\"" + applicationFilePath + "\" \"%1\"");

      // Only the .torrent extension gets a Content Type value, and it is written only when it
      // differs.
      if (extension == ".torrent")
      {
        using (var key = Registry.ClassesRoot.CreateSubKey(extension))
        {
          if (key != null)
          {
            var value = key.GetValue("Content Type") as string;
            if (value != "application/x-bittorrent")
            {
              key.SetValue("Content Type", "application/x-bittorrent");
              hasChanged = true;
            }
          }
        }
      }

      // The shell is notified only after a real change.
      if (hasChanged)
        SHChangeNotify(0x8000000, 0x1000, IntPtr.Zero, IntPtr.Zero);
      return hasChanged;
    }

    public static bool SetUriAssociation(string uri, string progId, string progDescription, string applicationFilePath, string defaultIcon)
    {
      bool hasChanged = false;

      // The scheme key's default description is fixed as "Magnet URI" whatever uri is passed.
      hasChanged |= SetKeyDefaultValue(uri, "Magnet URI");
      hasChanged |= SetKeyDefaultValue(uri + @"\DefaultIcon", defaultIcon);
      hasChanged |= SetKeyDefaultValue(uri + @"\Shell\Open\Command", "\"" + applicationFilePath + "\" \"%1\"");

      if (uri == "Magnet")
      {
        using (var key = Registry.ClassesRoot.CreateSubKey(uri))
        {
          if (key != null)
          {
            var value = key.GetValue("Content Type") as string;
            if (value != "application/x-magnet")
            {
              key.SetValue("Content Type", "application/x-magnet");
              hasChanged = true;
            }

            // An empty "URL Protocol" value is what marks a class key as a URL scheme handler.
            value = key.GetValue("URL Protocol") as string;
            if (value != "")
            {
              key.SetValue("URL Protocol", "");
              hasChanged = true;
            }
          }
        }
      }

      if (hasChanged)
        SHChangeNotify(0x8000000, 0x1000, IntPtr.Zero, IntPtr.Zero);
      return hasChanged;
    }

    /// <summary>
    /// Passing null as the name addresses the key's unnamed default value, and true means a write
    /// happened; if CreateSubKey returns null, nothing is written and the result is false.
    /// </summary>
    private static bool SetKeyDefaultValue(string keyPath, string value)
    {
      using (var key = Registry.ClassesRoot.CreateSubKey(keyPath))
      {
        if (key != null && key.GetValue(null) as string != value)
        {
          key.SetValue(null, value);
          return true;
        }
      }

      return false;
    }

    /// <summary>
    /// Read from the entry assembly's file; its ProductName supplies the program identifier and
    /// description.
    /// </summary>
    public static FileVersionInfo VersionInfo = FileVersionInfo.GetVersionInfo(Assembly.GetEntryAssembly().Location);

    /// <summary>
    /// The program identifier is ProductName without spaces, e.g. "Media Player" becomes
    /// "MediaPlayer", and the executable path also serves as the icon path.
    /// </summary>
    public static void SetExt(string ext)
    {
      var directoryName = new System.IO.FileInfo(Assembly.GetEntryAssembly().Location).DirectoryName;
      if (directoryName != null)
        SetExtAssociation(
          ext,
          VersionInfo.ProductName.Replace(" ", ""),
          VersionInfo.ProductName,
          Assembly.GetEntryAssembly().Location,
          Assembly.GetEntryAssembly().Location
          );
    }

    /// <summary>
    /// Takes the same values as SetExt, for a URI scheme instead of an extension.
    /// </summary>
    public static void SetUri(string uri)
    {
      var directoryName = new System.IO.FileInfo(Assembly.GetEntryAssembly().Location).DirectoryName;
      if (directoryName != null)
        SetUriAssociation(
          uri,
          VersionInfo.ProductName.Replace(" ", ""),
          VersionInfo.ProductName,
          Assembly.GetEntryAssembly().Location,
          Assembly.GetEntryAssembly().Location
        );
    }
  }
}
