/*
 * Holds one electronic-programme-guide entry: start and stop times, an integer Date, and titles,
 * categories, descriptions, credits and ratings kept in string-keyed dictionaries. Every property
 * setter goes through SetProperty, which raises PropertyChanged only when the new value differs
 * from the stored one, so bound views refresh just on real changes. Because the dictionaries are
 * reference types, adding, removing or changing their entries raises no notification; only
 * assigning a different dictionary instance does.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace MediaPlayer.Shared.Models
{
    public class IptvChannelProgramme : INotifyPropertyChanged
    {
        private DateTime _start;
        private DateTime _stop;
        /// <summary>
        /// Stored as a plain int with no conversion or range check, unlike Start and Stop.
        /// </summary>
        private int _date;
        private Dictionary<string, string> _titles;
        private Dictionary<string, List<string>> _categories;
        private Dictionary<string, string> _descriptions;
        private Dictionary<string, List<string>> _credits;
        private Dictionary<string, string> _ratings;

        /// <summary>
        /// Stays null until something subscribes, which is why OnPropertyChanged invokes it with
        /// the null-conditional operator.
        /// </summary>
        public event PropertyChangedEventHandler PropertyChanged;

        public DateTime Start
        {
            get => _start;
            set { SetProperty(ref _start, value); }
        }

        public DateTime Stop
        {
            get => _stop;
            set { SetProperty(ref _stop, value); }
        }

        public int Date
        {
            get => _date;
            set { SetProperty(ref _date, value); }
        }

        public Dictionary<string, string> Titles
        {
            get => _titles;
            set => SetProperty(ref _titles, value);
        }

        public Dictionary<string, List<string>> Categories
        {
            get => _categories;
            set => SetProperty(ref _categories, value);
        }

        public Dictionary<string, string> Descriptions
        {
            get => _descriptions;
            set => SetProperty(ref _descriptions, value);
        }

        public Dictionary<string, List<string>> Credits
        {
            get => _credits;
            set => SetProperty(ref _credits, value);
        }

        public Dictionary<string, string> Ratings
        {
            get => _ratings;
            set => SetProperty(ref _ratings, value);
        }

        /// <summary>
        /// When called from SetProperty the name is passed on explicitly, so it names the property
        /// being set rather than SetProperty itself.
        /// </summary>
        protected void OnPropertyChanged([CallerMemberName] string propertyName = null)
        {
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
        }

        protected bool SetProperty<T>(ref T storage, T value, [CallerMemberName] string propertyName = null)
        {
            // object.Equals compares the dictionaries by reference, so assigning the same instance
            // again returns false and raises nothing.
            if (Equals(storage, value)) return false;

            storage = value;
            OnPropertyChanged(propertyName);
            return true;
        }
    }
}
