/*
 * Tests the Outlook calendar plug-in: its registrations, adding a timeline for chosen calendar
 * folders, loading a day, searching, editing the folder choice while keeping each folder's colour,
 * and reporting a folder that has gone. TwoCalendars describes a store folder holding a mail
 * folder, a calendar folder and a calendar folder nested inside it. Appointment times are written
 * as local times, so they print unchanged. Each test writes its folder tree into the service data
 * folder before adding a timeline.
 */
using Xunit;

namespace Backend.Tests
{
    public class OutlookCalendarTests : HostTests
    {
        /// <summary>
        /// Only folders whose DefaultItemType is olAppointmentItem are offered, so Inbox is skipped
        /// and the nested Team folder is listed. Calendar holds a timed Standup with a location, an
        /// all-day Trip and Night crossing midnight. Team holds only Retro.
        /// </summary>
        private const string TwoCalendars = "<Outlook><Folder EntryID=\"s1\" Name=\"me\" DefaultItemType=\"olMailItem\">" +
            "<Folder EntryID=\"f1\" Name=\"Inbox\" DefaultItemType=\"olMailItem\" />" +
            "<Folder EntryID=\"c1\" Name=\"Calendar\" DefaultItemType=\"olAppointmentItem\">" +
            "<Appointment EntryID=\"a1\" Subject=\"Standup\" Location=\"Room 2\" Start=\"2026-12-10T09:00:00\" End=\"2026-12-10T09:15:00\" />" +
            "<Appointment EntryID=\"a2\" Subject=\"Trip\" AllDayEvent=\"true\" Start=\"2026-12-10T00:00:00\" End=\"2026-12-11T00:00:00\" />" +
            "<Appointment EntryID=\"a3\" Subject=\"Night\" Start=\"2026-12-10T23:00:00\" End=\"2026-12-11T01:00:00\" />" +
            "<Folder EntryID=\"c2\" Name=\"Team\" DefaultItemType=\"olAppointmentItem\">" +
            "<Appointment EntryID=\"a4\" Subject=\"Retro\" Start=\"2026-12-10T15:00:00\" End=\"2026-12-10T16:00:00\" /></Folder>" +
            "</Folder></Folder></Outlook>";

        [Fact]
        public void ThePluginRegistersItsTimelineAndSourceTypes()
        {
            var output = Host.Execute("plugins");

            Assert.Contains("Timeline type CyveTor/OutlookCalendar \"CyveTor.Plugin.OutlookCalendar.Name\" from ClientPlugins.Timelines.OutlookCalendar, multiple instances\n", output);
            Assert.Contains("Entity factories CyveTor/OutlookCalendar: GenericSingleGroupActivity\n", output);
            Assert.Contains("Source type CyveTor/OutlookCalendar \"CyveTor.Plugin.OutlookCalendar.Name\" order 4, help HelpAddOutlookTimeline, icon pack://application:,,,/ClientPlugins.Timelines.OutlookCalendar;component/Images/OutlookSource.png, description \"CyveTor.Plugin.OutlookCalendar.Description\"\n", output);
            Assert.Contains("Day-view loader CyveTor/OutlookCalendar: OutlookCalendarDayViewLoader\n", output);
            Assert.Contains("Activity fetcher CyveTor/OutlookCalendar: OutlookCalendarActivityFetcher\n", output);
            Assert.Contains("Add-timeline wizard CyveTor/OutlookCalendar: AddOutlookCalendarSourceTimelineViewModel\n", output);
            // Besides the source registrations, the timeline type must also have a factory.
            Assert.Contains("CyveTor/OutlookCalendar", Host.TimelineTypes.TimelineFactories.Keys);
        }

        [Fact]
        public void AChosenCalendarIsAddedLoadedSearchedAndEditedKeepingItsColour()
        {
            WriteServiceData("Outlook.xml", TwoCalendars);
            // Checks the first calendar folder only.
            var output = Host.Execute("add CyveTor/OutlookCalendar OutlookCalendars[0].IsChecked=true Title=Mine");
            // The list is printed before the given values are applied, so both folders still show
            // unchecked.
            Assert.Contains("OutlookCalendars=2 items\nOutlookCalendars[0]: IsChecked=False; OutlookCalendarFolder={Id=c1; Name=Calendar}\n" +
                            "OutlookCalendars[1]: IsChecked=False; OutlookCalendarFolder={Id=c2; Name=Team}\n", output);
            // The default interval here is 60 s. The folder choice is kept in text data, and the
            // address stays empty.
            Assert.Contains("Added timeline 2 CyveTor/OutlookCalendar \"Mine\", source CyveTor/OutlookCalendar, every 60 s, address , text data", output);

            // Team is not checked, so Retro is missing. Standup's name gets its location, Trip is
            // inactive, and Night is cut at midnight.
            Assert.Contains("Timeline 2 \"Mine\": 3 activities\n" +
                            "  2026-12-10 09:00 - 2026-12-10 09:15 \"Standup (Room 2)\" group \"Calendar\", active\n" +
                            "  2026-12-10 00:00 - 2026-12-11 00:00 \"Trip\" group \"Calendar\", inactive\n" +
                            "  2026-12-10 23:00 - 2026-12-11 00:00 \"Night\" group \"Calendar\", active\n", Host.Execute("day 2026-12-10"));
            // Searching only the 11th returns Night's last hour.
            Assert.Contains("Source CyveTor/OutlookCalendar: 1 activities\n  2026-12-11 00:00 - 2026-12-11 01:00 \"Night\" group \"Calendar\", active\n",
                Host.Execute("search 2026-12-11 2026-12-11"));
            output = Host.Execute("search 2026-12-01 2026-12-31");
            // Over the whole month, the checked folder's three appointments are found.
            Assert.Contains("Source CyveTor/OutlookCalendar: 3 activities\n", output);
            Assert.Contains("  2026-12-10 00:00 - 2026-12-11 00:00 \"Trip\" group \"Calendar\", inactive\n", output);
            Assert.Contains("Source CyveTor/OutlookCalendar: 1 activities\n  2026-12-10 09:00 - 2026-12-10 09:15 \"Standup (Room 2)\"", Host.Execute("search 2026-12-01 2026-12-31 standup"));
            // Text that matches nothing gives an empty result.
            Assert.Contains("Source CyveTor/OutlookCalendar: 0 activities\n", Host.Execute("search 2026-12-01 2026-12-31 zzz"));

            // Replaces the stored colour of the first folder so the edit can show it is kept.
            Host.Database.Execute("update Timeline set TextData = replace(TextData, '<Color>9085116</Color>', '<Color>255</Color>') where TimelineId = 2");
            output = Host.Execute("edit 2 OutlookCalendars[1].IsChecked=true");
            // Edit lists the stored choice before applying the new check.
            Assert.Contains("OutlookCalendars[0]: IsChecked=True; OutlookCalendarFolder={Id=c1; Name=Calendar}\nOutlookCalendars[1]: IsChecked=False;", output);
            // Calendar keeps the changed colour, and the newly checked Team gets the value the
            // first folder had before the change.
            Assert.Contains("<OutlookCalendar><Name>Calendar</Name><Color>255</Color><OutlookCalendarId>c1</OutlookCalendarId></OutlookCalendar>" +
                            "<OutlookCalendar><Name>Team</Name><Color>9085116</Color><OutlookCalendarId>c2</OutlookCalendarId></OutlookCalendar>", output);
            // Retro now loads, grouped under its own folder's name.
            Assert.Contains("  2026-12-10 15:00 - 2026-12-10 16:00 \"Retro\" group \"Team\", active\n", Host.Execute("day 2026-12-10"));
        }

        [Fact]
        public void ASingleCalendarComesCheckedAndNoneCheckedAddsNothing()
        {
            // A tree with one calendar folder and nothing else.
            WriteServiceData("Outlook.xml", "<Outlook><Folder EntryID=\"c1\" Name=\"Calendar\" DefaultItemType=\"olAppointmentItem\" /></Outlook>");
            // A sole folder comes checked, so a plain add keeps a timeline.
            Assert.Contains("Added timeline 2 CyveTor/OutlookCalendar", Host.Execute("add CyveTor/OutlookCalendar"));
            // Unchecking it explicitly keeps nothing, and no error text is shown.
            Assert.EndsWith("No timeline kept\nConnectionStatusVisible=True\nError=\n", Host.Execute("add CyveTor/OutlookCalendar OutlookCalendars[0].IsChecked=false"));

            WriteServiceData("Outlook.xml", "<Outlook />");
            // Once the folder is gone from the data, the day reports its id as not found. With no
            // title given, the name shows as the plug-in's name key.
            Assert.Contains("Timeline 2 \"CyveTor.Plugin.OutlookCalendar.Name\": error: The Outlook folder c1 was not found.\n", Host.Execute("day 2026-12-10"));
        }
    }
}
