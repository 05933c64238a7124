/*
 * Reads calendars from the local Outlook through its COM interop MAPI namespace.
 * GetAllCalendarFolders walks the whole folder tree and lists every folder whose default item type
 * is appointments. GetEvents turns the appointments of the given calendars that overlap a time
 * range into activities, creating one new group per calendar and clipping each activity's times to
 * the range.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Office.Interop.Outlook;
using Oblatix.CyveTor.Common.Core.Activities;
using Oblatix.CyveTor.Plugins.Activities;
using Oblatix.CyveTor.Plugins.Groups;

namespace ClientPlugins.Timelines.OutlookCalendar
{
	public static class OutlookCalendarImporter
	{
		public static IEnumerable<OutlookCalendarFolder> GetAllCalendarFolders()
		{
			// ToList runs the lazy recursive walk here, so callers receive a finished list.
			return GetCalendarFolders(new Application().GetNamespace("MAPI").Folders).ToList();
		}

		private static IEnumerable<OutlookCalendarFolder> GetCalendarFolders(IEnumerable<MAPIFolder> folders)
		{
			foreach (var folder in folders)
			{
				if (folder.DefaultItemType == OlItemType.olAppointmentItem)
					yield return new OutlookCalendarFolder { Id = folder.EntryID, Name = folder.Name };

				// Recursion enters every subfolder, calendar or not, so calendars nested at any
				// depth are found.
				foreach (var calendarFolder in GetCalendarFolders(folder.Folders))
					yield return calendarFolder;
			}
		}

		public static Activity[] GetEvents(List<OutlookCalendar> calendars, Func<Group> createGroup, Func<Activity> createActivity, DateTime from, DateTime to)
		{
			var mapi = new Application().GetNamespace("MAPI");

			var activities = new List<Activity>();
			foreach (var calendar in calendars)
			{
				// A group is created for every calendar, even one with no events in the range.
				var group = createGroup();
				group.DisplayName = calendar.Name;
				group.Color = calendar.Color;
				group.SourceId = calendar.OutlookCalendarId;

				// The overlap test is strict. With a range of 9:00 to 17:00, an item from 8:00 to
				// 9:00 is skipped, while one from 8:00 to 10:00 is kept and clipped to 9:00 to
				// 10:00.
				foreach (var item in mapi.GetFolderFromID(calendar.OutlookCalendarId).Items.Where(i => i.Start < to && i.End > from))
				{
					var activity = createActivity();
					activity.SourceId = item.EntryID;
					activity.DisplayName = item.Subject + (!string.IsNullOrEmpty(item.Location) ? " (" + item.Location + ")" : "");
					activity.Group = group;
					// All-day events are clipped the same way but are marked inactive when the
					// activity supports that.
					if (item.AllDayEvent)
					{
						activity.StartTime = from > item.Start ? from : item.Start;
						activity.EndTime = to < item.End ? to : item.End;
						if (activity is ICanSetIsActive)
							((ICanSetIsActive)activity).SetIsActive(false);
					}
					else
					{
						activity.StartTime = from > item.Start ? from : item.Start;
						activity.EndTime = to < item.End ? to : item.End;
					}

					activities.Add(activity);
				}
			}

			return activities.ToArray();
		}
	}
}
