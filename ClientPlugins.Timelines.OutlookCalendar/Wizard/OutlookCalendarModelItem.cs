/*
 * Wraps one Outlook calendar folder with a checked flag for the wizard's selection list, and
 * raises PropertyChanged only when a value actually changes.
 */
using System.ComponentModel;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
	public class OutlookCalendarModelItem : INotifyPropertyChanged
	{
		private bool _isChecked;
		public bool IsChecked
		{
			get { return _isChecked; }
			set
			{
				if (_isChecked == value)
				{
					return;
				}

				_isChecked = value;
				OnPropertyChanged("IsChecked");
			}
		}

		private OutlookCalendarFolder _outlookCalendarFolder;

		public OutlookCalendarFolder OutlookCalendarFolder
		{
			get { return _outlookCalendarFolder; }
			set
			{
				if (ReferenceEquals(_outlookCalendarFolder, value))
				{
					return;
				}

				_outlookCalendarFolder = value;
				OnPropertyChanged("OutlookCalendarFolder");
			}
		}

		protected void OnPropertyChanged(string propertyName)
		{
			PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
		}

		/// <summary>
		/// The event starts with an empty handler, so OnPropertyChanged can invoke it without a
		/// null check even when nothing is subscribed.
		/// </summary>
		public event PropertyChangedEventHandler PropertyChanged = (sender, e) => { };
		
	}
}
