using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Garrezo.UI.Annotations;

namespace Garrezo.UI.Controls {
	/// <summary>
	/// A custom control to allow data entry in DateTime format
	/// </summary>
	/// <remarks>
	/// The user can enter date and time values directly in the date time
	/// elements including dates, times, AM/PM designators. The control
	/// also supports using arrow keys to increment elements and allows
	/// users to enter date values directly from a calendar control that
	/// can be displayed on request via a button. The individual elements
	/// can be stacked vertically inside a cell.
	/// </remarks>
	public partial class DateTimeControl : INotifyPropertyChanged {
		#region DependencyProperties

		/// <summary>
		/// The DependencyProperty for Value
		/// </summary>
		/// <seealso cref="Value"/>
		public static readonly DependencyProperty ValueProperty = DependencyProperty.Register("Value", typeof(DateTime), typeof(DateTimeControl), new PropertyMetadata(DateTime.MinValue, OnValueChanged));

		/// <summary>
		/// The DependencyProperty for Maximum
		/// </summary>
		/// <seealso cref="Maximum"/>
		public static readonly DependencyProperty MaximumProperty = DependencyProperty.Register("Maximum", typeof(DateTime), typeof(DateTimeControl), new PropertyMetadata(DateTime.MaxValue));

		/// <summary>
		/// The DependencyProperty for Minimum
		/// </summary>
		/// <seealso cref="Minimum"/>
		public static readonly DependencyProperty MinimumProperty = DependencyProperty.Register("Minimum", typeof(DateTime), typeof(DateTimeControl), new PropertyMetadata(DateTime.MinValue));

		/// <summary>
		/// The DependencyProperty for Culture
		/// </summary>
		/// <seealso cref="Culture"/>
		public static readonly DependencyProperty CultureProperty = DependencyProperty.Register("Culture", typeof(CultureInfo), typeof(DateTimeControl), new PropertyMetadata(CultureInfo.CurrentCulture, OnCultureChanged));

		/// <summary>
		/// The DependencyProperty for Stacked
		/// </summary>
		/// <seealso cref="Stacked"/>
		public static readonly DependencyProperty StackedProperty = DependencyProperty.Register("Stacked", typeof(bool), typeof(DateTimeControl), new PropertyMetadata(false, OnStackedChanged));

		#endregion

		#region Public Interface

		/// <summary>
		/// Gets/sets the control value
		/// </summary>
		/// <remarks>
		/// Although the value will be displayed as separate elements, the Value
		/// property can be used to get/set a single value for the entered date/time.
		/// </remarks>
		public DateTime Value {
			get { return (DateTime)GetValue(ValueProperty); }
			set {
				// Bindings and SetValue calls bypass this setter. Those changes reach the element
				// properties through OnValueChanged instead.
				SetValue(ValueProperty, value);

				// Set AmPm Value
				_amPmIndex = value.Hour < 12 ? 0 : 1;

				// These changes don't trigger DependencyProperty updates, so
				// we need to trigger them explicitly
				OnPropertyChanged("Value");
				OnPropertyChanged("DateElement1");
				OnPropertyChanged("DateElement2");
				OnPropertyChanged("DateElement3");
				OnPropertyChanged("TimeElement1");
				OnPropertyChanged("TimeElement2");
				OnPropertyChanged("TimeElement3");
				OnPropertyChanged("AmPmIndex");
			}
		}

		/// <summary>
		/// Gets/sets the maximum allowable value
		/// </summary>
		public DateTime Maximum {
			get { return (DateTime)GetValue(MaximumProperty); }
			set { SetValue(MaximumProperty, value); }
		}

		/// <summary>
		/// Gets/sets the minimum allowable value
		/// </summary>
		public DateTime Minimum {
			get { return (DateTime)GetValue(MinimumProperty); }
			set { SetValue(MinimumProperty, value); }
		}

		/// <summary>
		/// Gets/sets the culture for locale-specific date/time formatting
		/// </summary>
		public CultureInfo Culture {
			get { return (CultureInfo)GetValue(CultureProperty); }
			set {
				SetValue(CultureProperty, value);
				// Setting Culture re-parses through OnCultureChanged as well, so the patterns are
				// read twice on this path.
				ParseFormatStrings();
			}
		}

		/// <summary>
		/// Gets/sets the option to display elements vertically
		/// </summary>
		public bool Stacked {
			get { return (bool)GetValue(StackedProperty); }
			set { SetValue(StackedProperty, value); }
		}

		/// <summary>
		/// Gets/sets the command for displaying the calendar
		/// </summary>
		public ICommand DisplayCalendarCommand { get; set; }

		#endregion

		#region Construction & Destruction

		/// <summary>
		/// Constructor
		/// </summary>
		public DateTimeControl() {
			InitializeComponent();

			// Set the min/max values to be completely unbounded, so that
			// they don't get in the way if they're not purposefully used
			Minimum = DateTime.MinValue;
			Maximum = DateTime.MaxValue;
		}

		#endregion // Construction & Destruction

		#region Private Implementation

		/// <summary>
		/// The kinds of element that make up the displayed date and time
		/// </summary>
		private enum DateTimeElementType {
			Year,
			Month,
			Day,
			Hour,
			Minute,
			Second,
			Undefined
		}

		private string _dateSeparator;
		private string _timeSeparator;
		private List<string> _ampmOptions;

		private DateTimeElementType _dateElement1Type = DateTimeElementType.Undefined;
		private DateTimeElementType _dateElement2Type = DateTimeElementType.Undefined;
		private DateTimeElementType _dateElement3Type = DateTimeElementType.Undefined;
		private DateTimeElementType _timeElement1Type = DateTimeElementType.Undefined;
		private DateTimeElementType _timeElement2Type = DateTimeElementType.Undefined;
		private DateTimeElementType _timeElement3Type = DateTimeElementType.Undefined;

		/// <summary>
		/// A flag indicating that the date has been entered as four digits
		/// </summary>
		private bool _fourDigitYear;

		/// <summary>
		/// A flag indicating that the time has been entered is 24-hour format
		/// </summary>
		private bool _24HourTime;

		/// <summary>
		/// A flag indicating that we need to enter AM/PM value
		/// </summary>
		private bool _enableAmPm;

		/// <summary>
		/// A flag indicating whether the calendar is being displayed
		/// </summary>
		private bool _showCalendar;

		/// <summary>
		/// An index indicating which AM/PM option has been selected
		/// </summary>
		private int _amPmIndex;

		#region Event Handler Methods

		private void DateTimeControl_OnLoaded(object sender, RoutedEventArgs e) {
			// This keeps ParseFormatStrings from working on a null culture when a binding has
			// cleared it.
			if (Culture == null) {
				Culture = CultureInfo.CurrentCulture;
			}
			ParseFormatStrings();

			// The orientation is published after load, because the Stacked default raises no
			// change callback.
			OnPropertyChanged("ControlOrientation");
		}

		private void CalendarButton_OnClick(object sender, RoutedEventArgs e) {
			// The button is disabled while the calendar shows; this guard covers clicks that
			// arrive anyway.
			if (ShowCalendar) {
				return;
			}

			ShowCalendar = true;
			OnPropertyChanged("CalendarVisibility");
			OnPropertyChanged("CalendarControl");
		}

		/// <summary>
		/// Keep the calendar in sync with the Value
		/// </summary>
		/// <param name="sender">Event source.</param>
		/// <param name="e">Event arguments.</param>
		private void CalendarControl_OnSelectedDatesChanged(object sender, SelectionChangedEventArgs e) {
			// A cleared selection falls back to DateTime.MinValue, combined with the current time.
			var date = DateTime.MinValue;
			if (CalendarControl.SelectedDate != null) {
				date = CalendarControl.SelectedDate.Value;
			}

			// Only selections made while the popup is open are applied. This ignores the sync done
			// when opening it.
			if (ShowCalendar) {
				CloseCalendar(date);
			}
		}

		// When the value goes from 10s to 1s, you are left with a single "0"
		// digit, which can lead to confusion about what the real value is.
		// Therefore, if the value is ever "00", force the caret index
		// to be at after the "0" so that the user is always aware of the
		// value.
		private void TextBoxTimeElement1_OnTextChanged(object sender, TextChangedEventArgs e) {
			// We don't want to do this for the Hour element,
			// so return if we're setting Hour
			if (DateTimeElementType.Hour == _timeElement1Type) {
				return;
			}

			// Only an exact "00" moves the caret. The Hour element is excluded because hours are
			// not zero-padded.
			if ("00" == TextBoxTimeElement1.Text) {
				TextBoxTimeElement1.CaretIndex = TextBoxTimeElement1.Text.Length;
			}
		}

		/// <summary>
		/// Handler for PreviewKeyDown events from some elements
		/// </summary>
		/// <remarks>
		/// This handles incrementing/decrementing elements using the arrow keys
		/// </remarks>
		/// <param name="sender">Event source.</param>
		/// <param name="elementType">The element type.</param>
		/// <param name="key">The key pressed event.</param>
		private void ProcessArrowKeyPress(object sender, DateTimeElementType elementType, Key key) {
			// We only handle arrow keys
			int delta = 0;
			switch (key) {
				case Key.Up:
					delta = 1;
					break;
				case Key.Down:
					delta = -1;
					break;
			}
			if (0 == delta) {
				return;
			}

			DateTime newValue;

			// Make a copy to see how changes in the user-input field(s) affect
			// the value, dependant on which field they're changing
			switch (elementType) {
				// We only allow the keys defined below because (1) it didn't seem right
				// to allow time keypresses in the date fields, (2) the AM/PM option
				// is not exposed anyway.
				case DateTimeElementType.Year:
					newValue = Value.AddYears(delta);
					break;
				case DateTimeElementType.Month:
					newValue = Value.AddMonths(delta);
					break;
				case DateTimeElementType.Day:
					newValue = Value.AddDays(delta);
					break;
				case DateTimeElementType.Hour:
					newValue = Value.AddHours(delta);
					break;
				case DateTimeElementType.Minute:
					newValue = Value.AddMinutes(delta);
					break;
				case DateTimeElementType.Second:
					newValue = Value.AddSeconds(delta);
					break;
				default:
					// Do nothing: the user is trying to change a value for a
					// user element with which we don't currently support this
					// functionality (like the AM/PM value)
					return;
			}

			// Return without making a change if this would take us outside the
			// range
			if (newValue > Maximum) {
				return;
			}
			if (newValue < Minimum) {
				return;
			}

			// Save the new value
			Value = newValue;

			// We have reset the focus to this element as part of this event, so
			// make sure the caret position is in the correct place
			var sourceBox = sender as TextBox;
			if (null == sourceBox) {
				return;
			}
			// After the value refreshes, the caret is put at the end so the next typed digit is
			// appended.
			sourceBox.CaretIndex = sourceBox.Text.Length;
		}

		private void TextBoxDateElement1_PreviewKeyDown(object sender, KeyEventArgs e) {
			ProcessArrowKeyPress(sender, _dateElement1Type, e.Key);
		}

		private void TextBoxDateElement2_PreviewKeyDown(object sender, KeyEventArgs e) {
			ProcessArrowKeyPress(sender, _dateElement2Type, e.Key);
		}

		private void TextBoxDateElement3_PreviewKeyDown(object sender, KeyEventArgs e) {
			ProcessArrowKeyPress(sender, _dateElement3Type, e.Key);
		}

		private void TextBoxTimeElement1_PreviewKeyDown(object sender, KeyEventArgs e) {
			ProcessArrowKeyPress(sender, _timeElement1Type, e.Key);
		}

		private void TextBoxTimeElement2_PreviewKeyDown(object sender, KeyEventArgs e) {
			ProcessArrowKeyPress(sender, _timeElement2Type, e.Key);
		}

		private void TextBoxTimeElement3_PreviewKeyDown(object sender, KeyEventArgs e) {
			ProcessArrowKeyPress(sender, _timeElement3Type, e.Key);
		}

		// When the value goes from 10s to 1s, you are left with a single "0"
		// digit, which can lead to confusion about what the real value is.
		// Therefore, if the value is ever "00", force the caret index
		// to be at after the "0" so that the user is always aware of the
		// value.
		private void TextBoxTimeElement2_OnTextChanged(object sender, TextChangedEventArgs e) {
			// We don't want to do this for the Hour element,
			// so return if we're setting Hour
			if (DateTimeElementType.Hour == _timeElement2Type) {
				return;
			}

			if ("00" == TextBoxTimeElement2.Text) {
				TextBoxTimeElement2.CaretIndex = TextBoxTimeElement2.Text.Length;
			}
		}

		// When the value goes from 10s to 1s, you are left with a single "0"
		// digit, which can lead to confusion about what the real value is.
		// Therefore, if the value is ever "00", force the caret index
		// to be at after the "0" so that the user is always aware of the
		// value.
		private void TextBoxTimeElement3_OnTextChanged(object sender, TextChangedEventArgs e) {
			// We don't want to do this for the Hour element,
			// so return if we're setting Hour
			if (DateTimeElementType.Hour == _timeElement3Type) {
				return;
			}

			if ("00" == TextBoxTimeElement3.Text) {
				TextBoxTimeElement3.CaretIndex = TextBoxTimeElement3.Text.Length;
			}
		}

		#endregion // Event Handler Methods

		#region Static Methods

		private static void OnValueChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e) {
			var ctrl = dependencyObject as DateTimeControl;
			if (null == ctrl) {
				return;
			}

			ctrl.OnPropertyChanged("DateElement1");
			ctrl.OnPropertyChanged("DateElement2");
			ctrl.OnPropertyChanged("DateElement3");
			ctrl.OnPropertyChanged("TimeElement1");
			ctrl.OnPropertyChanged("TimeElement2");
			ctrl.OnPropertyChanged("TimeElement3");
			ctrl.OnPropertyChanged("AmPmIndex");
		}

		private static void OnCultureChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e) {
			var ctrl = dependencyObject as DateTimeControl;
			if (null == ctrl) {
				return;
			}

			ctrl.ParseFormatStrings();
		}

		private static void OnStackedChanged(DependencyObject dependencyObject, DependencyPropertyChangedEventArgs e) {
			var ctrl = dependencyObject as DateTimeControl;
			if (null == ctrl) {
				return;
			}

			ctrl.OnPropertyChanged("ControlOrientation");
		}

		#endregion // Static Methods

		#region Format Parsing Methods

		/// <summary>
		/// Seeks the first token of a .NET format specifier
		/// </summary>
		/// <remarks>
		/// This function is a little weird, but not as weird as the idea that a format
		/// string passed in by the user would have an invalid specifier as the first
		/// token, so treat this as a little bit of voodoo. Should the user-specified
		/// format begin with an invalid specifier no specifiers will be found so
		/// that the string ends up being empty.
		/// </remarks>
		/// <param name="input">The input format string.</param>
		/// <returns>The remainder of the string following the first specifier found</returns>
		private string SeekFirstFormatSpecifier(string input) {
			List<char> validSpecifiers = new List<char> {
				                                            'F', 'H', 'K', 'M',
				                                            'd', 'f', 'g', 'h',
				                                            'm', 's', 't', 'y', 'z'
			                                            };

			// The input must be non-empty, because input[0] is read before any length check. When
			// no specifier is found the result is an empty string.
			while (!validSpecifiers.Contains(input[0])) {
				// We're starting at the beginning of the string, so we can just remove
				// each character until we find what we're looking for ... as long as there
				// is a specifier there to find
				input = input.Remove(0, 1);

				// Check for trouble
				if (0 == input.Length) {
					break;
				}
			}

			return input;
		}

		/// <summary>
		/// Seeks the next token of a .NET format specifier
		/// </summary>
		/// <remarks>
		/// This function is also a little weird, but not as weird as the idea that a format
		/// string passed in by the user would have an invalid specifier as the first
		/// token, so treat this as a little bit of voodoo. Should the user-specified
		/// format begin with an invalid specifier no specifiers will be found so
		/// that the string ends up being empty.
		///
		/// We make a copy of the input valid specifiers so as not to mess up other
		/// iterations of this function's execution.
		/// </remarks>
		/// <param name="input">The input format string.</param>
		/// <returns>The remainder of the string following the first specifier found</returns>
		private string SeekNextFormatSpecifier(string input) {
			List<char> validSpecifiers = new List<char> {
				                                            'F', 'H', 'K', 'M',
				                                            'd', 'f', 'g', 'h',
				                                            'm', 's', 't', 'y', 'z'
			                                            };

			// Remove the current specifier from the list we're seeking so that
			// we don't immediately think we've found a new one
			if (validSpecifiers.Contains(input[0])) {
				validSpecifiers.Remove(input[0]);
			}

			// First look for specifier
			while (!validSpecifiers.Contains(input[0])) {
				// We're starting at the beginning of the string, so we can just remove
				// each character until we find what we're looking for ... as long as there
				// is a specifier there to find
				input = input.Remove(0, 1);

				// Check for trouble
				if (0 == input.Length) {
					break;
				}
			}

			return input;
		}

		/// <summary>
		/// Parses format strings to allow us to interpret typed input.
		/// </summary>
		/// <exception cref="Exception">Thrown for unexpected date/time component handling</exception>
		private void ParseFormatStrings() {
			if (null == Culture) {
				Culture = CultureInfo.CurrentCulture;
			}

			_dateSeparator = Culture.DateTimeFormat.DateSeparator;
			_timeSeparator = Culture.DateTimeFormat.TimeSeparator;

			// Start with the date components
			var dateFormatString = Culture.DateTimeFormat.ShortDatePattern;
			// An empty pattern falls back to the invariant culture, so the parser always has
			// specifiers to find.
			if (string.IsNullOrEmpty(dateFormatString)) {
				dateFormatString = CultureInfo.InvariantCulture.DateTimeFormat.ShortDatePattern;
			}
			dateFormatString = SeekFirstFormatSpecifier(dateFormatString);
			// The increment also runs after the third element, which strips the rest of the
			// pattern. Patterns with fewer than three date specifiers make dateFormatString[0]
			// fail on an empty string.
			for (var i = 0; i < 3; i++, dateFormatString = SeekNextFormatSpecifier(dateFormatString)) {
				DateTimeElementType type;

				switch (dateFormatString[0]) {
					case 'Y':
					case 'y':
						type = DateTimeElementType.Year;
						// This looks at the rest of the pattern from the year token onward.
						// "yyyy/MM/dd" sets four-digit mode, and "yy" does not.
						_fourDigitYear = dateFormatString.ToLower().Contains("yyyy");
						break;
					case 'M':
					case 'm':
						type = DateTimeElementType.Month;
						break;
					case 'D':
					case 'd':
						type = DateTimeElementType.Day;
						break;
					default:
						// Only year, month and day letters are accepted. A culture pattern with
						// another specifier here stops parsing with an exception.
						throw new Exception("Unexpected date format");
				}

				switch (i) {
					case 0:
						_dateElement1Type = type;
						break;
					case 1:
						_dateElement2Type = type;
						break;
					case 2:
						_dateElement3Type = type;
						break;
				}
			}

			// Handle time components
			var timeFormatString = Culture.DateTimeFormat.LongTimePattern;
			if (string.IsNullOrEmpty(timeFormatString)) {
				timeFormatString = CultureInfo.InvariantCulture.DateTimeFormat.LongTimePattern;
			}
			timeFormatString = SeekFirstFormatSpecifier(timeFormatString);
			// Both flags are reset before each parse, so switching to a culture without "t" or "H"
			// clears them.
			_enableAmPm = false;
			_24HourTime = false;
			var j = 0;
			// The loop runs until the pattern is used up. "h:mm:ss tt" yields hour, minute, second
			// and then the AM/PM marker.
			for (; !string.IsNullOrEmpty(timeFormatString); timeFormatString = SeekNextFormatSpecifier(timeFormatString)) {
				var type = DateTimeElementType.Undefined;

				switch (timeFormatString[0]) {
					case 'H':
					case 'h':
						type = DateTimeElementType.Hour;
						_24HourTime = 'H' == timeFormatString[0];
						break;
					case 'M':
					case 'm':
						type = DateTimeElementType.Minute;
						break;
					case 'S':
					case 's':
						type = DateTimeElementType.Second;
						break;
					case 'T':
					case 't':
						_enableAmPm = true;
						break;
					default:
						throw new Exception("Unexpected time format");
				}

				// We only want to assign time elements when the element is defined,
				// since we don't expect to encounter the AM/PM specifier in these
				// elements
				if (DateTimeElementType.Undefined != type) {
					switch (j) {
						case 0:
							_timeElement1Type = type;
							break;
						case 1:
							_timeElement2Type = type;
							break;
						case 2:
							_timeElement3Type = type;
							break;
					}

					j++;
				}
			}

			// Notify property changes to refresh UI
			OnPropertyChanged("DateElement1");
			OnPropertyChanged("DateElement2");
			OnPropertyChanged("DateElement3");
			OnPropertyChanged("TimeElement1");
			OnPropertyChanged("TimeElement2");
			OnPropertyChanged("TimeElement3");
			OnPropertyChanged("AmPmVisibility");
			OnPropertyChanged("DateSeparator");
			OnPropertyChanged("TimeSeparator");

			if (!_enableAmPm) {
				return;
			}

			var amDesignator = Culture.DateTimeFormat.AMDesignator;
			var pmDesignator = Culture.DateTimeFormat.PMDesignator;
			// If either designator is empty, both come from the invariant culture, so the two
			// options stay a matching pair.
			if (string.IsNullOrEmpty(amDesignator) || string.IsNullOrEmpty(pmDesignator)) {
				amDesignator = CultureInfo.InvariantCulture.DateTimeFormat.AMDesignator;
				pmDesignator = CultureInfo.InvariantCulture.DateTimeFormat.PMDesignator;
			}
			_ampmOptions = new List<string> { amDesignator, pmDesignator };

			// The options are published before AMPM.Items is indexed, so the ComboBox has its
			// items through the binding. The index is 0 for AM and 1 for PM.
			OnPropertyChanged("AmPmOptions");
			// Hours 0–11 map to AM (index 0) and 12–23 map to PM (index 1).
			_amPmIndex = Value.Hour < 12 ? 0 : 1;
			var item = AMPM.Items[_amPmIndex];
			AMPM.SelectedItem = item;
			AMPM.SelectedIndex = AmPmIndex;

			OnPropertyChanged("AmPmIndex");
		}

		#endregion // Format Parsing Methods

		#region Accessing DateTime Elements

		/// <summary>
		/// Get a DateTime element as a string for display
		/// </summary>
		/// <param name="type">The DateTime element to retrieve.</param>
		/// <returns>The element formatted as a string</returns>
		private string GetDateTimeField(DateTimeElementType type) {
			switch (type) {
				case DateTimeElementType.Year:
					// "yy" gives the last two digits, for example 2024 becomes "24".
					return _fourDigitYear ? Value.Year.ToString() : Value.ToString("yy");
				case DateTimeElementType.Month:
					return Value.Month.ToString();
				case DateTimeElementType.Day:
					return Value.Day.ToString();

				case DateTimeElementType.Hour:
					var h = Value.Hour;
					if (!_24HourTime) {
						// Reading the hour also refreshes the AM/PM index, so a displayed hour and
						// the ComboBox agree.
						_amPmIndex = h < 12 ? 0 : 1;
						// This converts to 12-hour display: 0 shows as 12, 13 shows as 1, and 12
						// stays 12.
						h %= 12;
						if (0 == h) {
							h = 12;
						}
					}
					return h.ToString();
				case DateTimeElementType.Minute:
					// Minutes and seconds are zero-padded to two digits, e.g. 5 becomes "05". The
					// "00" caret handlers rely on this.
					return Value.Minute.ToString("D2");
				case DateTimeElementType.Second:
					return Value.Second.ToString("D2");
			}

			throw new Exception("Invalid DateTimeElementType value");
		}

		/// <summary>
		/// Sets the value for a DateTime element
		/// </summary>
		/// <remarks>
		/// This version of SetDateTimeField allows us to move through elements without moving
		/// the focus. The use case is arrow key events which can change the value by adjusting
		/// the hour, for example.
		/// </remarks>
		/// <param name="type">The type of element to be set.</param>
		/// <param name="value">The value to set.</param>
		/// <param name="allowMove">A flag indicating whether we are allowed to move the focus as a side
		/// effect of this property setter</param>
		private void SetDateTimeField(DateTimeElementType type, string value, bool allowMove = true) {
			int intValue;
			// Empty or non-numeric text leaves Value untouched. The box then shows the text the
			// user typed until Value next changes.
			if (!int.TryParse(value, out intValue)) {
				// See if the user is entering a separator character: if so, this is an
				// indication that they want to move to the next element
				if (value.IndexOfAny(new[] { '/', '.', ':', '-', ',' }) != -1) {
					var request = new TraversalRequest(FocusNavigationDirection.Next);

					var elem = Keyboard.FocusedElement as UIElement;
					if (elem != null) {
						elem.MoveFocus(request);
					}
				}
				return;
			}

			// Make a copy of the DateTime to check if we're going to violate the Min/Max values
			int year = Value.Year;
			int month = Value.Month;
			int day = Value.Day;
			int hour = Value.Hour;
			int minute = Value.Minute;
			int second = Value.Second;

			// Keep track of whether we are done entering this element
			var done = false;

			switch (type) {
				case DateTimeElementType.Year:
					// We defer this calculation to the ctor
					if (_fourDigitYear) {
						if (intValue >= 0 && intValue <= 9999) {
							year = intValue;

							// Four-digit mode counts the year as finished only from 1000 up, so
							// "2", "20" and "202" stay partial. Focus doesn't move on while the
							// user is still typing.
							if (year > 999) {
								done = true;
							}
						}
					} else {
						if (intValue >= 0 && intValue <= 99) {
							year = intValue;

							// Single-digit input isn't finished, because "2" may be the first
							// digit of "24". Focus only moves on once two digits are typed.
							if (year > 9) {
								done = true;
							}

							// Two-digit years always land in 2000–2099: typing "7" gives 2007 and
							// "99" gives 2099.
							year += 2000;
						}
					}
					break;

				case DateTimeElementType.Month:
					if (intValue >= 1 && intValue <= 12) {
						month = intValue;

						// "1" may be the start of 10, 11 or 12, so it doesn't finish the month.
						// Any value 2–12 can't take another digit.
						if (month > 1) {
							done = true;
						}
					}
					break;

				case DateTimeElementType.Day:
					// We want to set sensible Min/Max values based on the month/year
					var daysInMonth = DateTime.DaysInMonth(Value.Year, Value.Month);
					if (intValue >= 1 && intValue <= daysInMonth) {
						day = intValue;

						// Days 1–3 can still grow into 10–31, so only 4 and above finish the
						// element.
						if (day > 3) {
							done = true;
						}
					}
					break;

				case DateTimeElementType.Hour:
					if (_24HourTime) {
						if (intValue >= 0 && intValue <= 24) {
							hour = intValue;
						}

						// In 24-hour time, 0–2 may be followed by a second digit, e.g. "2"
						// becoming "23". Only 3 and above finish the hour.
						if (hour > 2) {
							done = true;
						}
					} else {
						if (intValue >= 1 && intValue <= 12) {
							hour = intValue;

							// In 12-hour time only "1" can grow, into 10–12. Any other hour
							// finishes the element.
							if (hour > 1) {
								done = true;
							}

							// The hour value is 0..12, so adjust if we're in PM
							hour %= 12;
							if (1 == _amPmIndex) {
								hour += 12;
							}
							// This keeps the hour below 24, which the DateTime
							// constructor requires.
							if (24 == hour) {
								hour = 0;
							}
						}
					}
					break;

				case DateTimeElementType.Minute:
					if (intValue >= 0 && intValue <= 59) {
						minute = intValue;

						if (minute > 9) {
							done = true;
						}
					}
					break;

				case DateTimeElementType.Second:
					// Range constraint
					if (intValue >= 0 && intValue <= 59) {
						second = intValue;

						if (second > 9) {
							done = true;
						}
					}
					break;

				default:
					throw new Exception("Invalid DateTimeElementType value");
			}

			// Saving the value in this manner allows us to partially enter a value and then
			// bring the focus elsewhere to maintain what had been entered in this session
			// without committing to a date until it is valid as a whole
			try {
				// Double-check that the day is correct
				var daysInMonth = DateTime.DaysInMonth(year, month);
				if (day > daysInMonth) {
					day = daysInMonth;
				}

				var dateValue = new DateTime(year, month, day, hour, minute, second);

				// Stop (or slow) the user from going out of range. Intended to avoid SQL errors.
				if (done) {
					if (dateValue > Maximum) {
						dateValue = Maximum;
					}
					if (dateValue < Minimum) {
						dateValue = Minimum;
					}
				}

				// Any constructor argument still out of range lands in the catch, and Value is
				// left unchanged.
				Value = dateValue;
			} catch (Exception ex) {
				MessageBox.Show(ex.Message);
			}

			// Update the AM/PM value on time changes
			if (_enableAmPm) {
				OnPropertyChanged("AmPmIndex");
			}

			// Attempt to move forward a bit
			if (allowMove & done) {
				var request = new TraversalRequest(FocusNavigationDirection.Next);

				var elem = Keyboard.FocusedElement as UIElement;
				if (elem != null) {
					elem.MoveFocus(request);
				}
			}
		}

		#endregion // Accessing DateTime Elements

		#region Calendar Methods

		/// <summary>
		/// Close the calendar, setting the date if summoned by the user ok.
		/// </summary>
		/// <param name="selectedDate">Date selected in the calendar.</param>
		private void CloseCalendar(DateTime selectedDate) {
			// On changes from the calendar, combine the date with the time
			// selected elsewhere
			var newValue = new DateTime(selectedDate.Year, selectedDate.Month, selectedDate.Day, Value.Hour, Value.Minute, Value.Second);
			Value = newValue;

			ShowCalendar = false;
		}

		#endregion // Calendar Methods

		#endregion // Private Implementation

		#region INotifyPropertyChanged Implementation

		public event PropertyChangedEventHandler PropertyChanged;

		[NotifyPropertyChangedInvocator]
		protected virtual void OnPropertyChanged([CallerMemberName] string propertyName = null) {
			if (null != PropertyChanged) {
				PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
			}
		}

		#endregion // INotifyPropertyChanged Implementation

		#region Bindable Notification Properties

		/// <summary>
		/// Gets the date separator
		/// </summary>
		public string DateSeparator {
			get { return _dateSeparator; }
		}

		/// <summary>
		/// Gets the time separator
		/// </summary>
		public string TimeSeparator {
			get { return _timeSeparator; }
		}

		/// <summary>
		/// Gets or sets all or part of the Date for UI element 1
		/// </summary>
		public string DateElement1 {
			get { return GetDateTimeField(_dateElement1Type); }
			set { SetDateTimeField(_dateElement1Type, value); }
		}

		/// <summary>
		/// Gets or sets all or part of the Date for UI element 2
		/// </summary>
		public string DateElement2 {
			get { return GetDateTimeField(_dateElement2Type); }
			set { SetDateTimeField(_dateElement2Type, value); }
		}

		/// <summary>
		/// Gets or sets all or part of the Date for UI element 3
		/// </summary>
		public string DateElement3 {
			get { return GetDateTimeField(_dateElement3Type); }
			set { SetDateTimeField(_dateElement3Type, value); }
		}

		/// <summary>
		/// Gets or sets all or part of the Time for UI element 1
		/// </summary>
		public string TimeElement1 {
			get { return GetDateTimeField(_timeElement1Type); }
			set { SetDateTimeField(_timeElement1Type, value); }
		}

		/// <summary>
		/// Gets or sets all or part of the Time for UI element 2
		/// </summary>
		public string TimeElement2 {
			get { return GetDateTimeField(_timeElement2Type); }
			set { SetDateTimeField(_timeElement2Type, value); }
		}

		/// <summary>
		/// Gets or sets all or part of the Time for UI element 3
		/// </summary>
		public string TimeElement3 {
			get { return GetDateTimeField(_timeElement3Type); }
			set { SetDateTimeField(_timeElement3Type, value); }
		}

		/// <summary>
		/// Gets AM/PM visibility
		/// </summary>
		public Visibility AmPmVisibility {
			// Hidden still reserves the ComboBox's space, so the layout doesn't shift between
			// cultures.
			get { return _enableAmPm ? Visibility.Visible : Visibility.Hidden; }
		}

		/// <summary>
		/// Gets or sets the index of AM/PM as selected by the user
		/// </summary>
		public int AmPmIndex {
			get { return _amPmIndex; }
			set {
				// Returning on an unchanged index keeps the ComboBox binding and the notifications
				// below from looping.
				if (value == _amPmIndex) {
					return;
				}

				// AM/PM writes are ignored for 24-hour cultures, so a stray ComboBox selection
				// can't shift the hour.
				if (!_enableAmPm) {
					return;
				}

				// A ComboBox reports -1 when its selection is cleared, for example when
				// ItemsSource is replaced. The index is then recomputed from Value instead of
				// changing the hour.
				if (-1 == value) {
					// No AM/PM value is to be modified, but the property is being notified.
					// This is typically an indication that another element of the time part
					// of the DateTime value is changing, so we need to refresh the AM/PM
					// value as well
					_amPmIndex = Value.Hour < 12 ? 0 : 1;
					OnPropertyChanged("AmPmIndex");
				} else {
					// _amPmIndex is bound to the ComboBox, so this should only be triggered
					// by user interaction
					_amPmIndex = value;

					// Update the time value itself as well
					if (0 == _amPmIndex) {
						// Set the hour back to non-militarized time
						try {
							var hour = Value.Hour;
							// Moving to AM subtracts 12 only from PM hours, e.g. 15 becomes 3. AM
							// hours are left alone.
							if (hour > 11) {
								hour -= 12;
								var newVal = new DateTime(Value.Year, Value.Month, Value.Day, hour, Value.Minute, Value.Second);
								Value = newVal;
							}
						} catch (Exception) {
							// Ignore
						}
					} else {
						// Set the hour to militarized time
						try {
							var hour = Value.Hour;
							// Moving to PM adds 12 only to AM hours, e.g. 3 becomes 15.
							if (hour < 12) {
								hour += 12;
								var newVal = new DateTime(Value.Year, Value.Month, Value.Day, hour, Value.Minute, Value.Second);
								Value = newVal;
							}
						} catch (Exception) {
							// Ignore
						}
					}

					OnPropertyChanged("AmPmIndex");
					OnPropertyChanged("Value");
				}
			}
		}

		/// <summary>
		/// Gets or sets whether the calendar should be displayed
		/// </summary>
		public bool ShowCalendar {
			get { return _showCalendar; }
			set {
				if (value == _showCalendar) {
					return;
				}

				// Setting SelectedDate raises SelectedDatesChanged while _showCalendar is still
				// false. The handler's ShowCalendar check then skips CloseCalendar, so the popup
				// can open.
				if (value) {
					// When the user is showing the calendar, make sure
					// it's currently reflecting the Value property
					CalendarControl.SelectedDate = Value;
					CalendarControl.DisplayDate = Value;
					OnPropertyChanged("CalendarControl");
				}

				_showCalendar = value;
				OnPropertyChanged("ShowCalendar");
				OnPropertyChanged("CalendarNotShown");
				OnPropertyChanged("CalendarVisibility");
			}
		}

		/// <summary>
		/// Gets a flag indicating the opposite value of ShowCalendar
		/// </summary>
		/// <seealso cref="ShowCalendar"/>
		public bool CalendarNotShown {
			get { return !ShowCalendar; }
		}

		/// <summary>
		/// Gets calendar visibility
		/// </summary>
		public Visibility CalendarVisibility {
			get { return ShowCalendar ? Visibility.Visible : Visibility.Hidden; }
		}

		/// <summary>
		/// Gets the list of AM/PM options for the display
		/// </summary>
		public IEnumerable<string> AmPmOptions {
			get { return _ampmOptions; }
		}

		/// <summary>
		/// Gets the orientation based on whether the user
		/// wants elements to display horizontally or vertically
		/// </summary>
		public Orientation ControlOrientation {
			get { return Stacked ? Orientation.Vertical : Orientation.Horizontal; }
		}

		#endregion // Bindable Notification Properties
	}
}
