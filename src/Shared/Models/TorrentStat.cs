/*
 * Bindable snapshot of the torrent service's live statistics. The constructor subscribes to six
 * progress reporters on TorrentService.Instance, and each report goes through a property setter.
 * PropertyChanged therefore fires only when a reported value differs from the last one. Leechs has
 * no reporter wired here and changes only when set directly.
 */
using MediaPlayer.Shared.Components.Services;
using MediaPlayer.Win.Annotations;
using System.ComponentModel;
using System.Runtime.CompilerServices;


namespace MediaPlayer.Shared.Models {
	public class TorrentStat : INotifyPropertyChanged {
		private float _progress;
		private int _downloadRate;
		private int _uploadRate;
		private TorrentService.TorrentStates _state;
		private int _peers;
		private int _seeds;
		private int _leechs;

		public event PropertyChangedEventHandler PropertyChanged;

		/// <summary>
		/// Every new instance adds its own six handlers to the singleton's reporters, and none are
		/// removed here. Each instance therefore keeps receiving updates, and stays referenced by
		/// those handlers, for as long as the reporters live.
		/// </summary>
		public TorrentStat () {
			TorrentService.Instance.TotalCompleteProgress.ProgressChanged += (sender, progress) => { Progress = progress; };
			TorrentService.Instance.DownloadRateProgress.ProgressChanged += (sender, downloadRate) => { DownloadRate = downloadRate; };
			TorrentService.Instance.UploadRateProgress.ProgressChanged += (sender, uploadRate) => { UploadRate = uploadRate; };
			TorrentService.Instance.StateProgress.ProgressChanged += (sender, state) => { State = state; };
			TorrentService.Instance.PeersProgress.ProgressChanged += (sender, peers) => { Peers = peers; };
			TorrentService.Instance.SeedsProgress.ProgressChanged += (sender, seeds) => { Seeds = seeds; };
		}

		public float Progress {
			get => _progress;
			set => SetProperty(ref _progress, value);
		}

		public int DownloadRate {
			get => _downloadRate;
			set => SetProperty(ref _downloadRate, value);
		}

		public int UploadRate {
			get => _uploadRate;
			set => SetProperty(ref _uploadRate, value);
		}

		public TorrentService.TorrentStates State {
			get => _state;
			set => SetProperty(ref _state, value);
		}

		public int Peers {
			get => _peers;
			set => SetProperty(ref _peers, value);
		}

		public int Seeds {
			get => _seeds;
			set => SetProperty(ref _seeds, value);
		}

		public int Leechs {
			get => _leechs;
			set => SetProperty(ref _leechs, value);
		}

		[NotifyPropertyChangedInvocator]
		protected virtual void OnPropertyChanged ([CallerMemberName] string propertyName = null) {
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// An equal value returns false without an event. For the float Progress, only an exact
		/// match suppresses the event.
		/// </summary>
		protected bool SetProperty<T> (ref T storage, T value, [CallerMemberName] string propertyName = null) {
			if (Equals(storage, value)) {
				return false;
			}

			storage = value;
			OnPropertyChanged(propertyName);
			return true;
		}
	}
}
