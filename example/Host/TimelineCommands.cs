/*
 * Drives the timeline plug-ins the way the client's windows would. add and edit run a source
 * type's wizard view model on a WizardThread. day, updates and search push every saved timeline,
 * grouped by source type, through the loader, updater or fetcher registered for that type. Loads
 * and updates answer through callbacks, possibly on other threads and in parts, so Replies
 * collects one text per timeline and the command waits for it up to LoadTimeout. The timestamps
 * returned by loads and updates are kept per timeline id, so an updates command passes those of
 * the latest day or updates command in this run.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Windows.Input;
using Oblatix.CyveTor.Client.Views;
using Oblatix.CyveTor.Client.Views.DayView;
using Oblatix.CyveTor.Common;
using Oblatix.CyveTor.Plugins.Activities;
using Oblatix.CyveTor.Plugins.Timelines;
using Oblatix.CyveTor.Shared.Helpers;

namespace CyveTor.ExampleHost
{
    /// <summary>The timeline commands: the add-timeline wizards, the day view's loaders and updaters, and the activity fetchers.</summary>
    public partial class PluginHost
    {
        /// <summary>
        /// Bounds both the wait for a wizard's async work and the wait for loader replies; each
        /// single wait gets the full 60 seconds.
        /// </summary>
        private static readonly TimeSpan LoadTimeout = TimeSpan.FromSeconds(60);

        /// <summary>The timestamps that the last load returned, by timeline id.</summary>
        private readonly Dictionary<int, object> _timestamps = new Dictionary<int, object>();

        /// <summary>add SOURCETYPE [Name=Value]... [!Command]... or edit TIMELINE [Name=Value]... [!Command]...</summary>
        private void RunTimelineWizard(IList<string> words, StringBuilder output)
        {
            // For edit, words[1] is a timeline id compared in invariant form with the saved
            // timelines. Single throws unless exactly one of them matches.
            Timeline editedTimeline = null;
            var sourceTypeName = words[1];
            if (words[0] == "edit")
            {
                editedTimeline = Timelines.GetAll().Single(t => t.TimelineId.ToString(CultureInfo.InvariantCulture) == words[1]);
                sourceTypeName = editedTimeline.SourceTypeName;
            }
            Func<WizardModel<TimelineEditorWizardState>> createViewModel;
            if (!SourceTypes.AddTimelineViewModelFactories.TryGetValue(sourceTypeName, out createViewModel))
            {
                output.AppendLine("No add-timeline wizard for source type " + sourceTypeName);
                return;
            }
            var kept = new List<Timeline>();
            // The same callback is handed to the wizard state twice. Each call saves the timeline
            // at once and records it, so a wizard that keeps several timelines has all of them
            // listed.
            Action<Timeline> keep = t =>
            {
                Timelines.Save(t);
                kept.Add(t);
            };
            var viewModel = createViewModel();
            viewModel.State = new TimelineEditorWizardState(editedTimeline, keep, keep);
            // The view model's async continuations are posted to this WizardThread and run only
            // inside RunUntilIdle on the current thread, as a window's dispatcher would run them.
            var wizardThread = new WizardThread();
            SynchronizationContext.SetSynchronizationContext(wizardThread);
            // Loading the view can start async void handlers. RunUntilIdle lets them finish, up to
            // LoadTimeout, before the first print.
            viewModel.OnViewLoaded(false);
            wizardThread.RunUntilIdle(LoadTimeout);
            Properties.Print(viewModel, output);
            foreach (var word in words.Skip(2))
            {
                // Words are taken in order: Name=Value sets a property, and !Name runs the
                // ICommand held in property Name. For example, Address=x !Check sets Address and
                // then runs Check.
                if (!word.StartsWith("!"))
                {
                    Properties.Set(viewModel, word);
                    continue;
                }
                var command = (ICommand)viewModel.GetType().GetProperty(word.Substring(1)).GetValue(viewModel);
                // A command that cannot run now is reported and skipped, and the words after it
                // still apply.
                if (!command.CanExecute(null))
                {
                    output.AppendLine(word.Substring(1) + " cannot run now");
                    continue;
                }
                command.Execute(null);
                // Each command's async work is drained before the next word, so a later assignment
                // or command sees its effect.
                wizardThread.RunUntilIdle(LoadTimeout);
                output.AppendLine("Ran " + word.Substring(1));
            }
            if (words.Count > 2)
            {
                output.AppendLine("Then:");
                Properties.Print(viewModel, output);
            }
            // Success needs both CanMoveToNextPage and at least one kept timeline. Otherwise only
            // Error and the properties whose names start with Connection are printed, to show why.
            if (viewModel.CanMoveToNextPage() && kept.Count > 0)
            {
                foreach (var timeline in kept)
                {
                    // A kept timeline that is == to the edited one is reported as Updated, and any
                    // other as Added.
                    output.AppendLine((timeline == editedTimeline ? "Updated " : "Added ") + DescribeKept(timeline));
                }
                return;
            }
            output.AppendLine("No timeline kept");
            Properties.Print(viewModel, output, name => name == "Error" || name.StartsWith("Connection", StringComparison.Ordinal));
        }

        private static string DescribeKept(Timeline timeline)
        {
            // Whitespace between tags in TextData is removed so it prints on one line; for
            // example, "<a>\n  <b/>" becomes "<a><b/>".
            return string.Format("timeline {0} {1} \"{2}\", source {3}, every {4} s{5}{6}", timeline.TimelineId, timeline.TypeName, timeline.DisplayName,
                timeline.SourceTypeName, timeline.UpdateInterval.TotalSeconds,
                timeline.SourceAddress == null ? "" : ", address " + timeline.SourceAddress,
                timeline.TextData == null ? "" : ", text data " + Regex.Replace(timeline.TextData, @">\s+<", "><"));
        }

        /// <summary>day DATE: every kept timeline through the day-view loader of its source type.</summary>
        private void LoadDay(IList<string> words, StringBuilder output)
        {
            // The date must be exactly yyyy-MM-dd. The span loaded runs from that midnight to the
            // next.
            var date = ParseDate(words[1]);
            ForEachSource(SourceTypes.DayViewLoaders, "day-view loader", output, (sourceTimelines, loader) =>
            {
                // Every timeline is passed with a null timestamp, unlike updates, which passes the
                // last timestamp seen.
                var timelines = sourceTimelines.ToDictionary(t => t, t => (object)null);
                // Every callback goes to Replies, which describes each result with DescribeLoad
                // and stores one text per timeline.
                WaitForReplies(timelines.Keys, output, replies => loader.BeginLoad(timelines, date, date.AddDays(1), (r, e) => replies.Receive(r, e, DescribeLoad)));
            });
        }

        /// <summary>updates DATE: every kept timeline through the day-view updater of its source type, after the timestamps of the last load.</summary>
        private void GetUpdates(IList<string> words, StringBuilder output)
        {
            var date = ParseDate(words[1]);
            ForEachSource(SourceTypes.DayViewUpdaters, "day-view updater", output, (sourceTimelines, updater) =>
            {
                // Each timeline carries the timestamp that its last load or update in this run
                // left behind, or none before any.
                var timelines = sourceTimelines.ToDictionary(t => t, t => _timestamps.GetValueOrDefault(t.TimelineId));
                // Updates and full load results arrive through separate callbacks and are
                // described by DescribeUpdate and DescribeLoad respectively.
                WaitForReplies(timelines.Keys, output, replies => updater.BeginGetUpdates(timelines, date, date.AddDays(1),
                    (r, e) => replies.Receive(r, e, DescribeUpdate), (r, e) => replies.Receive(r, e, DescribeLoad)));
            });
        }

        /// <summary>search FROM TO [QUERY [data]]: the activities of every kept timeline through the activity fetcher of its source type.</summary>
        private void Search(IList<string> words, StringBuilder output)
        {
            var fromDate = ParseDate(words[1]).AsStartDate();
            var toDate = ParseDate(words[2]).AsStartDate();
            // The query is the fourth word. matchAdditionalData is set only when a fifth word,
            // after a query, is exactly data.
            var query = words.Count > 3 ? words[3] : null;
            var matchAdditionalData = words.Count > 4 && words[4] == "data";
            ForEachSource(SourceTypes.ActivityFetchers, "activity fetcher", output, (sourceTimelines, fetcher) =>
            {
                try
                {
                    // ToList runs the whole enumeration inside the try, so errors raised lazily
                    // while enumerating are caught too. Errors are caught per source type, so one
                    // failing fetcher does not hide the others.
                    var activities = fetcher.Enumerate(sourceTimelines.ToArray(), fromDate, toDate, query, matchAdditionalData).ToList();
                    output.AppendLine(string.Format("Source {0}: {1} activities", sourceTimelines.Key, activities.Count));
                    foreach (var activity in activities)
                    {
                        output.AppendLine(Describe(activity));
                    }
                }
                catch (Exception e)
                {
                    output.AppendLine(string.Format("Source {0}: error: {1}", sourceTimelines.Key, e.GetBaseException().Message));
                }
            });
        }

        private static DateTime ParseDate(string date)
        {
            return DateTime.ParseExact(date, "yyyy-MM-dd", CultureInfo.InvariantCulture);
        }

        /// <summary>Runs the kept timelines of each source type through what is registered for it; says so where nothing is.</summary>
        private void ForEachSource<T>(Dictionary<string, T> registered, string what, StringBuilder output, Action<IGrouping<string, Timeline>, T> run)
        {
            // Timelines are grouped by SourceTypeName in the order GetAll returns them. A type
            // with nothing registered gets one line per timeline instead.
            foreach (var sourceTimelines in Timelines.GetAll().GroupBy(t => t.SourceTypeName))
            {
                T handler;
                if (registered.TryGetValue(sourceTimelines.Key, out handler))
                {
                    run(sourceTimelines, handler);
                    continue;
                }
                foreach (var timeline in sourceTimelines)
                {
                    output.AppendLine(string.Format("{0}: source {1} has no {2}", Describe(timeline), timeline.SourceTypeName, what));
                }
            }
        }

        /// <summary>Starts a load and prints what came back for each timeline: results and errors may come on other threads and in parts.</summary>
        private static void WaitForReplies(ICollection<Timeline> timelines, StringBuilder output, Action<Replies> beginLoad)
        {
            var replies = new Replies(timelines);
            try
            {
                // A synchronous throw from beginLoad counts as an error for every timeline, since
                // Receive with null results fills them all.
                beginLoad(replies);
            }
            catch (Exception e)
            {
                replies.Receive<DayViewLoadResult>(null, e, null);
            }
            replies.WaitAndPrint(output);
        }

        /// <summary>
        /// Collects one text per expected timeline from callbacks that may run on other threads.
        /// The lock guards the dictionary, and the event is set once every timeline has a reply. A
        /// later reply for the same timeline replaces the earlier text.
        /// </summary>
        private class Replies
        {
            private readonly ICollection<Timeline> _timelines;
            private readonly Dictionary<Timeline, string> _replies = new Dictionary<Timeline, string>();
            private readonly ManualResetEventSlim _done = new ManualResetEventSlim();

            public Replies(ICollection<Timeline> timelines)
            {
                _timelines = timelines;
            }

            /// <summary>The results of some timelines (null: of all) or the error that they failed with.</summary>
            public void Receive<T>(Dictionary<Timeline, T> results, Exception error, Func<Timeline, T, string> describe) where T : class
            {
                lock (_replies)
                {
                    // With null results the error applies to every expected timeline; otherwise
                    // only the timelines in this part are touched.
                    foreach (var timeline in results == null ? _timelines : results.Keys)
                    {
                        var result = results == null ? null : results[timeline];
                        // A null result is reported as an error, or as no result when no error is
                        // given. Results are described inside the lock, so the writes to
                        // _timestamps made by DescribeLoad and DescribeUpdate never run
                        // concurrently.
                        _replies[timeline] = result != null ? describe(timeline, result)
                            : Describe(timeline) + ": error: " + (error == null ? "no result" : error.GetBaseException().Message) + Environment.NewLine;
                    }
                    if (_timelines.All(_replies.ContainsKey))
                    {
                        _done.Set();
                    }
                }
            }

            public void WaitAndPrint(StringBuilder output)
            {
                // On timeout, the replies that did arrive are still printed, and timelines without
                // one are left out.
                if (!_done.Wait(LoadTimeout))
                {
                    output.AppendLine("Timed out waiting for the loader");
                }
                lock (_replies)
                {
                    // Printed in the order of the timeline collection rather than in arrival
                    // order, so the output order does not depend on timing.
                    foreach (var timeline in _timelines.Where(_replies.ContainsKey))
                    {
                        output.Append(_replies[timeline]);
                    }
                }
            }
        }

        private string DescribeLoad(Timeline timeline, DayViewLoadResult result)
        {
            // Records the timestamp for a later updates command, even when it is null.
            _timestamps[timeline.TimelineId] = result.Timestamp;
            // Results come either as one Activities array or split by timeline; the split form is
            // flattened into one array.
            var activities = result.Activities ?? result.ActivitiesByTimeline.SelectMany(a => a.Value).ToArray();
            var text = new StringBuilder(string.Format("{0}: {1} activities{2}", Describe(timeline), activities.Length,
                result.Timestamp == null ? "" : ", timestamp " + result.Timestamp)).AppendLine();
            foreach (var activity in activities)
            {
                text.AppendLine(Describe(activity));
            }
            // A null Folders prints no folder lines.
            foreach (var folder in result.Folders ?? new Oblatix.CyveTor.Plugins.Folders.Folder[0])
            {
                text.AppendLine("  folder \"" + folder.DisplayName + "\"");
            }
            return text.ToString();
        }

        private string DescribeUpdate(Timeline timeline, DayViewUpdateResult result)
        {
            // As in DescribeLoad, this timestamp replaces the one the next updates command will
            // pass.
            _timestamps[timeline.TimelineId] = result.Timestamp;
            var text = new StringBuilder(string.Format("{0}: updates, timestamp {1}", Describe(timeline), result.Timestamp)).AppendLine();
            foreach (var activity in result.UpdatedActivities)
            {
                text.AppendLine(Describe(activity));
            }
            foreach (var group in result.UpdatedGroups)
            {
                text.AppendLine("  group \"" + group.DisplayName + "\"");
            }
            foreach (var groupList in result.UpdatedGroupLists)
            {
                text.AppendLine("  group list " + string.Join(", ", groupList.Select(g => "\"" + g.DisplayName + "\"")));
            }
            foreach (var folder in result.UpdatedFolders)
            {
                text.AppendLine("  folder \"" + folder.DisplayName + "\"");
            }
            // Every deleted-id list is printed even when empty, as [].
            text.AppendLine(string.Format("  deleted: activities [{0}], groups [{1}], group lists [{2}], folders [{3}]", string.Join(", ", result.DeletedActivityIds),
                string.Join(", ", result.DeletedGroupIds), string.Join(", ", result.DeletedGroupListIds), string.Join(", ", result.DeletedFolderIds)));
            return text.ToString();
        }

        private static string Describe(Timeline timeline)
        {
            return string.Format("Timeline {0} \"{1}\"", timeline.TimelineId, timeline.DisplayName);
        }

        private static string Describe(Activity activity)
        {
            // A missing group prints as "" because a null format argument formats as empty. Line
            // breaks in AdditionalData become \n so each activity stays on one line.
            return string.Format("  {0:yyyy-MM-dd HH:mm} - {1:yyyy-MM-dd HH:mm} \"{2}\" group \"{3}\"{4}{5}{6}", activity.StartTime, activity.EndTime, activity.DisplayName,
                activity.Group == null ? null : activity.Group.DisplayName,
                activity.GroupList == null ? "" : " groups " + string.Join(", ", activity.GroupList.Select(g => "\"" + g.DisplayName + "\"")),
                activity.IsActive ? ", active" : ", inactive",
                string.IsNullOrEmpty(activity.AdditionalData) ? "" : ", data \"" + activity.AdditionalData.Replace(Environment.NewLine, "\\n") + "\"");
        }
    }
}
