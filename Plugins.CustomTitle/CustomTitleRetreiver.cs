/*
 * Supplies document information for the active application by matching its process name against
 * tab-separated title rules and extracting names from the window title with regular expressions.
 * Rules come from a local and a common CustomTitle.txt, are parsed once and cached in _rules. The
 * cache is cleared when CustomTitleFileWatcher reports a change to the local file, so the next
 * GetDocument reparses both files. The watcher is created lazily on the first read of the local
 * path, and GetDocument and the change handler serialize on _syncRoot.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Oblatix.CyveTor.Plugins.Documents;
using Oblatix.CyveTor.Shared.Helpers;
using Oblatix.CyveTor.Shared.Logging;

namespace Plugins.CustomTitle
{
    [DocumentRetreiver(DocumentCacheOption = DocumentCacheOption.Disabled, CallOrder = 0)]
    public class CustomTitleRetreiver : IDocumentRetreiver, IDisposable
    {
        #region Fields

        private readonly object _syncRoot = new object();
        private readonly string _commonRulesDir;
        private readonly string _localRulesDir;
        private CustomTitleFileWatcher _fileChangeWatcher;
        private string _localRulesFilePath;
        private string _commonRulesFilePath;
        private Rule[] _rules;

        #endregion

        #region Properties

        /// <summary>
        /// The first access also starts watching the file. The field is assigned before
        /// CreateFileChangeWatcher, which reads this property again and so gets the stored value
        /// instead of recursing.
        /// </summary>
        private string LocalRulesFilePath
        {
            get
            {
                if (_localRulesFilePath == null)
                {
                    _localRulesFilePath = GetLocalRulesFilePath();
                    CreateFileChangeWatcher();
                }

                return _localRulesFilePath;
            }
        }

        private string CommonRulesFilePath
        {
            get { return _commonRulesFilePath ?? (_commonRulesFilePath = GetCommonRulesFilePath()); }
        }

        private Rule[] Rules
        {
            // Local rules come first in the union, so for a process named in both files
            // FirstOrDefault picks the local rule. Rule does not override equality, so Union keeps
            // every parsed entry.
            get { return _rules ?? (_rules = GetRulesFromFile(LocalRulesFilePath).Union(GetRulesFromFile(CommonRulesFilePath)).ToArray()); }
        }

        #endregion

        #region Constructors

        public CustomTitleRetreiver(string commonRulesDir, string localRulesDir)
        {
            _commonRulesDir = commonRulesDir;
            _localRulesDir = localRulesDir;
        }

        #endregion

        #region Public methods

        public DocumentInfo GetDocument(ApplicationInfo application)
        {
            lock (_syncRoot)
            {
                // Only the first rule for a process is used, and names compare case-insensitively.
                var rule = Rules == null ? null : Rules.FirstOrDefault(r => String.Equals(application.ProcessName, r.ApplicationName, StringComparison.InvariantCultureIgnoreCase));
                if (rule != null)
                {
                    var groupName = "";
                    var newDocName = "";
                    var m = Regex.Match(application.WindowTitle, rule.GroupRule);
                    if (m.Success && m.Groups.Count >= 2)
                    {
                        for (var i = 1; i < m.Groups.Count; i++)
                        {
                            groupName = m.Groups[i].ToString().Trim();
                            if (!String.IsNullOrEmpty(groupName))
                            {
                                break;
                            }
                        }
                    }

                    // Without an activity rule the document name equals the group name. With one,
                    // the name is extracted the same way from its own expression and stays empty
                    // when that extraction fails.
                    if (rule.ActivityRule != null)
                    {
                        var m2 = Regex.Match(application.WindowTitle, rule.ActivityRule);
                        if (m2.Success && m2.Groups.Count >= 2)
                        {
                            for (var i = 1; i < m2.Groups.Count; i++)
                            {
                                newDocName = m2.Groups[i].ToString().Trim();
                                if (!String.IsNullOrEmpty(newDocName))
                                {
                                    break;
                                }
                            }
                        }
                    }
                    else
                    {
                        newDocName = groupName;
                    }

                    return new DocumentInfo
                    {
                        DocumentDisplayName = groupName,
                        DocumentGroupName = groupName,
                        DocumentName = newDocName,
                        DocumentType = DocumentType.None
                    };
                }

                // A process with no rule yields null rather than an empty DocumentInfo.
                return null;
            }
        }

        public string GetCommonRulesFilePath()
        {
            return  Path.Combine(_commonRulesDir, "CustomTitle.txt");
        }

        public string GetLocalRulesFilePath()
        {
            return  Path.Combine(_localRulesDir, "CustomTitle.txt");
        }

        #endregion

        #region Private helper classes

        /// <summary>
        /// One parsed line of a rules file: the process name, then the group expression, then an
        /// optional activity expression.
        /// </summary>
        private class Rule
        {
            public string ApplicationName { get; set; }
            public string GroupRule { get; set; }
            public string ActivityRule { get; set; }
        }

        #endregion

        #region Disposable support

        public void Dispose()
        {
            // Stopped outside our lock: a change event being handled holds the watcher's lock and waits for ours
            var fileChangeWatcher = _fileChangeWatcher;
            if (fileChangeWatcher != null)
                fileChangeWatcher.Stop();

            lock (_syncRoot)
            {
                // Stop has already run, so this call finds no active watchers and only detaches
                // the handler and clears the field.
                DisposeFileChangeWatcher();
            }
        }

        #endregion

        #region Private methods

        private void CreateFileChangeWatcher()
        {
            try
            {
                // Replaces any earlier watcher, so only one subscription to Changed exists.
                DisposeFileChangeWatcher();

                _fileChangeWatcher = new CustomTitleFileWatcher(LocalRulesFilePath);
                _fileChangeWatcher.Changed += FileChangeWatcher_Changed;
                // Start logs its own failures, so a watcher that could not start still stays
                // assigned here.
                _fileChangeWatcher.Start();
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
            }
        }

        private void DisposeFileChangeWatcher()
        {
            if (_fileChangeWatcher != null)
            {
                _fileChangeWatcher.Stop();
                _fileChangeWatcher.Changed -= FileChangeWatcher_Changed;
                _fileChangeWatcher = null;
            }
        }

        /// <summary>
        /// Any read or parse failure is logged and yields no rules from this file, while the other
        /// file is still read by its own call.
        /// </summary>
        private static Rule[] GetRulesFromFile(string path)
        {
            try
            {
                var rulesText = "";
                IOHelper.PerformIOActionWithRetry(() =>
                {
                    // A missing file leaves the text empty, which parses to zero rules.
                    if (File.Exists(path))
                    {
                        rulesText = File.ReadAllText(path);
                    }
                });

                string[] rulesArray = rulesText.Split(new[] { Environment.NewLine }, StringSplitOptions.RemoveEmptyEntries);
                // Skips lines beginning with # and lines with no tab after the first character.
                // The line "notepad<tab>(.*) - Notepad" becomes ApplicationName "notepad",
                // GroupRule "(.*) - Notepad" and a null ActivityRule. Columns beyond the third are
                // ignored.
                return
                    (from r in rulesArray
                     where !r.StartsWith("#") && r.IndexOfAny(new[] { '\t' }) > 0
                     select r.Split(new[] { '\t' })
                         into a
                         select new Rule { ApplicationName = a[0].Trim(), GroupRule = a[1].Trim(), ActivityRule = a.Length > 2 ? a[2].Trim() : null }
                     ).ToArray();
            }
            catch (Exception e)
            {
                ApplicationLog.WriteError(e);
                return new Rule[0];
            }
        }

        #endregion

        #region Event handling
        private void FileChangeWatcher_Changed(object sender, EventArgs e)
        {
            lock (_syncRoot)
            {
                // Clearing the cache makes the next Rules access reread both files.
                _rules = null;
            }
        }
        #endregion
    }
}
