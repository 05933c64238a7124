/*
 * Tests the Exchange calendar plug-in: its registrations, adding a mailbox timeline with
 * credentials, editing it, loading a day, searching, and rejecting bad credentials. WriteMailbox
 * writes the mailbox into the service data folder before each test that needs it. Times are built
 * with Utc, so the printed local hours match the hours passed in. Day and search output show how
 * items crossing midnight or spanning whole days are cut to the range asked for.
 */
using System.Linq;
using Xunit;

namespace Backend.Tests
{
    public class ExchangeCalendarTests : HostTests
    {
        /// <summary>
        /// Four items: Review 9:00–11:00 with a location and two categories, Holiday all day on the
        /// 10th, Late from 23:00 into 1:00 on the 11th, and Trip all day from the 14th to the 16th.
        /// Utc(0, 11) is local midnight starting the 11th.
        /// </summary>
        private static void WriteMailbox()
        {
            WriteServiceData("Exchange.xml", "<Mailbox User=\"me@example.com\" Password=\"secret\">" +
                "<CalendarItem><ItemId Id=\"1\" /><Subject>Review</Subject><Categories><String>Work</String><String>Team</String></Categories>" +
                "<Start>" + Utc(9) + "</Start><End>" + Utc(11) + "</End><Location>Room 1</Location></CalendarItem>" +
                "<CalendarItem><ItemId Id=\"2\" /><Subject>Holiday</Subject><IsAllDayEvent>true</IsAllDayEvent>" +
                "<Start>" + Utc(0) + "</Start><End>" + Utc(0, 11) + "</End></CalendarItem>" +
                "<CalendarItem><ItemId Id=\"3\" /><Subject>Late</Subject><Start>" + Utc(23) + "</Start><End>" + Utc(1, 11) + "</End></CalendarItem>" +
                "<CalendarItem><ItemId Id=\"4\" /><Subject>Trip</Subject><IsAllDayEvent>true</IsAllDayEvent>" +
                "<Start>" + Utc(0, 14) + "</Start><End>" + Utc(0, 16) + "</End></CalendarItem>" +
                "</Mailbox>");
        }

        [Fact]
        public void ThePluginRegistersItsTimelineAndSourceTypes()
        {
            var output = Host.Execute("plugins");

            Assert.Contains("Timeline type CyveTor/ExchangeCalendar \"CyveTor.Plugin.ExchangeCalendar.Name\" from ClientPlugins.Timelines.ExchangeCalendar, multiple instances\n", output);
            Assert.Contains("Entity factories CyveTor/ExchangeCalendar: GenericSingleGroupActivity\n", output);
            Assert.Contains("Source type CyveTor/ExchangeCalendar \"CyveTor.Plugin.ExchangeCalendar.Name\" order 4, help HelpAddExchangeTimeline, icon pack://application:,,,/ClientPlugins.Timelines.ExchangeCalendar;component/Images/Office365.png, description \"CyveTor.Plugin.ExchangeCalendar.Description\"\n", output);
            Assert.Contains("Day-view loader CyveTor/ExchangeCalendar: ExchangeCalendarDayViewLoader\n", output);
            Assert.Contains("Activity fetcher CyveTor/ExchangeCalendar: ExchangeCalendarActivityFetcher\n", output);
            Assert.Contains("Add-timeline wizard CyveTor/ExchangeCalendar: AddExchangeCalendarSourceTimelineViewModel\n", output);
            // Besides the source registrations, the timeline type must also have a factory.
            Assert.Contains("CyveTor/ExchangeCalendar", Host.TimelineTypes.TimelineFactories.Keys);
        }

        [Fact]
        public void AMailboxTimelineIsAddedEditedLoadedAndSearched()
        {
            WriteMailbox();
            // UpdateInterval=x is not a number, and the timeline is still added with a 60 s
            // interval. The settings go into text data and the address stays empty.
            Assert.Contains("Added timeline 2 CyveTor/ExchangeCalendar \"Work\", source CyveTor/ExchangeCalendar, every 60 s, address , text data",
                Host.Execute("add CyveTor/ExchangeCalendar Username=me@example.com Password=secret Title=Work UpdateInterval=x"));
            // Replaces the stored colour so the edit below can show that the stored value, not a
            // fresh default, is kept.
            Host.Database.Execute("update Timeline set TextData = replace(TextData, '<Color>9085116</Color>', '<Color>255</Color>') where TimelineId = 2");

            var output = Host.Execute("edit 2 Title= UpdateInterval=120");
            // Edit prints the current values before applying the new ones, so the old interval and
            // title appear here.
            Assert.StartsWith("UpdateInterval=60\nTitle=Work\nConnectionStatusVisible=False\nError=\nUsername=me@example.com\nPassword=secret\n", output);
            // A blank title makes the display name fall back to the plug-in's name key, and the
            // new interval is applied.
            Assert.Contains("Updated timeline 2 CyveTor/ExchangeCalendar \"CyveTor.Plugin.ExchangeCalendar.Name\", source CyveTor/ExchangeCalendar, every 120 s", output);
            Assert.Contains("<Color>255</Color><Username>me@example.com</Username>", output);

            // Trip falls on other days and is left out. All-day Holiday is inactive, and Late is
            // cut at midnight. The location and categories are added to Review's name, while the
            // data keeps the bare subject. Lines come in start order, not mailbox order.
            Assert.Contains("Timeline 2 \"CyveTor.Plugin.ExchangeCalendar.Name\": 3 activities\n" +
                            "  2026-12-10 00:00 - 2026-12-11 00:00 \"Holiday\" group \"Exchange\", inactive, data \"Holiday\"\n" +
                            "  2026-12-10 09:00 - 2026-12-10 11:00 \"Review (Room 1) [Work, Team]\" group \"Exchange\", active, data \"Review\"\n" +
                            "  2026-12-10 23:00 - 2026-12-11 00:00 \"Late\" group \"Exchange\", active, data \"Late\"\n", Host.Execute("day 2026-12-10"));
            // Searching only the 11th returns Late's remaining hour, from midnight to 1:00.
            Assert.Contains("Source CyveTor/ExchangeCalendar: 1 activities\n  2026-12-11 00:00 - 2026-12-11 01:00 \"Late\"", Host.Execute("search 2026-12-11 2026-12-11"));
            // The whole month finds all four items, including Trip.
            Assert.Contains("Source CyveTor/ExchangeCalendar: 4 activities\n  2026-12-10 00:00 - 2026-12-11 00:00 \"Holiday\" group \"Exchange\", inactive, data \"Holiday\"\n" +
                            "  2026-12-10 09:00 - 2026-12-10 11:00 \"Review", Host.Execute("search 2026-12-01 2026-12-31"));
            // Trip runs from the 14th to the 16th, but only the day inside the range, from the
            // 15th to the 16th, is returned.
            Assert.Contains("Source CyveTor/ExchangeCalendar: 1 activities\n  2026-12-15 00:00 - 2026-12-16 00:00 \"Trip\" group \"Exchange\", inactive", Host.Execute("search 2026-12-15 2026-12-20"));
            // room matches the location text in Review's name without regard to case.
            Assert.Contains("Source CyveTor/ExchangeCalendar: 1 activities\n  2026-12-10 09:00 - 2026-12-10 11:00 \"Review", Host.Execute("search 2026-12-01 2026-12-31 room"));
            // Asking for data still finds nothing when no item holds the text.
            Assert.Contains("Source CyveTor/ExchangeCalendar: 0 activities\n", Host.Execute("search 2026-12-01 2026-12-31 zzz data"));
        }

        [Fact]
        public void AWrongPasswordOrUserAddsNothingAndShowsTheError()
        {
            WriteMailbox();
            // Neither timeline is kept. The service's error text, with its CRLF line breaks, is
            // shown in the Error field.
            Assert.Contains("No timeline kept\nConnectionStatusVisible=True\nError=Error:\r\nErrorAccessDenied\r\nThe user name or password is incorrect.",
                Host.Execute("add CyveTor/ExchangeCalendar Username=me@example.com Password=wrong"));
            Assert.Contains("Error=Error:\r\nErrorAccessDenied", Host.Execute("add CyveTor/ExchangeCalendar Username=you@example.com Password=secret"));
            // Only the host's own starting timeline is left.
            Assert.Single(Host.Timelines.GetAll());
        }
    }
}
