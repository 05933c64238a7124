/*
 * Adds SmartSelectionViewModel as a day-toolbar group with number 100, through the registry passed
 * to the constructor.
 */
using Oblatix.CyveTor.Client.Main.Plugins;
using Oblatix.CyveTor.Client.Plugins;
using Oblatix.CyveTor.Client.Plugins.SmartSelection;
using Oblatix.CyveTor.Plugins;

namespace ClientPlugins.Core
{
    [Plugin]
    public class SmartSelectionPlugin
    {
        public SmartSelectionPlugin(IDayToolbarRegistry dayToolbarRegistry)
        {
            dayToolbarRegistry.RegisterToolbarGroup<SmartSelectionViewModel>(100);
        }
    }
}
