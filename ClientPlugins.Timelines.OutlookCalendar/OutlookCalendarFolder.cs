/*
 * A calendar folder found in Outlook, with its entry id and name.
 */
namespace ClientPlugins.Timelines.OutlookCalendar
{
	public class OutlookCalendarFolder
	{
		public string Id { get; set; }
		public string Name { get; set; }
	}
}
