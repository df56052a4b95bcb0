/*
 * Bindable view of one torrent piece: its index, priority and downloaded flag, plus a Title built
 * from index and priority.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;


namespace MediaPlayer.Shared.Models {
	public class TorrentFilePiece : INotifyPropertyChanged {
		private int _index;
		private int _priority;
		private bool _isDownloaded;

		public event PropertyChangedEventHandler PropertyChanged;

		public int Index {
			get => _index;
			set => SetProperty(ref _index, value);
		}

		public int Priority {
			get => _priority;
			set => SetProperty(ref _priority, value);
		}

		public bool IsDownloaded {
			get => _isDownloaded;
			set => SetProperty(ref _isDownloaded, value);
		}

		/// <summary>
		/// Read-only text such as "3/1" for Index 3 and Priority 1. Setting IsDownloaded does not
		/// announce a Title change.
		/// </summary>
		public string Title {
			get => GetTitle();
		}

		protected void OnPropertyChanged ([CallerMemberName] string propertyName = null) {
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// An equal value is ignored and returns false. Otherwise the field changes, the property's
		/// own name is raised first, and then Title is raised for Index or Priority.
		/// </summary>
		protected bool SetProperty<T> (ref T storage, T value, [CallerMemberName] string propertyName = null) {
			if (Equals(storage, value)) {
				return false;
			}

			storage = value;
			OnPropertyChanged(propertyName);

			// Title is computed and has no setter of its own, so an index or priority change must
			// also announce Title.
			if (propertyName == "Index" || propertyName == "Priority") {
				OnPropertyChanged("Title");
			}


			return true;
		}

		private string GetTitle () {
			return Index + @"/" + Priority;
		}
	}
}
