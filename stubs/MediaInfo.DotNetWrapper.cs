// Stand-in for the MediaInfo.DotNetWrapper library (native MediaInfo), which no registry here
// serves. It answers only the Duration parameter, in milliseconds as text, by handing on to
// TagLibSharp; the README names it.
using System;
using System.Globalization;
using MediaInfo.DotNetWrapper.Enumerations;

namespace MediaInfo.DotNetWrapper.Enumerations
{
    public enum StreamKind { General, Video, Audio, Text }

    public enum InfoKind { Name, Text, Measure }
}

namespace MediaInfo.DotNetWrapper
{
    public class MediaInfo : IDisposable
    {
        private string _fileName;

        public int Open(string fileName)
        {
            _fileName = fileName;
            return 1;
        }

        /// <summary>
        /// Empty text when the file can't be read (a partly downloaded file, say) or the
        /// parameter is not Duration.
        /// </summary>
        public string Get(StreamKind streamKind, int streamNumber, string parameter, InfoKind infoKind, InfoKind searchKind)
        {
            if (_fileName == null || parameter != "Duration") return "";

            try
            {
                using (var file = TagLib.File.Create(_fileName))
                {
                    var duration = (long)file.Properties.Duration.TotalMilliseconds;
                    return duration > 0 ? duration.ToString(CultureInfo.InvariantCulture) : "";
                }
            }
            catch (Exception)
            {
                return "";
            }
        }

        public void Close()
        {
            _fileName = null;
        }

        public void Dispose()
        {
            Close();
        }
    }
}
