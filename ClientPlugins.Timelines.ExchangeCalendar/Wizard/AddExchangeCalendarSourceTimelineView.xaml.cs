/*
 * Code-behind for the view of the Exchange calendar timeline wizard page; it only loads the page's
 * XAML-defined components.
 */
using Oblatix.CyveTor.Client.Main.Views;
using System.Windows.Controls;

namespace ClientPlugins.Timelines.ExchangeCalendar.Wizard
{
    public partial class AddExchangeCalendarSourceTimelineView : ViewControl
    {
        public AddExchangeCalendarSourceTimelineView()
        {
            InitializeComponent();
        }
    }
}
