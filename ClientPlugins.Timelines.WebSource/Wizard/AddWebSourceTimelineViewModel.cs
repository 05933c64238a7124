/*
 * Drives the single wizard page that adds or edits a web-source timeline. Bound properties hold
 * the form fields. OnViewLoaded fills them from State.EditedTimeline when a timeline is being
 * edited. CanMoveToNextPage checks the interval, tests the connection, and writes the timeline
 * into State. Connection tests call HttpHelper synchronously for today's range, so the caller
 * waits until the request ends. Only IsCurrentUser decides whether the typed username and password
 * are used.
 */
using System;
using Oblatix.CyveTor.Client;
using Oblatix.CyveTor.Client.Main;
using Oblatix.CyveTor.Client.Main.Views;
using Oblatix.CyveTor.Client.Views;
using Oblatix.CyveTor.Common;
using Oblatix.CyveTor.Common.Core;
using Oblatix.CyveTor.Common.Localization;
using Oblatix.CyveTor.Plugins.Timelines;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Json;
using Oblatix.CyveTor.Shared.Xml;
using ClientPlugins.Timelines.WebSource.Dto;

namespace ClientPlugins.Timelines.WebSource.Wizard
{
	public class AddWebSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
	{
		private readonly ITimelineFactory _timelineFactory;
		private readonly WebSourceTimelineSourceAddressSerializer _addressSerializer;

		private string _url;
		public string Url
		{
			get { return _url; }
			set
			{
				if (_url == value)
					return;

				_url = value;

				OnPropertyChanged("Url");

				// Changing the URL refreshes navigation state and hides the last test result,
				// because that result belonged to the previous URL.
				OnUpdateNavigation();
				OnUrlChanged();
			}
		}

		private bool _isCurrentUser;
		/// <summary>
		/// When true, CreateSourceAddressFromForm drops Username and Password, so requests use
		/// default credentials.
		/// </summary>
		public bool IsCurrentUser
		{
			get { return _isCurrentUser; }
			set
			{
				if (_isCurrentUser == value)
					return;
				_isCurrentUser = value;
				OnPropertyChanged("IsCurrentUser");
			}
		}

		private bool _isThisUser;
		/// <summary>
		/// Only OnViewLoaded sets this in this class, and building the address never reads it.
		/// </summary>
		public bool IsThisUser
		{
			get { return _isThisUser; }
			set
			{
				if (_isThisUser == value)
					return;
				_isThisUser = value;
				OnPropertyChanged("IsThisUser");
			}
		}

		private string _username;
		public string Username
		{
			get { return _username; }
			set
			{
				if (_username == value)
					return;

				_username = value;
				OnPropertyChanged("Username");
			}
		}

		private string _password;
		public string Password
		{
			get { return _password; }
			set
			{
				if (_password == value)
					return;

				_password = value;
				OnPropertyChanged("Password");
			}
		}

		private string _title;
		public string Title
		{
			get { return _title; }
			set
			{
				if (_title == value)
					return;

				_title = value;
				OnPropertyChanged("Title");
			}
		}

		private string _updateInterval;
		/// <summary>
		/// Held as text for binding. CanMoveToNextPage resets it to "60" when it is empty or not an
		/// integer, before it is parsed as seconds.
		/// </summary>
		public string UpdateInterval
		{
			get { return _updateInterval; }
			set
			{
				if (_updateInterval == value)
					return;

				_updateInterval = value;
				OnPropertyChanged("UpdateInterval");
			}
		}

		private bool _connectionSuccessful;
		public bool ConnectionSuccessful
		{
			get { return _connectionSuccessful; }
			set
			{
				if (_connectionSuccessful == value)
					return;

				_connectionSuccessful = value;
				OnPropertyChanged("ConnectionSuccessful");
			}
		}

		private bool _connectionStatusVisible;
		/// <summary>
		/// Together with ConnectionSuccessful, this tells the view whether to show the last test
		/// result.
		/// </summary>
		public bool ConnectionStatusVisible
		{
			get { return _connectionStatusVisible; }
			set
			{
				if (_connectionStatusVisible == value)
					return;

				_connectionStatusVisible = value;
				OnPropertyChanged("ConnectionStatusVisible");
			}
		}

		private Exception _error;
		/// <summary>
		/// Holds the exception from the last failed connection attempt. A later success does not
		/// clear it.
		/// </summary>
		public Exception Error
		{
			get { return _error; }
			set
			{
				if (_error == value)
					return;

				_error = value;
				OnPropertyChanged("Error");
			}
		}

		public DelegateCommand TestConnectionCommand { get; set; }

		public AddWebSourceTimelineViewModel(ITimelineFactory timelineFactory, WebSourceTimelineSourceAddressSerializer addressSerializer)
		{
			_timelineFactory = timelineFactory;
			_addressSerializer = addressSerializer;
			Name = Translation.Current["CyveTor.Plugin.CustomWebSource.Name"];

			// A new timeline starts with a 60-second update interval.
			UpdateInterval = "60";
			TestConnectionCommand = new DelegateCommand(TestConnection) { CanExecute = true };
			HelpTopic = WebTopics.HelpAddCustomWebTimeline;
		}

		public override void OnViewLoaded(bool isReloaded)
		{
			base.OnViewLoaded(isReloaded);

			if (State.EditedTimeline != null)
			{
				Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["CyveTor.Plugin.CustomWebSource.Name"] : State.EditedTimeline.DisplayName;
				// TotalSeconds is a double, so 90 seconds shows as "90". A fractional value such
				// as "90.5" fails the later integer check and is reset to "60".
				UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
				// The serializer decrypts the stored password, so the form receives it in plain
				// text.
				var sourceAddress = _addressSerializer.Deserialize(State.EditedTimeline.SourceAddress);
				Url = sourceAddress.Url;
				// An address without a username means default credentials, so the current-user
				// option is chosen and the credential fields are cleared.
				if (sourceAddress.Username == null)
				{
					IsCurrentUser = true;
					Username = null;
					Password = null;
				}
				else
				{
					IsThisUser = true;
					Username = sourceAddress.Username;
					Password = sourceAddress.Password;
				}
			}
			else IsCurrentUser = true;
		}

		public override bool CanMoveToNextPage()
		{
			int number;
			if (String.IsNullOrEmpty(UpdateInterval) || !Int32.TryParse(UpdateInterval, out number))
				UpdateInterval = "60";

			// CreateTimeline tests the connection again and saves the timeline. On an empty URL or
			// any failure, the page shows a failed status and stays.
			if (!string.IsNullOrEmpty(Url) && CreateTimeline())
				return true;

			ConnectionSuccessful = false;
			ConnectionStatusVisible = true;
			return false;
		}

		private void OnUrlChanged()
		{
			if (ConnectionStatusVisible)
				ConnectionStatusVisible = false;
		}

		private void TestConnection()
		{
			ConnectionSuccessful = ConnectToServer();
			ConnectionStatusVisible = true;
		}

		private bool CreateTimeline()
		{
			if (string.IsNullOrEmpty(Url) || !ConnectToServer())
			{
				return false;
			}

			Timeline timeline;

			if (State.EditedTimeline == null)
			{
				// A new timeline gets the generic group type and the web source type. An edited
				// timeline keeps its own types and is updated in place.
				timeline = _timelineFactory.Create("CyveTor/Generic/Group", "CyveTor/Generic/Group");
				timeline.SourceTypeName = "CyveTor/Web";
			}
			else timeline = State.EditedTimeline;

			timeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["CyveTor.Plugin.CustomWebSource.Name"];
			// The serializer encrypts the password before it is stored in SourceAddress.
			timeline.SourceAddress = _addressSerializer.Serialize(CreateSourceAddressFromForm());
			timeline.UpdateInterval = TimeSpan.FromSeconds(int.Parse(UpdateInterval));

			if (State.EditedTimeline == null)
				State.AddTimeline(timeline);
			else 
				State.UpdateTimeline(timeline);

			return true;
		}

		private WebSourceTimelineSourceAddress CreateSourceAddressFromForm()
		{
			return new WebSourceTimelineSourceAddress
			{
				Url = Url,
				Username = IsCurrentUser ? null : Username,
				Password = IsCurrentUser ? null : Password
			};
		}

		private bool ConnectToServer()
		{
			try
			{
				// Wait blocks until the fetch finishes and wraps any failure in an
				// AggregateException, which is what Error receives. The range runs from midnight
				// today to midnight tomorrow.
				HttpHelper.GetTimelineAsync(CreateSourceAddressFromForm(), DateTime.Today, DateTime.Today.AddDays(1)).Wait();
				return true;
			}
			catch (Exception e)
			{
				Error = e;
			}
			return false;
		}

		/// <summary>
		/// This page has no successor, and IsLastPage reports it as the final one.
		/// </summary>
		public override WizardModel<TimelineEditorWizardState> GetNextPage()
		{
			return null;
		}

		public override bool IsLastPage
		{
			get { return true; }
		}
	}
}
