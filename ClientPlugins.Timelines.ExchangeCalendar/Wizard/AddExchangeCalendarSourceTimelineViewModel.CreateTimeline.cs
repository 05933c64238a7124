/*
 * Builds a new Exchange calendar timeline from the wizard's fields, or updates the one being
 * edited, and stores it in the wizard state. Before anything is stored it fetches today's events
 * with the new settings and discards them. A failing fetch, or any other exception, therefore
 * leaves the state unchanged, sets Error and returns false.
 */
using Oblatix.CyveTor.Common.Localization;
using Oblatix.CyveTor.Plugins.Activities;
using Oblatix.CyveTor.Plugins.Groups;
using Oblatix.CyveTor.Shared.Helpers;
using System;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    public partial class AddExchangeCalendarSourceTimelineViewModel
    {
        private bool CreateTimeline()
        {
            try
            {
                var timeline = (ExchangeCalendarTimeline)State.EditedTimeline
                    ?? (ExchangeCalendarTimeline)_timelineFactory.Create(ExchangeCalendarLoaderPluginConstants.TimelineTypeName, "CyveTor/Generic/Group");
                // An empty or null Title falls back to the translated plug-in name, which then
                // serves as both the calendar's and the timeline's name.
                var displayName = !string.IsNullOrEmpty(Title) ? Title : Translation.Current["CyveTor.Plugin.ExchangeCalendar.Name"];
                var exchangeCalendar = new ExchangeCalendar
                {
                    Name = displayName,
                    Username = Username,
                    EncryptedPassword = _passwordEncryptor.Encrypt(Password),
                    Color = GetGroupColor()
                };

                // The window runs from midnight today to midnight tomorrow. Decrypt is passed
                // along because the calendar holds only the encrypted password.
                ExchangeCalendarImporter.GetEvents(exchangeCalendar, () => _timelineEntityFactory.Create<Group>(timeline), () => _timelineEntityFactory.Create<Activity>(timeline), Clock.Now().Date, Clock.Now().AddDays(1).Date, _passwordEncryptor.Decrypt);

                timeline.ExchangeCalendar = exchangeCalendar;
                timeline.DisplayName = displayName;
                // UpdateInterval is text in seconds, so "300" gives five minutes. Text that is not
                // a whole number throws, and the catch below turns that into Error.
                timeline.UpdateInterval = TimeSpan.FromSeconds(int.Parse(UpdateInterval));
                timeline.SourceTypeName = ExchangeCalendarLoaderPluginConstants.SourceTypeName;
                // The source address stays empty; the connection settings travel in the
                // ExchangeCalendar property instead.
                timeline.SourceAddress = "";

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
    }
}
