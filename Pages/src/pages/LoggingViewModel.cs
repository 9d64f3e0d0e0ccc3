/*
 * Adapts log messages for a WPF view. LogLevelConverter turns a LogLevel into a background brush.
 * The two view models copy a LogMessage tree into bindable nodes, with the top-level node keeping
 * level and timestamp. Each child's left indent grows by 5 units per nesting depth. Both node
 * types raise PropertyChanged only when IsSelected or IsExpanded actually change, so bound tree
 * items can track selection and expansion.
 */
using System.ComponentModel;
using System.Globalization;
using System.Windows;
using System.Windows.Data;
using System.Windows.Media;
using Pages.Logging;

namespace Pages {
	/// <summary>
	/// Declares the binding direction; only Convert is implemented.
	/// </summary>
	[ValueConversion(typeof(LogLevel), typeof(SolidColorBrush))]
	public class LogLevelConverter : IValueConverter {
		/// <summary>
		/// Alpha 127 makes the warning and error tints roughly half transparent; each brush is a
		/// single shared static instance.
		/// </summary>
		private static readonly SolidColorBrush WarningBrush = new SolidColorBrush(Color.FromArgb(127, 255, 204, 0));
		private static readonly SolidColorBrush ErrorBrush = new SolidColorBrush(Color.FromArgb(127, 204, 051, 000));
		private static readonly SolidColorBrush DefaultBrush = new SolidColorBrush(Colors.White);

		public object Convert(object value, Type targetType, object parameter, CultureInfo culture) {
			// The unboxing cast throws if the bound value is null or not a LogLevel.
			var content = (LogLevel) value;

			switch (content) {
				case LogLevel.Warning:
					return WarningBrush;
				case LogLevel.Error:
					return ErrorBrush;
				// Any other level, including Activity, gets white.
				default:
					return DefaultBrush;
			}
		}

		public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) {
			throw new NotImplementedException();
		}
	}

	public class LogMessageViewModel : INotifyPropertyChanged {
		public string Message { get; init; }
		public LogLevel Level { get; init; }
		public DateTime Timestamp { get; init; }
		public LogMessageChildViewModel[] Children { get; init; }

		private bool _selected = false;
		private bool _expanded = false;

		public bool IsSelected {
			get => _selected;
			set {
				if (_selected != value) {
					_selected = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
				}
			}
		}
		public LogMessageViewModel(LogMessage lm) {
			Message = lm.Message;
			Level = lm.Severity;
			Timestamp = lm.Timestamp;
			// A null child list becomes an empty array, so bindings never see null.
			Children = lm.Children != null ? lm.Children.Select(x => new LogMessageChildViewModel(x)).ToArray() : [];
		}
		/// <summary>
		/// Yields an empty Activity message stamped with the current local time.
		/// </summary>
		public LogMessageViewModel() {
			Message = "";
			Level = LogLevel.Activity;
			Timestamp = DateTime.Now;
			Children = [];
		}

		public bool IsExpanded {
			get => _expanded;
			set {
				if (_expanded != value) {
					_expanded = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpanded)));
				}
			}
		}

		public event PropertyChangedEventHandler? PropertyChanged;
	}
	public class LogMessageChildViewModel : INotifyPropertyChanged {
		public LogMessageChildViewModel(LogMessage lm, int indentLevel = 1) {
			Message = lm.Message;
			// Depth 1 gives a left margin of 5, and depth 3 gives 15.
			Indent = new Thickness(indentLevel * 5, 0, 0, 0);
			// Each generation recurses one level deeper, so the nesting is bounded only by the
			// message tree.
			Children = lm.Children != null ? lm.Children.Select(x => new LogMessageChildViewModel(x, indentLevel + 1)).ToArray() : [];
		}

		public string Message { get; init; }
		public Thickness Indent { get; init; }
		public LogMessageChildViewModel[] Children { get; init; }

		private bool _selected = false;
		private bool _expanded = false;
		public bool IsSelected {
			get => _selected;
			set {
				if (_selected != value) {
					_selected = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsSelected)));
				}
			}
		}
		public bool IsExpanded {
			get => _expanded;
			set {
				if (_expanded != value) {
					_expanded = value;
					PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsExpanded)));
				}
			}
		}

		public event PropertyChangedEventHandler? PropertyChanged;
	}
}
