/*
 * Wizard page that connects a Google Calendar account for a new timeline, or reopens an existing
 * one, then lists the account's calendars and saves the checked ones onto the timeline. For a new
 * timeline, Authorize obtains a credential under a per-instance random key and then loads the
 * calendar list for that key. For an existing one, OnViewLoaded loads the list under the
 * timeline's stored key and pre-checks the calendars it already shows. CanMoveToNextPage builds or
 * updates the timeline and passes it to the wizard state's add or update callback.
 */
using System;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

using Oblatix.CyveTor.Client.Main.Views;
using Oblatix.CyveTor.Client.Views;
using Oblatix.CyveTor.Common;
using Oblatix.CyveTor.Common.Core;
using Oblatix.CyveTor.Common.Localization;
using Oblatix.CyveTor.Plugins.Timelines;
using Oblatix.CyveTor.Shared.Helpers;

using Google.Apis.Auth.OAuth2;

namespace ClientPlugins.Timelines.GoogleCalendar.Wizard
{
	public class AddGoogleCalendarTimelineViewModel : WizardModel<TimelineEditorWizardState>
	{
		private readonly ITimelineFactory timelineFactory;
		private readonly GoogleCalendarService googleCalendarService;
		/// <summary>
		/// Generated once per instance; it is both the credential key and the TimelineKey of a new
		/// timeline, so the saved timeline reads calendars under the same key used when
		/// authorizing.
		/// </summary>
		private readonly string randomKey = Guid.NewGuid().ToString();
		private string title;
		private bool connectionStatusVisible;
		private Exception error;
		private GoogleCalendarListItem[] calendarList;
		private bool calendarListVisible;
		private UserCredential credential;
		private CancellationTokenSource calendarListCancellationToken;
		private DelegateCommand authorizeCommand;

		public AddGoogleCalendarTimelineViewModel(
			ITimelineFactory timelineFactory,
			GoogleCalendarService googleCalendarService)
		{
			this.timelineFactory = timelineFactory;
			this.googleCalendarService = googleCalendarService;

			this.Name = Translation.Current["Label/GoogleCalendar"];
			this.Title = Translation.Current["Label/GoogleCalendar"];
			this.HelpTopic = WebTopics.HelpAddGoogleTimeline;

			AuthorizeCommand = new DelegateCommand(Authorize);
		}

		public DelegateCommand AuthorizeCommand
		{
			get => authorizeCommand;
			private set => authorizeCommand = value;
		}

		public string Title
		{
			get => title;
			set
			{
				if (title == value)
				{
					return;
				}

				title = value;
				// An empty property name is the usual INotifyPropertyChanged signal that every
				// property changed, so all bindings, including ConnectionSuccessful, refresh.
				OnPropertyChanged(string.Empty);
			}
		}

		public bool ConnectionStatusVisible
		{
			get => connectionStatusVisible;
			set
			{
				if (connectionStatusVisible == value)
				{
					return;
				}

				connectionStatusVisible = value;
				OnPropertyChanged(string.Empty);
				OnPropertyChanged(nameof(ConnectionSuccessful));
			}
		}

		public Exception Error
		{
			get => error;
			set
			{
				if (error == value)
				{
					return;
				}

				error = value;
				// Every change, including clearing to null, goes through ViewHelper.ShowError
				// before bindings are notified.
				ViewHelper.ShowError(WindowHost, error);
				OnPropertyChanged(string.Empty);
			}
		}

		public GoogleCalendarListItem[] CalendarList
		{
			get => calendarList;
			set
			{
				if (calendarList == value)
				{
					return;
				}

				calendarList = value;
				OnPropertyChanged(string.Empty);
			}
		}

		public bool CalendarListVisible
		{
			get => calendarListVisible;
			set
			{
				if (calendarListVisible == value)
				{
					return;
				}

				calendarListVisible = value;
				OnPropertyChanged(string.Empty);
			}
		}

		/// <summary>
		/// Editing an existing timeline counts as connected without a credential. A new timeline
		/// with a credential but a failed calendar list load reads false, because Error is set.
		/// </summary>
		public bool ConnectionSuccessful => (State.EditedTimeline != null || credential != null) && Error == null;

		public override async void OnViewLoaded(bool isReloaded)
		{
			base.OnViewLoaded(isReloaded);

			// Only new timelines can be authorized; an existing timeline already has a key, so its
			// list loads immediately and the authorize command is disabled.
			var canAuthorize = State.EditedTimeline == null;
			if (!canAuthorize)
			{
				Title = !string.IsNullOrEmpty(State.EditedTimeline.DisplayName)
					? State.EditedTimeline.DisplayName
					: Translation.Current["Label/GoogleCalendar"];

				// The method is async void, so any exception must be caught here or it would
				// escape to the caller's context.
				try
				{
					await LoadCalendarListAsync();
				}
				catch (Exception e)
				{
					Error = e;
				}
			}

			AuthorizeCommand.CanExecute = canAuthorize;
		}

		private async void Authorize()
		{
			// A cancelled authorization is swallowed without an error and leaves credential
			// unchanged; the calendar list load below still runs.
			try
			{
				Error = null;
				IsRefreshing = true;
				ShowCancelButton = true;
				// Kept in a field so OnCancel can cancel it; the finally block clears it, so
				// cancelling after authorization no longer reaches this token.
				calendarListCancellationToken = new CancellationTokenSource();
				await AuthorizeInternalAsync(calendarListCancellationToken.Token);
			}
			catch (OperationCanceledException)
			{
			}
			catch (Exception e)
			{
				credential = null;
				Error = e;
			}
			finally
			{
				ShowCancelButton = false;
				IsRefreshing = false;
				calendarListCancellationToken = null;
			}

			try
			{
				await LoadCalendarListAsync();
			}
			catch (Exception e)
			{
				Error = e;
			}

			// Raised explicitly because the next setter returns early without notifying when
			// ConnectionStatusVisible is already true.
			OnPropertyChanged(nameof(ConnectionSuccessful));
			ConnectionStatusVisible = true;
		}

		private async Task<bool> AuthorizeInternalAsync(CancellationToken cancelToken)
		{
			credential = await googleCalendarService.GetCredentialsAsync(randomKey, cancelToken);
			return credential != null;
		}

		private async Task LoadCalendarListAsync()
		{
			if (State.EditedTimeline == null)
			{
				CalendarList = (await googleCalendarService.GetCalendarList(randomKey));
			}
			else
			{
				// Assumes the edited timeline is a GoogleCalendarTimeline; any other type throws
				// here and the callers record it as Error.
				var item = (GoogleCalendarTimeline)State.EditedTimeline;
				CalendarList = await googleCalendarService.GetCalendarList(item.TimelineKey);
				// A null CalendarsToShow leaves every item unchecked; otherwise items are matched
				// by Id.
				if (item.CalendarsToShow != null)
				{
					CalendarList
						.Each(c =>
							{
								if (item.CalendarsToShow.Contains(c.Id))
								{
									c.IsChecked = true;
								}
							});
				}
			}

			CalendarListVisible = true;
		}

		public override bool CanMoveToNextPage()
		{
			// Status is hidden on every attempt and shown again only if validation fails below.
			ConnectionStatusVisible = false;
			GoogleCalendarTimeline timeline;
			if (State.EditedTimeline == null)
			{
				if (credential == null)
				{
					// A new timeline without a credential cannot proceed, and no error is shown.
					return false;
				}
				// new timeline
				timeline = (GoogleCalendarTimeline)timelineFactory
					.Create(GoogleCalendarLoaderPlugin.TimelineTypeName, GoogleCalendarLoaderPlugin.TimelineTypeName);
				timeline.SourceTypeName = GoogleCalendarLoaderPlugin.SourceTypeName;
				timeline.TimelineKey = randomKey;
				timeline.SourceAddress = "";
			}
			else
			{
				timeline = (GoogleCalendarTimeline)State.EditedTimeline;
			}

			timeline.DisplayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["Label/GoogleCalendar"];
			// Overwrites any interval an edited timeline had.
			timeline.UpdateInterval = TimeSpan.FromMinutes(10);

			var checkedCalendarsList =
				(CalendarList ?? new GoogleCalendarListItem[0])
					.Where(i => i.IsChecked)
					.ToArray();

			if (checkedCalendarsList.Any() == false)
			{
				Error = new ArgumentException("Message/GoogleCalendarSelectMinOneCalendar");
				ConnectionStatusVisible = true;
				return false;
			}

			// With calendars A, B and C and only B checked, CalendarsToShow becomes just B's Id.
			timeline.CalendarsToShow = checkedCalendarsList.Select(c => c.Id).ToArray();
			
			if (State.EditedTimeline == null)
			{
				State.AddTimeline.Invoke(timeline);
			}
			else
			{
				State.UpdateTimeline.Invoke(timeline);
			}

			return true;
		}

		public override WizardModel<TimelineEditorWizardState> GetNextPage()
		{
			// No further page; together with IsLastPage this makes the page the final step.
			return null;
		}

		public override bool IsLastPage => true;

		protected override void OnCancel()
		{
			// Cancel acts only while authorization is running; at any other time nothing happens,
			// and no close request is sent.
			if (calendarListCancellationToken != null)
			{
				calendarListCancellationToken.Cancel();
				OnCloseRequested(MessageButtons.Cancel);
			}
		}
	}
}
