/*
 * Drives a wizard page for adding or editing an Exchange calendar timeline. It exposes title,
 * update interval, username and password as change-notifying properties for the view to bind. When
 * the view loads with an existing timeline in State.EditedTimeline, the page fills these fields
 * from it and decrypts the stored password. Before the wizard advances, the page defaults an
 * invalid interval and calls CreateTimeline. If that call fails, the page shows the connection
 * status and stays put. This page is the last one, so the wizard finishes here.
 */
using Oblatix.CyveTor.Client.Views;
using Oblatix.CyveTor.Common.Core;
using Oblatix.CyveTor.Common.Localization;
using Oblatix.CyveTor.Common.Servers.Repositories;
using Oblatix.CyveTor.Plugins;
using Oblatix.CyveTor.Plugins.Groups;
using Oblatix.CyveTor.Plugins.Timelines;
using Oblatix.CyveTor.Shared.Helpers;
using System;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    public partial class AddExchangeCalendarSourceTimelineViewModel : WizardModel<TimelineEditorWizardState>
    {
        /// <summary>
        /// Set once in the constructor; the encryptor turns a stored encrypted password back into
        /// text when an existing timeline is edited.
        /// </summary>
        private readonly IPasswordEncryptor _passwordEncryptor;
        private readonly ITimelineFactory _timelineFactory;
        private readonly ITimelineEntityFactory _timelineEntityFactory;

        /// <summary>
        /// Holds the interval as text in whole seconds so the view can bind it directly; it
        /// defaults to "60" and is checked only in CanMoveToNextPage.
        /// </summary>
        private string _updateInterval;
        private string _title;
        private bool _connectionStatusVisible;
        private Exception _error;
        private string _username;
        private string _password;

        public string UpdateInterval
        {
            get
            {
                return _updateInterval;
            }
            set
            {
                // Skipping equal values avoids redundant change notifications; the other setters
                // follow the same pattern.
                if (_updateInterval == value)
                {
                    return;
                }

                _updateInterval = value;
                OnPropertyChanged("UpdateInterval");
            }
        }

        public string Title
        {
            get
            {
                return _title;
            }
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

        public bool ConnectionStatusVisible
        {
            get
            {
                return _connectionStatusVisible;
            }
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

        public Exception Error
        {
            get
            {
                return _error;
            }
            set
            {
                // Exceptions are compared by reference, so a new exception with the same message
                // still raises a notification.
                if (_error == value)
                {
                    return;
                }

                _error = value;
                OnPropertyChanged("Error");
            }
        }

        public string Username
        {
            get
            {
                return _username;
            }
            set
            {
                if (_username == value)
                {
                    return;
                }

                _username = value;
                OnPropertyChanged("Username");
            }
        }

        public string Password
        {
            get
            {
                return _password;
            }
            set
            {
                if (_password == value)
                {
                    return;
                }

                _password = value;
                OnPropertyChanged("Password");
            }
        }

        public AddExchangeCalendarSourceTimelineViewModel(IPasswordEncryptor passwordEncryptor, ITimelineFactory timelineFactory, ITimelineEntityFactory timelineEntityFactory)
        {
            _passwordEncryptor = passwordEncryptor;
            _timelineFactory = timelineFactory;
            _timelineEntityFactory = timelineEntityFactory;

            // Name and Title start from the same translated text; OnViewLoaded may later replace
            // Title.
            Name = Translation.Current["CyveTor.Plugin.ExchangeCalendar.Name"];

            Title = Translation.Current["CyveTor.Plugin.ExchangeCalendar.Name"];
            UpdateInterval = "60";

            HelpTopic = Oblatix.CyveTor.Common.WebTopics.HelpAddExchangeTimeline;
        }

        public override void OnViewLoaded(bool isReloaded)
        {
            base.OnViewLoaded(isReloaded);

            if (State.EditedTimeline != null)
            {
                // An empty display name falls back to the translated plugin name, so the title is
                // never blank.
                Title = string.IsNullOrEmpty(State.EditedTimeline.DisplayName) ? Translation.Current["CyveTor.Plugin.ExchangeCalendar.Name"] : State.EditedTimeline.DisplayName;
                // A TimeSpan of 1.5 minutes gives TotalSeconds 90, shown as "90"; a fractional
                // value such as 90.5 would later fail the integer parse.
                UpdateInterval = State.EditedTimeline.UpdateInterval.TotalSeconds.ToString();
                // Both casts require the edited timeline to be an ExchangeCalendarTimeline; any
                // other type throws InvalidCastException.
                Username = ((ExchangeCalendarTimeline)State.EditedTimeline).ExchangeCalendar.Username;
                Password = _passwordEncryptor.Decrypt(((ExchangeCalendarTimeline)State.EditedTimeline).ExchangeCalendar.EncryptedPassword);
            }
        }

        public override bool CanMoveToNextPage()
        {
            int parsedInterval;
            // Empty or non-integer input, for example "abc" or "90.5", is reset to "60" before the
            // timeline is created, so a bad interval never blocks the page.
            if (string.IsNullOrEmpty(UpdateInterval) || !int.TryParse(UpdateInterval, out parsedInterval))
            {
                UpdateInterval = "60";
            }

            if (CreateTimeline())
            {
                return true;
            }

            // Reached only when CreateTimeline returns false; the status area becomes visible and
            // the wizard stays on this page.
            ConnectionStatusVisible = true;

            return false;
        }

        /// <summary>
        /// An edited timeline keeps its calendar's existing color, while a new source gets the
        /// fixed RGB 138, 160, 188.
        /// </summary>
        private int GetGroupColor()
        {
            if (State.EditedTimeline != null)
            {
                return ((ExchangeCalendarTimeline)State.EditedTimeline).ExchangeCalendar.Color;
            }
            return ColorHelper.RgbValuesToColor(138, 160, 188);
        }

        /// <summary>
        /// Returning null together with IsLastPage being true means no page follows this one.
        /// </summary>
        public override WizardModel<TimelineEditorWizardState> GetNextPage()
        {
            return null;
        }

        public override bool IsLastPage
        {
            get
            {
                return true;
            }
        }
    }
}
