/*
 * Code-behind for the wizard page that adds or edits an Outlook calendar timeline; it only loads
 * the page's markup.
 */
using Oblatix.CyveTor.Client.Controls;
using Oblatix.CyveTor.Client.Main.Views;
using Oblatix.CyveTor.Common.Localization;
using Oblatix.CyveTor.Client.Timelines.Wizards;
using Oblatix.CyveTor.Client.Views.DateRanges.DateRangesView;
using Oblatix.CyveTor.Common;

namespace ClientPlugins.Timelines.OutlookCalendar.Wizard
{
    public partial class AddOutlookCalendarSourceTimelineView : ViewControl
    {
        public AddOutlookCalendarSourceTimelineView()
        {
            InitializeComponent();
        }
    }
}
