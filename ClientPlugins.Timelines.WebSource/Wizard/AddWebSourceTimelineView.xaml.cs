/*
 * Code-behind whose constructor only loads the page's XAML markup.
 */
using Oblatix.CyveTor.Client.Main.Views;

namespace ClientPlugins.Timelines.WebSource.Wizard
{
	public partial class AddWebSourceTimelineView
	{
		public AddWebSourceTimelineView()
		{
			InitializeComponent();
		}
	}
}
