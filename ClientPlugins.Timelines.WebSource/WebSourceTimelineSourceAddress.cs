/*
 * Holds a timeline source's URL and optional login credentials.
 */
namespace ClientPlugins.Timelines.WebSource
{
	public class WebSourceTimelineSourceAddress
	{
		public string Url { get; set; }
		public string Username { get; set; }
		public string Password { get; set; }
	}
}
