/*
 * These tests add, edit and read web timelines through host commands, using a loopback server that
 * logs each requested path and query. One test checks that the request carries a date range and
 * that the password is stored in a changed form. Another checks that an address saved as a plain
 * URL is still read. The last checks that failed connections keep no timeline and report the error
 * text.
 */
using System.Collections.Generic;
using System.Linq;
using Xunit;

namespace Backend.Tests
{
    public class WebSourceTests : HostTests
    {
        /// <summary>
        /// Path and query of every request the loopback server received, in arrival order.
        /// </summary>
        private readonly List<string> _requests = new List<string>();

        private LoopbackServer NewTimelineServer()
        {
            return new LoopbackServer(context =>
            {
                _requests.Add(context.Request.Url.PathAndQuery);
                // /t.xml returns an empty timeline document and /page returns HTML. Any other path
                // gets an empty string, and the failure test expects that to surface as a 404.
                return context.Request.Url.AbsolutePath == "/t.xml" ? "<TimelineDto />" : context.Request.Url.AbsolutePath == "/page" ? "<html />" : "";
            });
        }

        private string StoredAddress(int timelineId)
        {
            // Reads the raw stored address, bypassing the plugin's parsing, so the stored password
            // form can be inspected.
            return (string)Host.Database.Query("select SourceAddress from Timeline where TimelineId = @p0", timelineId).Single()[0];
        }

        [Fact]
        public void AWebTimelineIsAddedWithItsEncryptedPasswordAndEdited()
        {
            using (var server = NewTimelineServer())
            {
                // The empty UpdateInterval is expected to fall back to 60 seconds.
                var output = Host.Execute("add CyveTor/Web Url=" + server.Url + "/t.xml?user=1 Title=Mine IsCurrentUser=false IsThisUser=true Username=u Password=p UpdateInterval=");

                Assert.Contains("Added timeline 2 CyveTor/Generic/Group \"Mine\", source CyveTor/Web, every 60 s, address {\"Url\":\"" + server.Url + "/t.xml?user=1\",\"Username\":\"u\",\"Password\":\"", output);
                Assert.DoesNotContain("\"Password\":\"p\"", StoredAddress(2));
                // The source appends from and to dates at midnight to the existing query, with the
                // colons percent-encoded.
                Assert.Matches(@"^/t\.xml\?user=1&from=\d{4}-\d\d-\d\dT00%3A00%3A00&to=\d{4}-\d\d-\d\dT00%3A00%3A00$", _requests.Single());

                output = Host.Execute("edit 2 IsThisUser=false IsCurrentUser=true Title= UpdateInterval=120");
                // The edit command first prints the current settings, then applies the changes.
                // The empty Title makes the name fall back to a resource key.
                Assert.Contains("Url=" + server.Url + "/t.xml?user=1\nIsCurrentUser=False\nIsThisUser=True\nUsername=u\nPassword=p\nTitle=Mine\nUpdateInterval=60\n", output);
                Assert.Contains("Updated timeline 2 CyveTor/Generic/Group \"CyveTor.Plugin.CustomWebSource.Name\", source CyveTor/Web, every 120 s, address {\"Url\":\"" + server.Url + "/t.xml?user=1\"}\n", output);
                Assert.Contains("Timeline 2 \"CyveTor.Plugin.CustomWebSource.Name\": source CyveTor/Web has no day-view loader", Host.Execute("day 2026-12-10"));
            }
        }

        [Fact]
        public void AnAddressStoredAsAPlainUrlStillReads()
        {
            // SourceAddress is a bare URL rather than the JSON form the add command stores.
            Host.Database.Execute("insert into Timeline (TypeName, GenericTypeName, SourceTypeName, SourceAddress, UpdateInterval) values " +
                "('CyveTor/Generic/Group', 'CyveTor/Generic/Group', 'CyveTor/Web', 'http://127.0.0.1:9/t.xml', 30)");

            // Fields missing from the bare URL are shown with defaults, including the title
            // "Activities".
            Assert.StartsWith("Url=http://127.0.0.1:9/t.xml\nIsCurrentUser=True\nIsThisUser=False\nUsername=\nPassword=\nTitle=Activities\nUpdateInterval=30\n", Host.Execute("edit 2"));
        }

        [Fact]
        public void AConnectionThatFailsAddsNothingAndShowsTheError()
        {
            using (var server = NewTimelineServer())
            {
                Assert.Contains("ConnectionSuccessful=True\nConnectionStatusVisible=True\nError=\n", Host.Execute("add CyveTor/Web Url=" + server.Url + "/t.xml !TestConnectionCommand"));

                // Without a Url, the connection fails and the error text is empty.
                Assert.EndsWith("No timeline kept\nConnectionSuccessful=False\nConnectionStatusVisible=True\nError=\n", Host.Execute("add CyveTor/Web"));
                Assert.Contains("No timeline kept\nConnectionSuccessful=False\nConnectionStatusVisible=True\nError=There is an error in XML document", Host.Execute("add CyveTor/Web Url=" + server.Url + "/page"));
                Assert.Contains("No timeline kept\nConnectionSuccessful=False\nConnectionStatusVisible=True\nError=Response status code does not indicate success: 404", Host.Execute("add CyveTor/Web Url=" + server.Url + "/missing"));
                Assert.Contains("No timeline kept\nConnectionSuccessful=False\nConnectionStatusVisible=True\nError=Connection refused", Host.Execute("add CyveTor/Web Url=http://127.0.0.1:9/t.xml"));
                // None of the failing adds may leave a timeline behind.
                Assert.Equal(2, Host.Timelines.GetAll().Count());
            }
        }
    }
}
