/*
 * Integer spin box whose value is kept in _numberValue and mirrored into the Number text box. The
 * buttons step by Interval, and typed text is validated, with clamping to the raw _minimum and
 * _maximum fields, where 0 means no bound.
 */
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;

namespace MediaPlayer.Win.Controls.FormFields
{
    public partial class NumericUpDown
    {
        private int _numberValue;
        private int _interval;
        private int _minimum;
        private int _maximum;

        public NumericUpDown() : this(0, 0)
        {
        }

        public NumericUpDown(int minimum, int maximum)
        {
            InitializeComponent();
            Number.Text = _numberValue.ToString();
            _minimum = minimum;
            _maximum = maximum;
        }

        public int NumberValue
        {
            get => _numberValue;
            set
            {
                _numberValue = value;
                Number.Text = value.ToString();
            }
        }

        public int Interval
        {
            // Never reads below 1, so a zero or negative Interval still steps by one.
            get => _interval >= 1 ? _interval : 1;
            set => _interval = value;
        }

        public int Minimum
        {
            get => _minimum >= 0 ? _minimum : 0;
            set => _minimum = value;
        }

        public int Maximum
        {
            get => _maximum >= 1 ? _maximum : 1;
            set => _maximum = value;
        }

        private void Up_Click(object sender, RoutedEventArgs e)
        {
            NumberValue += Interval;
            // Clamps against the raw field, not Maximum: value 9, interval 5, max 10 gives 14,
            // then 10.
            NumberValue = _maximum != 0 && NumberValue > _maximum ? _maximum : NumberValue;
        }

        private void Down_Click(object sender, RoutedEventArgs e)
        {
            // Floors at 0 before the minimum check: 3 minus 5 gives 0, then a _minimum of 2 lifts
            // it to 2.
            NumberValue = NumberValue - Interval < 0 ? 0 : NumberValue - Interval;
            NumberValue = _minimum != 0 && NumberValue < _minimum ? _minimum : NumberValue;
        }

        private void Number_TextChanged(object sender, TextChangedEventArgs e)
        {
            // TryParse writes straight into _numberValue, and the regex rejects signs and spaces
            // that int.TryParse would accept.
            if (int.TryParse(Number.Text, out _numberValue) && _numberValue >= 0 &&
                Regex.IsMatch(Number.Text, @"^[0-9]+$"))
            {
                NumberValue = _maximum != 0 && NumberValue > _maximum ? _maximum : NumberValue;
                NumberValue = _minimum != 0 && NumberValue < _minimum ? _minimum : NumberValue;
            }
            else
            {
                // Replacing the text raises this handler again, and "0" then passes.
                Number.Text = "0";
            }
        }
    }
}
