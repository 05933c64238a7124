/*
 * Tests the Google Calendar plug-in: its registrations, adding a timeline for a chosen calendar
 * after signing in, loading a day, calling its fetcher directly, searching, editing the calendar
 * choice, and reporting no chosen calendar or a lost sign-in. TwoCalendars is written into the
 * service data folder as the account's two calendars. Its events are built with Event and Utc, so
 * local hours on 2026-12-10 come back in the output. The direct fetcher call checks raw start and
 * end times, colours and group ids that the text output does not show.
 */
using System;
using System.IO;
using System.Linq;
using Oblatix.CyveTor.Common;
using Xunit;

namespace Backend.Tests
{
    public class GoogleCalendarTests : HostTests
    {
        /// <summary>
        /// Work holds a timed event with location and description, two all-day events (Holiday on
        /// the 10th, Trip on the 9th), Late crossing midnight, and a weekly Standup. Home holds
        /// Dentist and a daily Gym. Standup's UTC text has -10T replaced by -03T, moving its first
        /// date to the 3rd, so its second weekly occurrence falls on the 10th. TrimEnd drops the
        /// last event's comma before the closing bracket.
        /// </summary>
        private static readonly string TwoCalendars = "{\"items\": [" +
            "{\"id\": \"work@example.com\", \"summary\": \"Work\", \"backgroundColor\": \"#3366cc\", \"events\": [" +
            Event("e1", "Review", 9, 10, "\"location\": \"Room 1\", \"description\": \"Quarterly\", ") +
            "{\"id\": \"e2\", \"summary\": \"Holiday\", \"start\": {\"date\": \"2026-12-10\"}, \"end\": {\"date\": \"2026-12-11\"}}," +
            "{\"id\": \"e3\", \"summary\": \"Trip\", \"start\": {\"date\": \"2026-12-09\"}, \"end\": {\"date\": \"2026-12-10\"}}," +
            "{\"id\": \"e4\", \"summary\": \"Late\", \"start\": {\"dateTime\": \"" + Utc(23) + "\"}, \"end\": {\"dateTime\": \"" + Utc(1, 11) + "\"}}," +
            Event("e5", "Standup", 8, 9, "\"recurrence\": [\"RRULE:FREQ=WEEKLY;COUNT=2\"], ").Replace("-10T", "-03T").TrimEnd(',') + "]}," +
            "{\"id\": \"home@example.com\", \"summary\": \"Home\", \"backgroundColor\": \"#ff0000\", \"events\": [" + Event("h1", "Dentist", 15, 16, "") +
            Event("h2", "Gym", 18, 19, "\"recurrence\": [\"RRULE:FREQ=DAILY;COUNT=260\"], ").TrimEnd(',') + "]}]}";

        /// <summary>
        /// Builds a timed event on the 10th from startHour to endHour. more is inserted before
        /// start and must end with ", " when not empty. The result ends with a comma so events can
        /// be joined one after another.
        /// </summary>
        private static string Event(string id, string summary, int startHour, int endHour, string more)
        {
            return "{\"id\": \"" + id + "\", \"summary\": \"" + summary + "\", " + more +
                   "\"start\": {\"dateTime\": \"" + Utc(startHour) + "\"}, \"end\": {\"dateTime\": \"" + Utc(endHour) + "\"}},";
        }

        [Fact]
        public void ThePluginRegistersItsTimelineAndSourceTypes()
        {
            var output = Host.Execute("plugins");

            Assert.Contains("Timeline type CyveTor/GoogleCalendar \"CyveTor.Plugin.GoogleCalendar.Name\" from ClientPlugins.Timelines.GoogleCalendar, multiple instances\n", output);
            Assert.Contains("Entity factories CyveTor/GoogleCalendar: GenericSingleGroupActivity\n", output);
            Assert.Contains("Source type CyveTor/GoogleCalendar \"CyveTor.Plugin.GoogleCalendar.Name\" order 5, help HelpAddGoogleTimeline, icon pack://application:,,,/ClientPlugins.Timelines.GoogleCalendar;component/Images/GoogleCalendar.png, description \"CyveTor.Plugin.GoogleCalendar.Description\"\n", output);
            Assert.Contains("Day-view loader CyveTor/GoogleCalendar: GoogleCalendarDayViewLoader\n", output);
            Assert.Contains("Activity fetcher CyveTor/GoogleCalendar: GoogleCalendarActivityFetcher\n", output);
            Assert.Contains("Add-timeline wizard CyveTor/GoogleCalendar: AddGoogleCalendarTimelineViewModel\n", output);
            // A created timeline of this type reports the generic group type as its generic type
            // name.
            Assert.Equal("CyveTor/Generic/Group", Host.TimelineTypes.Create("CyveTor/GoogleCalendar", null).GenericTypeName);
        }

        [Fact]
        public void ASignedInAccountsChosenCalendarIsAddedLoadedSearchedAndEdited()
        {
            WriteServiceData("GoogleCalendar.json", TwoCalendars);
            // !AuthorizeCommand signs in before the calendar list is filled. Only the Work
            // calendar is checked.
            var output = Host.Execute("add CyveTor/GoogleCalendar !AuthorizeCommand CalendarList[0].IsChecked=true Title=Job");
            Assert.Contains("CalendarList[0]: Id=work@example.com; Name=Work; IsChecked=True\nCalendarList[1]: Id=home@example.com; Name=Home; IsChecked=False\n", output);
            // The default interval here is 600 s.
            Assert.Contains("Added timeline 2 CyveTor/GoogleCalendar \"Job\", source CyveTor/GoogleCalendar, every 600 s, address , text data", output);
            // The chosen calendar ids are stored in the timeline's text data.
            Assert.Contains("<CalendarsToShow><string>work@example.com</string></CalendarsToShow>", output);

            // Trip ended at the start of the 10th and is left out, and Home is not checked.
            // Standup appears through its second weekly occurrence. Review's data holds its
            // description. The lines follow the calendar's event order, not start order.
            Assert.Contains("Timeline 2 \"Job\": 4 activities\n" +
                            "  2026-12-10 09:00 - 2026-12-10 10:00 \"Review (Room 1)\" group \"Work\", active, data \"Quarterly\"\n" +
                            "  2026-12-10 00:00 - 2026-12-11 00:00 \"Holiday\" group \"Work\", inactive\n" +
                            "  2026-12-10 23:00 - 2026-12-11 00:00 \"Late\" group \"Work\", active\n" +
                            "  2026-12-10 08:00 - 2026-12-10 09:00 \"Standup\" group \"Work\", active\n", Host.Execute("day 2026-12-10"));
            var timeline = Host.Timelines.GetAll().Single(t => t.TimelineId == 2);
            var day = new DateTime(2026, 12, 10).AsStartDate();
            // Calls the fetcher directly over day - 7 to day + 1, which covers both Standup
            // occurrences and Trip on the 9th.
            var found = Host.SourceTypes.ActivityFetchers["CyveTor/GoogleCalendar"].Enumerate(new[] { timeline }, day - 7, day + 1, null, false).ToList();
            Assert.Equal(new[] { "Review (Room 1)", "Holiday", "Trip", "Late", "Standup", "Standup" }, found.Select(a => a.DisplayName));
            // A date-only event starts and ends at local midnights.
            Assert.Equal(new[] { new DateTime(2026, 12, 10), new DateTime(2026, 12, 11) }, new[] { found[1].StartTime, found[1].EndTime });
            // found[4] is the first Standup occurrence, on the 3rd at 8:00.
            Assert.Equal(new DateTime(2026, 12, 3, 8, 0, 0), found[4].StartTime);
            // The fetcher keeps Late's real end, 1:00 on the 11th, which is inside this range.
            Assert.Equal(new DateTime(2026, 12, 11, 1, 0, 0), found[3].EndTime);
            // The hex backgroundColor #3366cc becomes the group colour 0x3366cc.
            Assert.Equal(0x3366cc, found[0].Group.Color);
            Assert.Equal("work@example.com", found[0].Group.SourceId);
            Assert.Contains("Source CyveTor/GoogleCalendar: 1 activities\n  2026-12-10 09:00 - 2026-12-10 10:00 \"Review (Room 1)\"", Host.Execute("search 2026-12-01 2026-12-31 review"));
            // Quarterly is only in the description, so without data it is not found.
            Assert.Contains("Source CyveTor/GoogleCalendar: 0 activities\n", Host.Execute("search 2026-12-01 2026-12-31 quarterly"));
            Assert.Contains("Source CyveTor/GoogleCalendar: 1 activities\n  2026-12-10 09:00 - 2026-12-10 10:00 \"Review (Room 1)\"", Host.Execute("search 2026-12-01 2026-12-31 quarterly data"));

            output = Host.Execute("edit 2 CalendarList[1].IsChecked=true");
            // Edit lists the choice as stored before applying the new check.
            Assert.Contains("CalendarList[0]: Id=work@example.com; Name=Work; IsChecked=True\nCalendarList[1]: Id=home@example.com; Name=Home; IsChecked=False\n", output);
            Assert.Contains("<CalendarsToShow><string>work@example.com</string><string>home@example.com</string></CalendarsToShow>", output);
            Assert.Contains("  2026-12-10 15:00 - 2026-12-10 16:00 \"Dentist\" group \"Home\", active\n", Host.Execute("day 2026-12-10"));
            // All 260 daily Gym occurrences fall between the 10th and the end of 2027.
            Assert.Contains("Source CyveTor/GoogleCalendar: 260 activities\n", Host.Execute("search 2026-12-01 2027-12-31 gym"));
        }

        [Fact]
        public void NoCalendarCheckedAndAForgottenTokenAreReported()
        {
            WriteServiceData("GoogleCalendar.json", TwoCalendars);
            // With no calendar checked, the add stops with a message key and
            // ConnectionSuccessful=False.
            Assert.EndsWith("No timeline kept\nConnectionStatusVisible=True\nError=Message/GoogleCalendarSelectMinOneCalendar\nConnectionSuccessful=False\n",
                Host.Execute("add CyveTor/GoogleCalendar !AuthorizeCommand"));
            Host.Execute("add CyveTor/GoogleCalendar !AuthorizeCommand CalendarList[1].IsChecked=true");
            // The host's own timeline plus the Home timeline.
            Assert.Equal(2, Host.Timelines.GetAll().Count());

            // Deleting the plug-in's folder under the data folder removes what it kept from the
            // sign-in.
            Directory.Delete(Path.Combine(DataFolder, "Plugins", "ClientPlugins.Timelines.GoogleCalendar"), true);
            // Without a sign-in the display name shows as a label key, and the day reports the
            // error.
            Assert.Contains("Timeline 2 \"Label/GoogleCalendar\": error: Not signed in to Google: add the timeline again\n", Host.Execute("day 2026-12-10"));
            var output = Host.Execute("edit 2");
            Assert.Contains("Error=Not signed in to Google: add the timeline again\n", output);
            // Edit shows the same error, and its output ends the same way as an add with no
            // calendar checked.
            Assert.EndsWith("No timeline kept\nConnectionStatusVisible=True\nError=Message/GoogleCalendarSelectMinOneCalendar\nConnectionSuccessful=False\n", output);
        }
    }
}
