/*
 * Fetches calendar items for one account over a time window and turns each into an activity under
 * a single shared group. The password is decrypted through the supplied function just before the
 * service call. New groups and activities come from factory delegates, so the caller decides which
 * timeline they belong to. Every activity's times are clipped to the window. All-day events are
 * also checked against shifted bounds and marked inactive when the activity supports it.
 */
using System;
using System.Collections.Generic;
using Oblatix.CyveTor.Client.Exchange365WebService;
using Oblatix.CyveTor.Common;
using Oblatix.CyveTor.Common.Core.Activities;
using Oblatix.CyveTor.Plugins;
using Oblatix.CyveTor.Plugins.Activities;
using Oblatix.CyveTor.Plugins.Groups;
using Oblatix.CyveTor.Shared.Helpers;

namespace ClientPlugins.Timelines.ExchangeCalendar
{
    public static class ExchangeCalendarImporter
    {
        public static Activity[] GetEvents(ExchangeCalendar exchangeCalendar, Func<Group> getNewGroup, Func<Activity> getNewActivity, DateTime from, DateTime to, Func<string, string> decryptPassword)
        {
            var calendarItems = ExchangeCalendarService.GetCalendarItems(exchangeCalendar.Username, decryptPassword(exchangeCalendar.EncryptedPassword), from, to);

            // One group is created per call and shared by all returned activities, even when there
            // are no items.
            var group = getNewGroup();
            group.DisplayName = "Exchange";
            group.Color = ColorHelper.RgbValuesToColor(0xF9, 0xBA, 0x89);
            group.SourceId = "Exchange";

            var activities = new List<Activity>();
            foreach (var item in calendarItems)
            {
                // An all-day item is skipped when, in local time, it begins at or after the
                // shifted end or finishes at or before the shifted start.
                if (item.IsAllDayEvent && (item.Start.ToLocalTime() >= DateTimeHelper.GetShiftedTime(to) || item.End.ToLocalTime() <= DateTimeHelper.GetShiftedTime(from)))
                    continue;

                var activity = getNewActivity();
                activity.SourceId = item.ItemId.Id;
                // Builds the label from the subject, then the location in parentheses and the
                // categories in brackets when present. For example, subject Review, location Room
                // 2 and categories A and B give "Review (Room 2) [A, B]".
                activity.DisplayName = item.Subject
                    + (!string.IsNullOrEmpty(item.Location) ? " (" + item.Location + ")" : "")
                    + ((item.Categories != null && item.Categories.Length > 0) ? " [" + string.Join(", ", item.Categories) + "]" : "");
                // AdditionalData gets only the subject, not the full label.
                activity.AdditionalData = item.Subject;
                activity.Group = group;
                if (item.IsAllDayEvent)
                {
                    // Start is the later of the window start and the item start, and end is the
                    // earlier of the two ends. An event from 08:00 to 12:00 in a window from 10:00
                    // to 18:00 becomes 10:00 to 12:00.
                    activity.StartTime = from > item.Start.ToLocalTime() ? from : item.Start.ToLocalTime();
                    activity.EndTime = to < item.End.ToLocalTime() ? to : item.End.ToLocalTime();
                    if (activity is ICanSetIsActive)
                        ((ICanSetIsActive)activity).SetIsActive(false);
                }
                else
                {
                    activity.StartTime = from > item.Start.ToLocalTime() ? from : item.Start.ToLocalTime();
                    activity.EndTime = to < item.End.ToLocalTime() ? to : item.End.ToLocalTime();
                }

                activities.Add(activity);
            }

            return activities.ToArray();
        }
    }
}
