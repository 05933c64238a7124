/*
 * Keeps the tag source cache for a single local tag timeline instance in step with the database.
 * The first instance load or add records the instance id and cached timestamp, subscribes to
 * activity, group and group list commit events, and starts a refresh. Events touching the tag
 * timeline restart a 100 ms one-shot timer, so a burst of commits collapses into one refresh. Each
 * refresh compares the timeline's current timestamp with the cached one and rebuilds the cache
 * items only when they differ; refreshes are serialized through _refreshTask under _syncRoot.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Timers;
using Oblatix.CyveTor.Common.ActivityTimelines.Activities;
using Oblatix.CyveTor.Common.ActivityTimelines.Groups;
using Oblatix.CyveTor.Common.ActivityTimelines.GroupLists;
using Oblatix.CyveTor.Common.ActivityTimelines.Timelines;
using Oblatix.CyveTor.Shared.Logging;

namespace Oblatix.CyveTor.Common.TagSources.LocalTagTimeline
{
    public class LocalTagTimelineTagSource : ITagSource, IDisposable
    {
        private readonly ITagSourceCache _tagSourceCache;
        private readonly IEventHub _eventHub;
        private readonly ITimelineRepository _timelineRepository;
        private readonly LocalTagTimelineRepository _localTagTimelineRepository;

        /// <summary>
        /// Resolved on the first event that needs it, through GetTagTimelineId.
        /// </summary>
        private readonly Lazy<int> _tagTimelineId;
        private readonly Timer _refreshTimer;
        private readonly object _syncRoot = new object();
        /// <summary>
        /// String form of the last timestamp written to the cache; null when none is known or the
        /// timeline is empty.
        /// </summary>
        private string _cacheTimestamp;
        /// <summary>
        /// Zero until the first instance is loaded or added.
        /// </summary>
        private int _instanceId;
        private Task _refreshTask;
        private bool _isDisposed;

        public LocalTagTimelineTagSource(ITagSourceCache tagSourceCache, IEventHub eventHub, ITimelineRepository timelineRepository, LocalTagTimelineRepository localTagTimelineRepository)
        {
            _tagSourceCache = tagSourceCache;
            _eventHub = eventHub;
            _timelineRepository = timelineRepository;
            _localTagTimelineRepository = localTagTimelineRepository;
            _tagTimelineId = new Lazy<int>(GetTagTimelineId);

            // AutoReset false makes the timer fire once per Start, acting as a 100 ms debounce
            // after the last qualifying event.
            _refreshTimer = new Timer(100)
                                {
                                    AutoReset = false
                                };
            _refreshTimer.Elapsed += delegate
            {
                // Uses the stored instance id; any fault of the returned task is logged.
                RefreshAsync(_instanceId).
                    ContinueWith(
                    t =>
                    {
                        if (t.Exception != null)
                        {
                            ApplicationLog.WriteError(t.Exception);
                        }
                    });
            };
        }

        public void InstanceLoaded(int instanceId, ITagSourceSettings settings, string cacheTimestamp)
        {
            OnInstanceAddedOrLoaded(instanceId, cacheTimestamp);
        }

        public void InstanceAdded(int instanceId, ITagSourceSettings settings)
        {
            OnInstanceAddedOrLoaded(instanceId, null);
        }

        public void InstanceUpdated(int instanceId, ITagSourceSettings settings)
        {
            // Settings changes and removal of the instance are not handled by this source; both
            // throw.
            throw new NotSupportedException();
        }

        public void InstanceRemoved(int instanceId)
        {
            throw new NotSupportedException();
        }

        public Task RefreshAsync(int instanceId)
        {
            lock (_syncRoot)
            {
                if (_refreshTask != null)
                {
                    // The running refresh may have read the timestamp already: refresh again after it.
                    return _refreshTask.ContinueWith(t => RefreshAsync(instanceId)).Unwrap();
                }

                // The finally block takes the same lock, so it cannot clear _refreshTask before
                // this assignment completes, and refresh bodies run one at a time.
                return (_refreshTask = Task.Factory.StartNew(
                    () =>
                    {
                        try
                        {
                            // Disposal only stops refresh bodies that have not started; one
                            // already past this check runs to completion.
                            if (_isDisposed)
                            {
                                return;
                            }

                            Refresh(_cacheTimestamp);
                        }
                        catch (Exception ex)
                        {
                            ApplicationLog.WriteError(ex);
                        }
                        finally
                        {
                            lock (_syncRoot)
                            {
                                _refreshTask = null;
                            }
                        }
                    }));
            }
        }

        private void OnInstanceAddedOrLoaded(int instanceId, string cacheTimestamp)
        {
            // Only the first non-zero instance id is tracked; later loads or adds return here
            // without subscribing again.
            if (_instanceId != 0)
            {
                return;
            }

            _instanceId = instanceId;
            _cacheTimestamp = cacheTimestamp;

            _eventHub.Subscribe<ActivityUpdateCommitedEvent>(OnActivityUpdateCommited);
            _eventHub.Subscribe<GroupUpdateCommitedEvent>(OnGroupUpdateCommited);
            _eventHub.Subscribe<GroupListUpdateCommitedEvent>(OnGroupListUpdateCommited);

            RefreshAsync(instanceId).ContinueWith(
                t =>
                {
                    if (t.Exception != null)
                    {
                        ApplicationLog.WriteError(t.Exception);
                    }
                });
        }

        private void OnActivityUpdateCommited(ActivityUpdateCommitedEvent subject)
        {
            // A batch update always restarts the timer; otherwise only created, updated or deleted
            // activities on the tag timeline do.
            if (subject.BatchUpdated || subject.Created.Union(subject.Updated).Union(subject.Deleted).Any(x => x.Timeline.TimelineId == _tagTimelineId.Value))
            {
                StartRefreshTimer();
            }
        }

        private void OnGroupUpdateCommited(GroupUpdateCommitedEvent subject)
        {
            if (
                subject.Created.Union(subject.Updated).Union(subject.Deleted).Any(x => x.Timeline.TimelineId == _tagTimelineId.Value))
            {
                StartRefreshTimer();
            }
        }

        private void OnGroupListUpdateCommited(GroupListUpdateCommitedEvent subject)
        {
            if (
                subject.Created.Union(subject.Updated).Union(subject.Deleted).Any(x => x.Timeline.TimelineId == _tagTimelineId.Value))
            {
                StartRefreshTimer();
            }
        }

        private void StartRefreshTimer()
        {
            // Stopping first resets the countdown, so each qualifying event pushes the refresh
            // back another 100 ms.
            _refreshTimer.Stop();
            if (_isDisposed)
            {
                return;
            }

            _refreshTimer.Start();
        }

        private void Refresh(string cacheTimestamp)
        {
            var currentTimestamp = _localTagTimelineRepository.GetCurrentTimestamp();
            var strCurrentTimestamp = currentTimestamp == null ? null : currentTimestamp.ToString();
            // Equal values mean nothing changed since the cache was written: a cached "42" and a
            // current 42 skip the reload, and both null also match.
            if (strCurrentTimestamp == cacheTimestamp)
            {
                return;
            }

            var tagSourceItems = _localTagTimelineRepository.GetTagSourceItems();
            _tagSourceCache.Update(_instanceId, tagSourceItems, strCurrentTimestamp, false);
            // Set only after the cache update, so if the update throws, the old timestamp stays
            // and the next refresh tries again.
            _cacheTimestamp = strCurrentTimestamp;
        }

        private int GetTagTimelineId()
        {
            return _timelineRepository.GetLocalTimeline("CyveTor/Tags").TimelineId;
        }

        public void Dispose()
        {
            if (_isDisposed)
            {
                return;
            }
            // Stopping the timer and setting the flag blocks new refreshes; a running refresh is
            // not waited for.
            _refreshTimer.Stop();
            _isDisposed = true;
        }
    }
}
