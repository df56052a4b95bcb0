// Stand-in for the Vlc.DotNet.Wpf library (the libvlc WPF renderer), which no registry here
// serves. It needs no native folder and renders nothing; the README names it.
using System;
using System.IO;
using System.Windows.Media;
using Vlc.DotNet.Core;

namespace Vlc.DotNet.Wpf
{
    public class VlcVideoSourceProvider
    {
        public VlcMediaPlayer MediaPlayer { get; private set; }

        /// <summary>
        /// The frame the player draws into; with no renderer it stays empty.
        /// </summary>
        public ImageSource VideoSource { get; private set; }

        public void CreatePlayer(DirectoryInfo libDirectory, string[] options)
        {
            MediaPlayer = new VlcMediaPlayer();
        }
    }

    public class VlcControl : IDisposable
    {
        public VlcVideoSourceProvider SourceProvider { get; } = new VlcVideoSourceProvider();

        public void Dispose()
        {
        }
    }
}
