using System;
using System.Globalization;

namespace ClientPlugins.Timelines.WebSource
{
	public static class WebSourceUrlFactory
	{
		/// <summary>
		/// The user's URL with the time range added as the query parameters from and to.
		/// </summary>
		public static string GetTimelineQuery(string url, DateTime fromTime, DateTime toTime)
		{
			return url + (url.Contains("?") ? "&" : "?") + "from=" + FormatTime(fromTime) + "&to=" + FormatTime(toTime);
		}

		private static string FormatTime(DateTime time)
		{
			// "s" gives the sortable invariant form with no time zone; escaping turns its colons
			// into %3A.
			return Uri.EscapeDataString(time.ToString("s", CultureInfo.InvariantCulture));
		}
	}
}
