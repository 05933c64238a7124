/*
 * A wizard page that lets the user pick local timelines from another CyveTor database file.
 * Setting Path or Password opens the database at once through the reader and refills Timelines, or
 * records the exception in Error. OnViewLoaded fills these from the edited timeline's source
 * address and checks its timeline. CanMoveToNextPage turns every checked item into a timeline in
 * the wizard state, reusing the edited timeline for the first, and IsLastPage makes this the only
 * page.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Oblatix.CyveTor.Client.Views;
using Oblatix.CyveTor.Common;
using Oblatix.CyveTor.Common.Core;
using Oblatix.CyveTor.Common.Localization;
using Oblatix.CyveTor.Common.Servers.Repositories;
using Oblatix.CyveTor.Plugins.Timelines;

namespace ClientPlugins.Timelines.CyveTorDatabase.Wizard
{
	public class AddCyveTorDatabaseSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
	{
		private readonly CyveTorDatabaseReader _databaseReader;
		private readonly ITimelineFactory _timelineFactory;
		private readonly IPasswordEncryptor _passwordEncryptor;

		private string _path;
		public string Path
		{
			get { return _path; }
			set
			{
				// Setting the same value again neither notifies nor reopens the database; any real
				// change reopens it with the current password.
				if (_path == value)
					return;

				_path = value;
				OnPropertyChanged("Path");
				OnDatabaseChanged();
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
				OnDatabaseChanged();
			}
		}

		/// <summary>
		/// Starts as an empty list so that CanMoveToNextPage and OnViewLoaded can query it before
		/// any database has been opened.
		/// </summary>
		private List<CyveTorDatabaseTimelineItem> _timelines = new List<CyveTorDatabaseTimelineItem>();
		public List<CyveTorDatabaseTimelineItem> Timelines
		{
			get { return _timelines; }
			set
			{
				// Compares references, so a new list raises the change even when it holds the same
				// items; OnDatabaseChanged always assigns fresh lists.
				if (ReferenceEquals(_timelines, value))
					return;

				_timelines = value;
				OnPropertyChanged("Timelines");
			}
		}

		private Exception _error;
		public Exception Error
		{
			get { return _error; }
			set
			{
				if (ReferenceEquals(_error, value))
					return;

				_error = value;
				OnPropertyChanged("Error");
			}
		}

		public AddCyveTorDatabaseSourceTimelineViewModel(CyveTorDatabaseReader databaseReader, ITimelineFactory timelineFactory, IPasswordEncryptor passwordEncryptor)
		{
			_databaseReader = databaseReader;
			_timelineFactory = timelineFactory;
			_passwordEncryptor = passwordEncryptor;
			Name = Translation.Current[CyveTorDatabaseLoaderPlugin.TranslationKeyCyveTorDatabase];
			HelpTopic = WebTopics.HelpAddCyveTorDatabaseTimeline;
		}

		public override void OnViewLoaded(bool isReloaded)
		{
			base.OnViewLoaded(isReloaded);

			if (State.EditedTimeline != null)
			{
				var timelineInfo = CyveTorDatabaseTimelineInfo.Parse(State.EditedTimeline.SourceAddress, _passwordEncryptor);
				// Password is set before Path. When the Path setter then opens the database, it
				// already has the right password. In the reverse order the first open would use
				// the previous password and could leave an error.
				Password = timelineInfo.Database.Password;
				Path = timelineInfo.Database.Path;
				// This relies on the Path setter having loaded Timelines synchronously. If the
				// database failed to open, Timelines is empty and nothing gets checked.
				foreach (var item in Timelines.Where(t => t.Timeline.TimelineId == timelineInfo.TimelineId))
					item.IsChecked = true;
			}
		}

		/// <summary>
		/// Lists the local timelines of the database at the path; a database that can't be opened shows its error.
		/// </summary>
		private void OnDatabaseChanged()
		{
			// Clearing first means an empty path, or a failed open, leaves neither the previous
			// list nor the previous error behind.
			Error = null;
			Timelines = new List<CyveTorDatabaseTimelineItem>();
			if (string.IsNullOrEmpty(Path))
				return;

			try
			{
				using (var connection = _databaseReader.OpenConnection(Path, Password))
				{
					Timelines = _databaseReader.GetLocalTimelines(connection).Select(t => new CyveTorDatabaseTimelineItem(t)).ToList();
					connection.Close();
				}
			}
			catch (Exception e)
			{
				// Any failure, such as a wrong password or an unreadable file, ends up here.
				// Timelines keeps the empty list assigned above, because it is replaced only after
				// GetLocalTimelines returns.
				Error = e;
			}
		}

		public override bool CanMoveToNextPage()
		{
			var chosenTimelines = Timelines.Where(t => t.IsChecked).Select(t => t.Timeline).ToList();
			if (chosenTimelines.Count == 0)
				return false;

			foreach (var chosenTimeline in chosenTimelines)
			{
				// While editing, the edited timeline takes over the first checked item and is
				// updated in place, and each further checked item becomes a new timeline. Example:
				// editing with items 2 and 5 checked points the edited timeline at 2 and adds a
				// new timeline for 5.
				var isEdited = State.EditedTimeline != null && chosenTimeline == chosenTimelines[0];
				// New timelines take the chosen timeline's type names, so each copy has the same
				// kind as its source.
				var timeline = isEdited ? State.EditedTimeline : _timelineFactory.Create(chosenTimeline.TypeName, chosenTimeline.GenericTypeName);
				timeline.SourceTypeName = CyveTorDatabaseLoaderPlugin.SourceTypeName;
				timeline.DisplayName = chosenTimeline.DisplayName;
				// Each address carries the page's current Path and Password, with the password
				// encrypted by ToSourceAddress.
				timeline.SourceAddress = new CyveTorDatabaseTimelineInfo(new CyveTorDatabaseInfo(Path, Password), chosenTimeline.TimelineId).ToSourceAddress(_passwordEncryptor);

				if (isEdited)
					State.UpdateTimeline(timeline);
				else
					State.AddTimeline(timeline);
			}
			return true;
		}

		public override WizardModel<TimelineEditorWizardState> GetNextPage()
		{
			return null;
		}

		public override bool IsLastPage
		{
			get { return true; }
		}
	}

	/// <summary>
	/// A local timeline of the database to choose.
	/// </summary>
	public class CyveTorDatabaseTimelineItem
	{
		public CyveTorDatabaseTimelineItem(Timeline timeline)
		{
			Timeline = timeline;
		}

		public Timeline Timeline { get; private set; }
		public string DisplayName { get { return Timeline.DisplayName; } }
		public string TypeName { get { return Timeline.TypeName; } }
		public bool IsChecked { get; set; }
	}
}
