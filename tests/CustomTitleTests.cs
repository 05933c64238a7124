/*
 * These tests check the custom-title plugin, which derives a document from a process name and a
 * window title using tab-separated rule lines. They exercise it in three ways: through the host's
 * "title" command after a rule is appended to the local rules file, directly through
 * CustomTitleRetreiver with a common and a local rules folder, and through the move of a rules
 * file from the Settings folder into the plugin's folder when a host starts. All paths are under
 * DataFolder.
 */
using System.IO;
using CyveTor.ExampleHost;
using System.Threading;
using Oblatix.CyveTor.Plugins.Documents;
using Plugins.CustomTitle;
using Xunit;

namespace Backend.Tests
{
    public class CustomTitleTests : HostTests
    {
        private string LocalRulesFile
        {
            get { return Path.Combine(DataFolder, "Plugins", "Plugins.CustomTitle", "CustomTitle.txt"); }
        }

        private string OldRulesFile
        {
            get { return Path.Combine(DataFolder, "Settings", @"Plugins\CustomTitle.txt"); }
        }

        [Fact]
        public void ARuleAddedToTheLocalRulesFileNamesTheDocumentOfItsProcess()
        {
            Assert.Equal("No document found\n", Host.Execute("title notepad \"todo.txt - Notepad\""));
            var defaultRules = File.ReadAllText(LocalRulesFile);
            // By this point a default local rules file exists, and it starts with a "#####" line.
            Assert.StartsWith("#####", defaultRules);

            // A rule line is the process name, a tab, and a title pattern whose first group gives
            // the document.
            File.AppendAllText(LocalRulesFile, "notepad\t(.*) - Notepad\n");

            var output = "";
            // The appended rule does not take effect at once, so the command is retried every 100
            // ms, up to 50 times (about 5 s). "NotePad" still matches the rule written as
            // "notepad".
            for (var i = 0; i < 50 && !output.StartsWith("Document"); i++)
            {
                Thread.Sleep(100);
                output = Host.Execute("title NotePad \"todo.txt - Notepad\"");
            }
            Assert.Equal("Document: todo.txt\nGroup: todo.txt\nDisplay name: todo.txt\n", output);
            Assert.Equal("No document found\n", Host.Execute("title calc \"Calculator\""));
        }

        [Fact]
        public void LocalRulesComeBeforeCommonRulesAndAnActivityRuleNamesTheDocument()
        {
            var commonDir = Path.Combine(DataFolder, "common");
            var localDir = Path.Combine(DataFolder, "local");
            Directory.CreateDirectory(commonDir);
            Directory.CreateDirectory(localDir);
            File.WriteAllText(Path.Combine(commonDir, "CustomTitle.txt"), "word\tcommon (.*)\nexcel\t(.*) - Excel\n");
            // The "#" line is not a rule. Traced for "Plan.docx - Word": (\d*) takes "" and (.+)
            // takes "Plan.docx", which gives the group and display name. The third field,
            // (\w+)\.docx, applied to "Plan.docx" gives the document name "Plan".
            File.WriteAllText(Path.Combine(localDir, "CustomTitle.txt"), "# word\tcommented (.*)\nword\t(\\d*)(.+) - Word\t(\\w+)\\.docx\n");

            using (var retreiver = new CustomTitleRetreiver(commonDir, localDir))
            {
                var word = retreiver.GetDocument(new ApplicationInfo("WORD", "Plan.docx - Word"));
                Assert.Equal("Plan.docx", word.DocumentGroupName);
                Assert.Equal("Plan.docx", word.DocumentDisplayName);
                Assert.Equal("Plan", word.DocumentName);

                // This rule comes only from the common folder: "Budget - Excel" gives "Budget".
                var excel = retreiver.GetDocument(new ApplicationInfo("excel", "Budget - Excel"));
                Assert.Equal("Budget", excel.DocumentName);

                // A process that has a rule but whose title does not match still gets a result,
                // with an empty group name. A process with no rule at all gets null.
                var unmatched = retreiver.GetDocument(new ApplicationInfo("excel", "Excel"));
                Assert.Equal("", unmatched.DocumentGroupName);
                Assert.Null(retreiver.GetDocument(new ApplicationInfo("calc", "Calculator")));
            }
        }

        [Fact]
        public void AnOldCustomRulesFileIsMovedToTheContentFolder()
        {
            Directory.CreateDirectory(Path.GetDirectoryName(OldRulesFile));
            File.WriteAllText(OldRulesFile, "mine\t(.*)\n");

            // The file checks below run only after Host.Plugins has been read.
            Assert.NotEmpty(Host.Plugins);
            Assert.False(File.Exists(OldRulesFile));
            Assert.Equal("mine\t(.*)\n", File.ReadAllText(LocalRulesFile));
        }

        [Fact]
        public void AnOldRulesFileReplacesOnlyADefaultLocalOneAndIsDroppedWhenItIsTheDefault()
        {
            Assert.NotEmpty(Host.Plugins);
            var defaultRules = File.ReadAllText(LocalRulesFile);
            // The host is disposed so that each new PluginHost on the same DataFolder runs the
            // move again at start.
            Host.Dispose();
            Directory.CreateDirectory(Path.GetDirectoryName(OldRulesFile));

            // Here the old file equals the default and the local file is custom, so the old file
            // is deleted and the local rules stay.
            File.WriteAllText(OldRulesFile, defaultRules);
            File.WriteAllText(LocalRulesFile, "local\t(.*)\n");
            new PluginHost(DataFolder).Dispose();
            Assert.False(File.Exists(OldRulesFile));
            Assert.Equal("local\t(.*)\n", File.ReadAllText(LocalRulesFile));

            // When both files are custom, the old file is left where it is.
            File.WriteAllText(OldRulesFile, "old\t(.*)\n");
            new PluginHost(DataFolder).Dispose();
            Assert.True(File.Exists(OldRulesFile));

            // Once the local file is back to the default, the custom old file replaces it and is
            // removed.
            File.WriteAllText(LocalRulesFile, defaultRules);
            new PluginHost(DataFolder).Dispose();
            Assert.False(File.Exists(OldRulesFile));
            Assert.Equal("old\t(.*)\n", File.ReadAllText(LocalRulesFile));
        }
    }
}
