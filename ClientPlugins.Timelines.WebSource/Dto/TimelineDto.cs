namespace ClientPlugins.Timelines.WebSource.Dto
{
	/// <summary>
	/// The timeline that a web source serves, as XML: &lt;TimelineDto /&gt;.
	/// </summary>
	public class TimelineDto
	{
	}
}
