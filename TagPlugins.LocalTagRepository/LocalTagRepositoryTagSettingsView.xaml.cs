/*
 * Code-behind for the settings view; it only loads the layout defined in the XAML.
 */
namespace TagPlugins.LocalTagRepository
{
    using System.Windows.Controls;

    public partial class LocalTagRepositoryTagSettingsView : UserControl
    {
        public LocalTagRepositoryTagSettingsView()
        {
            InitializeComponent();
        }
    }
}
