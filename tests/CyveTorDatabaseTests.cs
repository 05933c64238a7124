/*
 * Tests the plug-in that reads timelines out of a second database file built with the host's own
 * schema. The tests cover its registrations, adding a chosen timeline, loading a day, reporting
 * updates, searching, and reporting a file that cannot be opened. Each test first builds that
 * other database with NewOtherDatabase, which stores its path in _otherPath. AddAppsTimeline and
 * every add command read that field, so NewOtherDatabase must run first. A second call points
 * later adds at the new file. Commands go through Host.Execute, and the assertions match pieces of
 * the text it returns.
 */
using System.IO;
using ClientPlugins.Timelines.CyveTorDatabase;
using Oblatix.CyveTor.Common.DataAccess;
using Xunit;

namespace Backend.Tests
{
    /// <summary>
    /// Each test runs on a fresh instance, so it gets its own data folder and its own lazily
    /// created host from HostTests.
    /// </summary>
    public class CyveTorDatabaseTests : HostTests
    {
        /// <summary>
        /// Path of the most recently built other database. It is overwritten by each
        /// NewOtherDatabase call and read when building add commands and when opening the file
        /// directly.
        /// </summary>
        private string _otherPath;

        /// <summary>Another database made with the host's schema: an Applications timeline (2) with two groups, one in a folder,
        /// a group list, and activities on 2026-12-10 (day 739959) and 2026-11-10.</summary>
        private LocalDatabase NewOtherDatabase(string fileName = "Other.db")
        {
            // NewOtherDatabase runs before Host is first touched, so the data folder cannot be
            // assumed to exist yet.
            Directory.CreateDirectory(DataFolder);
            _otherPath = Path.Combine(DataFolder, fileName);
            // The inserts below hard-code TimelineId 2, folder 1 and group list 1. They rely on
            // the new file already holding exactly one timeline, listed as Tags in the add output,
            // and no folders or group lists. Activity 2 has no group but uses group list 1, whose
            // DisplayOrder puts Excel (0) before Word (1). Activity 3 is a month earlier and
            // carries 'Report' only in AdditionalData, which the search test depends on.
            var database = new LocalDatabase(_otherPath);
            database.Execute("insert into Timeline (TypeName, SourceTypeName, DisplayName) values ('CyveTor/Applications', 'CyveTor/Local', 'Apps');" +
                "insert into Folder (TimelineId, DisplayName) values (2, 'Office');" +
                "insert into [Group] (TimelineId, FolderId, DisplayName) values (2, 1, 'Word'), (2, null, 'Excel');" +
                "insert into GroupList (TimelineId) values (2);" +
                "insert into GroupListItem (GroupListId, GroupId, DisplayOrder) values (1, 1, 1), (1, 2, 0);" +
                "insert into Activity (TimelineId, GroupId, GroupListId, DisplayName, AdditionalData, StartTime, EndTime, StartLocalDate, EndLocalDate) values " +
                "(2, 1, null, 'report.docx', 'draft', '2026-12-10 09:00:00', '2026-12-10 10:30:00', 739959, 739959)," +
                "(2, null, 1, 'budget.xlsx', null, '2026-12-10 11:00:00', '2026-12-10 11:45:00', 739959, 739959)," +
                "(2, 2, null, 'old.xlsx', 'Report', '2026-11-10 08:00:00', '2026-11-10 08:30:00', 739929, 739929)");
            // The open database is returned so tests can change its rows after the timeline has
            // been added.
            return database;
        }

        /// <summary>
        /// Checks only the second listed timeline (Apps) and expects it to become host timeline 2.
        /// This holds only while the host has nothing but its own starting timeline.
        /// </summary>
        private void AddAppsTimeline()
        {
            Assert.Contains("Added timeline 2 CyveTor/Applications \"Apps\", source CyveTor/CyveTorDatabase",
                Host.Execute("add CyveTor/CyveTorDatabase Path=" + _otherPath + " Timelines[1].IsChecked=true"));
        }

        [Fact]
        public void ThePluginRegistersTheSourceTypeItsLoaderUpdaterFetcherAndWizard()
        {
            // The plugins command prints every registration, one per line.
            var output = Host.Execute("plugins");

            Assert.Contains("Source type CyveTor/CyveTorDatabase \"CyveTor.Plugin.CyveTorDatabase.Name\" order 0, help HelpAddCyveTorDatabaseTimeline, icon pack://application:,,,/ClientPlugins.Timelines.CyveTorDatabase;component/Images/CyveTorDatabase.png, description \"CyveTor.Plugin.CyveTorDatabase.Description\"", output);
            Assert.Contains("Day-view loader CyveTor/CyveTorDatabase: CyveTorDatabaseDayViewLoader\n", output);
            // The same loader class is registered both to load a day and to report updates.
            Assert.Contains("Day-view updater CyveTor/CyveTorDatabase: CyveTorDatabaseDayViewLoader\n", output);
            Assert.Contains("Activity fetcher CyveTor/CyveTorDatabase: CyveTorDatabaseActivityFetcher\n", output);
            Assert.Contains("Add-timeline wizard CyveTor/CyveTorDatabase: AddCyveTorDatabaseSourceTimelineViewModel\n", output);
        }

        [Fact]
        public void AChosenTimelineOfTheOtherDatabaseIsAddedAndItsDayLoaded()
        {
            // The returned database is not needed here: only its path in _otherPath is used.
            NewOtherDatabase();

            // Only Timelines[1] is checked, so Tags is listed but not added.
            var output = Host.Execute("add CyveTor/CyveTorDatabase Path=" + _otherPath + " Password=secret Timelines[1].IsChecked=true");
            Assert.Contains("Timelines=2 items\nTimelines[0]: Timeline=Oblatix.CyveTor.Plugins.Timelines.Timeline; DisplayName=Tags; TypeName=CyveTor/Tags; IsChecked=False\n", output);
            // The address is JSON holding the file path, with backslashes doubled for JSON, and
            // the timeline's id inside the other file. The match stops where the password value
            // starts, so the stored form of the password is not pinned down.
            Assert.Contains("Added timeline 2 CyveTor/Applications \"Apps\", source CyveTor/CyveTorDatabase, every 0 s, address {\"Path\":\"" + _otherPath.Replace("\\", "\\\\") + "\",\"TimelineId\":2,\"Password\":\"", output);
            // Edit shows the password in the same form it was given on add.
            Assert.Contains("Password=secret\n", Host.Execute("edit 2"));

            // old.xlsx is on another day and is left out. budget.xlsx has no group of its own, so
            // it shows group "" and then its group list's groups in DisplayOrder.
            Assert.Contains("Timeline 2 \"Apps\": 2 activities, timestamp 7\n" +
                            "  2026-12-10 09:00 - 2026-12-10 10:30 \"report.docx\" group \"Word\", active, data \"draft\"\n" +
                            "  2026-12-10 11:00 - 2026-12-10 11:45 \"budget.xlsx\" group \"\" groups \"Excel\", \"Word\", active\n" +
                            "  folder \"Office\"\n", Host.Execute("day 2026-12-10"));
        }

        [Fact]
        public void UpdatesReportWhatChangedAndWasDeletedSinceTheLastLoad()
        {
            var other = NewOtherDatabase();
            // Both timelines are checked, so Tags becomes timeline 2 and Apps becomes timeline 3.
            Assert.Contains("Added timeline 3 CyveTor/Applications \"Apps\"", Host.Execute("add CyveTor/CyveTorDatabase Path=" + _otherPath + " Timelines[0].IsChecked=true Timelines[1].IsChecked=true"));
            // Updates are reported relative to the last load, so the day is loaded first.
            Host.Execute("day 2026-12-10");

            // Renames activity 1 and group 1, deletes activity 2 and adds a folder, all in the
            // other file.
            other.Execute("update Activity set DisplayName = 'report-final.docx' where ActivityId = 1; delete from Activity where ActivityId = 2;" +
                          "update [Group] set DisplayName = 'MS Word' where GroupId = 1; insert into Folder (TimelineId, DisplayName) values (2, 'New')");

            var output = Host.Execute("updates 2026-12-10");
            // An untouched timeline is still reported, with empty deleted lists.
            Assert.Contains("Timeline 2 \"Tags\": updates, timestamp 11\n  deleted: activities [], groups [], group lists [], folders []\n", output);
            // The changed activity already shows the renamed group. The deleted id 2 is the
            // activity's id in the other file.
            Assert.Contains("Timeline 3 \"Apps\": updates, timestamp 11\n" +
                            "  2026-12-10 09:00 - 2026-12-10 10:30 \"report-final.docx\" group \"MS Word\", active, data \"draft\"\n" +
                            "  group \"MS Word\"\n" +
                            "  folder \"New\"\n" +
                            "  deleted: activities [2], groups [], group lists [], folders []\n", output);
            // A second call right after reports nothing again, so each updates call moves the
            // point that changes are counted from.
            Assert.Contains("Timeline 3 \"Apps\": updates, timestamp 11\n  deleted: activities [], groups [], group lists [], folders []\n", Host.Execute("updates 2026-12-10"));
        }

        [Fact]
        public void UpdatesOfTwoDatabaseFilesReachTheirOwnTimelinesWithTheirOwnTimestamps()
        {
            var first = NewOtherDatabase();
            // The first file becomes host timeline 2.
            AddAppsTimeline();
            // This call moves _otherPath to Second.db; the first file stays reachable through
            // first.
            var second = NewOtherDatabase("Second.db");
            // Changes the second file before it is added, so the two files no longer share the
            // same history.
            second.Execute("update Activity set AdditionalData = 'moved' where ActivityId = 3");
            // Adds from Second.db, which becomes host timeline 3.
            Assert.Contains("Added timeline 3 CyveTor/Applications \"Apps\"", Host.Execute("add CyveTor/CyveTorDatabase Path=" + _otherPath + " Timelines[1].IsChecked=true"));
            Host.Execute("day 2026-12-10");

            first.Execute("update Activity set DisplayName = 'first.docx' where ActivityId = 1");
            second.Execute("update Activity set DisplayName = 'second.docx' where ActivityId = 1");
            var output = Host.Execute("updates 2026-12-10");
            // Each timeline shows the name written into its own file. The two timestamps differ,
            // so each timeline follows its own file rather than a shared one.
            Assert.Contains("Timeline 2 \"Apps\": updates, timestamp 8\n  2026-12-10 09:00 - 2026-12-10 10:30 \"first.docx\"", output);
            Assert.Contains("Timeline 3 \"Apps\": updates, timestamp 9\n  2026-12-10 09:00 - 2026-12-10 10:30 \"second.docx\"", output);
        }

        [Fact]
        public void SearchFindsTheRangesActivitiesNewestFirstByNameAndWhenAskedByAdditionalData()
        {
            NewOtherDatabase();
            AddAppsTimeline();

            // The range covers all three activities, and the newest one (budget.xlsx, 11:00 on
            // 2026-12-10) comes first.
            Assert.Contains("Source CyveTor/CyveTorDatabase: 3 activities\n  2026-12-10 11:00 - 2026-12-10 11:45 \"budget.xlsx\"", Host.Execute("search 2026-11-01 2026-12-31"));
            // The name match ignores case. old.xlsx has 'Report' only in AdditionalData, so it is
            // found only when data is asked for.
            Assert.Contains("Source CyveTor/CyveTorDatabase: 1 activities\n  2026-12-10 09:00 - 2026-12-10 10:30 \"report.docx\"", Host.Execute("search 2026-11-01 2026-12-31 REPORT"));
            // With data, old.xlsx joins report.docx. budget.xlsx has null AdditionalData and no
            // match in its name.
            Assert.Contains("Source CyveTor/CyveTorDatabase: 2 activities\n  2026-12-10 09:00 - 2026-12-10 10:30 \"report.docx\" group \"Word\", active, data \"draft\"\n" +
                            "  2026-11-10 08:00 - 2026-11-10 08:30 \"old.xlsx\"", Host.Execute("search 2026-11-01 2026-12-31 REPORT data"));
            // A range after the last activity gives an empty result, not an error.
            Assert.Contains("Source CyveTor/CyveTorDatabase: 0 activities\n", Host.Execute("search 2026-12-11 2026-12-31"));
        }

        [Fact]
        public void ADatabaseThatCannotBeOpenedIsReportedAsTheErrorOfItsTimelinesOnly()
        {
            var other = NewOtherDatabase();
            AddAppsTimeline();
            // Writes a timeline row straight into the host database, pointing at a file that does
            // not exist. It gets id 3, and having no DisplayName it shows as "Applications" below.
            // @p0 is filled from the second argument.
            Host.Database.Execute("insert into Timeline (TypeName, SourceTypeName, SourceAddress) values ('CyveTor/Applications', 'CyveTor/CyveTorDatabase', @p0)",
                "{\"Path\":\"" + Path.Combine(DataFolder, "Gone.db").Replace("\\", "\\\\") + "\",\"TimelineId\":2}");
            // Changes the SQLite user_version of the other file so the reader rejects its version.
            other.Execute("pragma user_version = 7");

            var output = Host.Execute("day 2026-12-10");
            // Each timeline reports its own failure, and both still appear in the same day output.
            Assert.Contains("Timeline 2 \"Apps\": error: Invalid database version. Required 1, but is 7.\n", output);
            Assert.Contains("Timeline 3 \"Applications\": error: SQLite Error 14: 'unable to open database file'.\n", output);
            // The reader resolved from the host's services throws the version error directly when
            // opening the file.
            Assert.Throws<InvalidDatabaseVersionException>(() => Host.Services.GetInstance<CyveTorDatabaseReader>().OpenConnection(_otherPath));

            output = Host.Execute("add CyveTor/CyveTorDatabase Path=" + _otherPath);
            // With no timeline checked nothing is kept, and the version error is shown in the
            // wizard's Error field.
            Assert.EndsWith("No timeline kept\nError=Invalid database version. Required 1, but is 7.\n", output);
            other.Execute("pragma user_version = 1");
            // Once the version is restored the error clears, but nothing is kept because no
            // timeline was checked.
            Assert.EndsWith("No timeline kept\nError=\n", Host.Execute("add CyveTor/CyveTorDatabase Path=" + _otherPath));
        }
    }
}
