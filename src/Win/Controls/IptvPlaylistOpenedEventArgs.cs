/*
 * Event data with no fields of its own, adding nothing to EventArgs.
 */
namespace MediaPlayer.Win.Controls
{
    public class IptvPlaylistOpenedEventArgs : System.EventArgs
    {
        public IptvPlaylistOpenedEventArgs() : base()
        {
        }
    }
}
