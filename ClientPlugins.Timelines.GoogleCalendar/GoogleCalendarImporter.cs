/*
 * Turns the calendars the service returns for a timeline into one flat activity array. Each
 * calendar becomes a group, and each event it keeps becomes an activity whose times are clipped to
 * the requested range.
 */
using System;
using System.Linq;
using Oblatix.CyveTor.Plugins.Groups;
using Oblatix.CyveTor.Plugins.Activities;
using Oblatix.CyveTor.Common;
using Oblatix.CyveTor.Common.Core.Activities;

namespace ClientPlugins.Timelines.GoogleCalendar
{
    public class GoogleCalendarImporter
    {
        private readonly GoogleCalendarService _googleCalendarService;

        public GoogleCalendarImporter(GoogleCalendarService googleCalendarService)
        {
            _googleCalendarService = googleCalendarService;
        }

        public Activity[] GetEvents(string timelineKey, Func<Group> createGroup, Func<Activity> createActivity, string[] calendarIds, DateTime from, DateTime to)
        {
            // Result blocks the caller until the service task completes.
            var calendarGroups = _googleCalendarService.GetCalendarEvents(timelineKey, from, to, calendarIds).Result;

            // Deferred until the closing ToArray, so the group and activity factories run during
            // this call rather than on each later enumeration.
            var activities = calendarGroups.SelectMany(cg =>
            {
                // One group per calendar, shared by all of that calendar's activities.
                var calendarGroup = createGroup();
                calendarGroup.DisplayName = cg.Title;
                calendarGroup.Color = cg.Color;
                calendarGroup.SourceId = cg.Id;

                // Timed events always pass. All-day events pass only if they overlap the requested
                // range after date conversion; the strict comparisons drop an event that ends
                // exactly at the start of the range.
                var calendarActivities = cg.CalendarEvents.Where(e => e.IsAllDay == false || (DateTimeHelper.FromUnshiftedDateTime(e.StartTime) < DateTimeHelper.AsStartDate(to) && DateTimeHelper.FromUnshiftedDateTime(e.EndTime) > DateTimeHelper.AsStartDate(from))).Select(e =>
                {
                    var activity = createActivity();
                    activity.SourceId = e.Id;
                    // For example, Summary "Standup" with Location "Room 2" gives "Standup (Room
                    // 2)".
                    activity.DisplayName = e.Summary + (string.IsNullOrEmpty(e.Location) ? "" : " (" + e.Location + ")");

                    activity.Group = calendarGroup;
                    activity.AdditionalData = e.Description;

                    if (e.IsAllDay)
                    {
                        // Clips to the range: with from at 09:00, an event from 08:00 to 10:00
                        // starts at 09:00 and keeps its 10:00 end.
                        activity.StartTime = from > e.StartTime ? from : e.StartTime;
                        activity.EndTime = to < e.EndTime ? to : e.EndTime;
                        if (activity is ICanSetIsActive)
                        {
                            ((ICanSetIsActive)(activity)).SetIsActive(false);
                        }
                    }
                    else
                    {
                        activity.StartTime = from > e.StartTime ? from : e.StartTime;
                        activity.EndTime = to < e.EndTime ? to : e.EndTime;
                    }

                    // Timed events are marked active, while all-day ones were marked inactive
                    // above.
                    if (e.IsAllDay == false && activity is ICanSetIsActive)
                    {
                        ((ICanSetIsActive)(activity)).SetIsActive(true);
                    }
                    return activity;
                });
                return calendarActivities;
            }).ToArray();

            return activities;
        }
    }
}
