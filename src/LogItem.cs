/*
 * Holds one editable log line and raises PropertyChanged on every Value set, so a bound list can
 * refresh that entry.
 */
using System.ComponentModel;

namespace GALNOTIA.AutoUpdate
{
	public class LogItem : INotifyPropertyChanged
	{
		private string _value;

		public LogItem(string value)
		{
			_value = value;
		}

		public event PropertyChangedEventHandler PropertyChanged;

		public string Value
		{
			get { return _value; }
			set
			{
				_value = value;
				// Raised even when the new text equals the old one.
				PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Value)));
			}
		}
	}
}
