/*
 * Drives the single wizard page that creates or edits an Outlook calendar timeline. On load it
 * lists the calendar folders from OutlookCalendarImporter, checks a lone calendar or those already
 * in the edited timeline, and restores the title and update interval. When the user moves on,
 * CanMoveToNextPage normalizes the interval and calls CreateTimeline. CreateTimeline builds or
 * updates the timeline from the checked calendars, requests today's events, and adds or updates
 * the timeline in the wizard state. Exceptions are kept in Error, and any failure shows the
 * connection status.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Client.Views;
using Oblatix.CyveTor.Common;
using Oblatix.CyveTor.Common.Core;
using Oblatix.CyveTor.Common.Localization;
using Oblatix.CyveTor.Plugins;
using Oblatix.CyveTor.Shared;
using Oblatix.CyveTor.Shared.Helpers;
namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{

	public class AddOutlookCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
	{
		private readonly ITimelineFactory _timelineFactory;
		private readonly ITimelineEntityFactory _timelineEntityFactory;
		/// <summary>
		/// The interval is held as text in seconds for binding and parsed with int.Parse when the
		/// timeline is saved.
		/// </summary>
		private string _updateInterval;
		public string UpdateInterval
		{
			get { return _updateInterval; }
			set
			{
				if (_updateInterval == value)
				{
					return;
				}

				_updateInterval = value;
				OnPropertyChanged("UpdateInterval");
			}
		}

		private string _title;
		public string Title
		{
			get { return _title; }
			set
			{
				if (_title == value)
				{
					return;
				}

				_title = value;
				OnPropertyChanged("Title");
			}
		}

		private List<OutlookCalendarModelItem> _outlookCalendars;

		public List<OutlookCalendarModelItem> OutlookCalendars
		{
			get { return _outlookCalendars; }
			set
			{
				if (ReferenceEquals(_outlookCalendars, value))
				{
					return;
				}

				_outlookCalendars = value;
				OnPropertyChanged("OutlookCalendars");
			}
		}

		private bool _connectionStatusVisible;

		public bool ConnectionStatusVisible
		{
			get { return _connectionStatusVisible; }
			set
			{
				if (_connectionStatusVisible == value)
				{
					return;
				}

				_connectionStatusVisible = value;
				OnPropertyChanged("ConnectionStatusVisible");
			}
		}

		private Exception _error;
		public Exception Error
		{
			get { return _error; }
			set
			{
				if (ReferenceEquals(_error, value))
				{
					return;
				}

				_error = value;
				OnPropertyChanged("Error");
			}
		}

		/// <summary>
		/// This value is derived from OutlookCalendars, whose setter raises only its own name, so
		/// its change is raised explicitly at the end of OnViewLoaded.
		/// </summary>
		public bool MultipleCalendars
		{
			get { return OutlookCalendars != null && OutlookCalendars.Count > 1; }
		}

		public AddOutlookCalendarSourceTimelineViewModel(ITimelineFactory timelineFactory, ITimelineEntityFactory timelineEntityFactory)
		{
			_timelineFactory = timelineFactory;
			_timelineEntityFactory = timelineEntityFactory;
			 
			Name = Translation.Current["CyveTor.Plugin.OutlookCalendar.Name"];
			Title = Translation.Current["CyveTor.Plugin.OutlookCalendar.Name"];
			// A new timeline defaults to 60 seconds; OnViewLoaded overwrites this value when an
			// existing timeline is being edited.
			UpdateInterval = "60";
			HelpTopic = WebTopics.HelpAddOutlookTimeline;

		}

		public override void OnViewLoaded(bool isReloaded)
		{
			base.OnViewLoaded(isReloaded);

			OutlookCalendars = OutlookCalendarImporter.GetAllCalendarFolders().Select(o =>new OutlookCalendarModelItem{OutlookCalendarFolder = o}).ToList();
			// When exactly one folder exists, it is checked up front, so the page can be finished
			// without making a selection.
			if (OutlookCalendars.Count() == 1)
				OutlookCalendars[0].IsChecked = true;

			if (State.EditedTimeline != null)
			{
				// Folders are matched to the edited timeline's stored calendars by id; a stored
				// calendar whose folder is no longer listed does not appear and is dropped on
				// save.
				OutlookCalendars.Where(o=>((OutlookCalendarTimeline)State.EditedTimeline).OutlookCalendars.Any(o1=>o1.OutlookCalendarId==o.OutlookCalendarFolder.Id)).Each(o => o.IsChecked = true);
				Title = String.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["CyveTor.Plugin.OutlookCalendar.Name"] : State.EditedTimeline.DisplayName;
				// The seconds are written back as text, for example a one-hour interval becomes
				// "3600".
				UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
			}
			OnPropertyChanged("MultipleCalendars");
		}

		/// <summary>
		/// Returns false when no calendar is checked or creation throws, and in both cases makes
		/// the connection status visible. An empty or non-numeric interval, such as "abc", is reset
		/// to "60" first, so int.Parse in CreateTimeline receives a number.
		/// </summary>
		public override bool CanMoveToNextPage()
		{
			int seconds;

			if (String.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out seconds))
			{
				UpdateInterval = "60";
			}
			
			if (CreateTimeline())
			{
				return true;
			}

			ConnectionStatusVisible = true;

			return false;
		}

		/// <summary>
		/// When editing, a calendar keeps the color already stored for it; a newly selected
		/// calendar gets the RGB default 138, 160, 188. If the edited timeline holds two entries
		/// with the same id, SingleOrDefault throws, and CreateTimeline catches that into Error.
		/// </summary>
		int GetGroupColor(string folderId)
		{
			if (State.EditedTimeline != null)
			{
				OutlookCalendar calendar = ((OutlookCalendarTimeline) State.EditedTimeline).OutlookCalendars.SingleOrDefault(o => o.OutlookCalendarId == folderId);
				if (calendar != null)
				{
					return calendar.Color;
				}
			}
			return ColorHelper.RgbValuesToColor(138, 160, 188);
		}

		private bool CreateTimeline()
		{
			try
			{
				List<OutlookCalendar> outlookCalendars = OutlookCalendars.Where(c => c.IsChecked).Select(c => new OutlookCalendar { Name = c.OutlookCalendarFolder.Name, OutlookCalendarId = c.OutlookCalendarFolder.Id, Color = GetGroupColor(c.OutlookCalendarFolder.Id)}).ToList();

				// When no calendar is checked, the method returns false without touching the
				// wizard state or Error.
				if (outlookCalendars.Count() == 0)
					return false;
				
				OutlookCalendarTimeline timeline;
				if (State.EditedTimeline == null)
				{
					// A new timeline comes from the factory registered under the timeline type
					// name and is tagged with this plugin's source type name.
					timeline = (OutlookCalendarTimeline)_timelineFactory.Create(OutlookCalendarLoaderPlugin.TimelineTypeName, OutlookCalendarLoaderPlugin.TimelineTypeName);
					timeline.SourceTypeName = OutlookCalendarLoaderPlugin.SourceTypeName;
				}
				else
				{
					timeline = (OutlookCalendarTimeline)State.EditedTimeline;
				}

				// An empty title falls back to the translated plugin name.
				timeline.DisplayName = (!String.IsNullOrEmpty(Title) ? Title : Translation.Current["CyveTor.Plugin.OutlookCalendar.Name"]);
				timeline.UpdateInterval = TimeSpan.FromSeconds(String.IsNullOrEmpty(UpdateInterval) ? 1800 : int.Parse(UpdateInterval));
				timeline.OutlookCalendars = outlookCalendars;
				timeline.SourceAddress = "";

				// Events are requested from today's midnight to tomorrow's midnight, and groups
				// and activities are created for this timeline through the entity factory. If this
				// call throws, AddTimeline or UpdateTimeline is skipped, although an edited
				// timeline's properties have already been changed above.
				OutlookCalendarImporter.GetEvents(outlookCalendars, () => _timelineEntityFactory.Create<Oblatix.CyveTor.Plugins.Groups.Group>(timeline), () => _timelineEntityFactory.Create<Oblatix.CyveTor.Plugins.Activities.Activity>(timeline), Clock.Now().Date, Clock.Now().AddDays(1).Date);

				if (State.EditedTimeline == null)
				{
					State.AddTimeline(timeline);
				}
				else
				{
					State.UpdateTimeline(timeline);
				}
				
				return true;
			}
			catch (Exception e)
			{
				Error = e;
			}

			return false;
		}

		/// <summary>
		/// Returning null here, together with IsLastPage being true, makes this page the end of the
		/// wizard.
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
