/*
 * Bindable holder for a playlist item's display metadata, with every field kept as text. Each
 * property setter goes through SetProperty, which stores the value and raises PropertyChanged only
 * when the value differs. The constructor fills only Name and Location from a PlaylistItem, and
 * the other fields stay null until set.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using MediaPlayer.Win.Annotations;


namespace MediaPlayer.Shared.Models {
	internal class PlaylistItemMediaInfoBase : INotifyPropertyChanged {
		#region Fields

		/// <summary>
		/// Backing fields, one per property. They are strings even for duration, date, rating and
		/// track number, so no parsing happens here.
		/// </summary>
		private string _name;
		private string _location;
		private string _title;
		private string _artist;
		private string _album;
		private string _genre;
		private string _publisher;
		private string _copyright;
		private string _encodedBy;
		private string _description;
		private string _date;
		private string _language;
		private string _rating;
		private string _trackNumber;
		private string _trackId;
		private string _duration;
		private string _artworkUrl;
		private string _codecText;

		#endregion


		#region Properties

		public string Name {
			get => _name;
			set => SetProperty(ref _name, value);
		}

		public string Location {
			get => _location;
			set => SetProperty(ref _location, value);
		}

		public string Title {
			get => _title;
			set => SetProperty(ref _title, value);
		}

		public string Artist {
			get => _artist;
			set => SetProperty(ref _artist, value);
		}

		public string Album {
			get => _album;
			set => SetProperty(ref _album, value);
		}

		public string Genre {
			get => _genre;
			set => SetProperty(ref _genre, value);
		}

		public string Publisher {
			get => _publisher;
			set => SetProperty(ref _publisher, value);
		}

		public string Copyright {
			get => _copyright;
			set => SetProperty(ref _copyright, value);
		}

		public string EncodedBy {
			get => _encodedBy;
			set => SetProperty(ref _encodedBy, value);
		}

		public string Description {
			get => _description;
			set => SetProperty(ref _description, value);
		}

		public string Date {
			get => _date;
			set => SetProperty(ref _date, value);
		}

		public string Language {
			get => _language;
			set => SetProperty(ref _language, value);
		}

		public string Rating {
			get => _rating;
			set => SetProperty(ref _rating, value);
		}

		public string TrackNumber {
			get => _trackNumber;
			set => SetProperty(ref _trackNumber, value);
		}

		public string TrackId {
			get => _trackId;
			set => SetProperty(ref _trackId, value);
		}

		public string Duration {
			get => _duration;
			set => SetProperty(ref _duration, value);
		}

		public string ArtworkUrl {
			get => _artworkUrl;
			set => SetProperty(ref _artworkUrl, value);
		}

		public string CodecText {
			get => _codecText;
			set => SetProperty(ref _codecText, value);
		}
		
		#endregion


		#region Events

		public event PropertyChangedEventHandler PropertyChanged;

		#endregion


		#region Constructors

		/// <summary>
		/// Location is the full absolute URI for URL items and the local file path for every other
		/// type. These assignments raise PropertyChanged, but no handler can be attached yet. A
		/// null item or Uri throws.
		/// </summary>
		public PlaylistItemMediaInfoBase (PlaylistItem playlistItem) {
			Name = playlistItem.Name;
			Location = playlistItem.Type == PlaylistItem.Types.Url ? playlistItem.Uri.AbsoluteUri : playlistItem.Uri.LocalPath;
		}

		#endregion


		#region Methods

		/// <summary>
		/// Virtual, so a subclass can react to every property change. CallerMemberName fills in the
		/// name of the calling property.
		/// </summary>
		[NotifyPropertyChangedInvocator]
		protected virtual void OnPropertyChanged ([CallerMemberName] string propertyName = null) {
			PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// Equals(object, object) compares strings by value and treats two nulls as equal, so
		/// assigning equal text returns false and raises nothing. Returns true when the field was
		/// replaced.
		/// </summary>
		protected bool SetProperty<T> (ref T storage, T value, [CallerMemberName] string propertyName = null) {
			if (Equals(storage, value)) {
				return false;
			}

			storage = value;
			OnPropertyChanged(propertyName);
			return true;
		}
		#endregion
	}
}
