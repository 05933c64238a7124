/*
 * A fixed lookup of the plug-in's constant strings by number. ReadString returns the string for an
 * id and throws KeyNotFoundException for any id not in the table.
 */
using System.Collections.Generic;

namespace AssemblyMetadata
{
    /// <summary>The plug-in's fixed strings by id.</summary>
    internal static class StringTable
    {
        /// <summary>
        /// Built once, when the class is first used, and never changed afterwards.
        /// </summary>
        private static readonly Dictionary<int, string> Strings = new Dictionary<int, string>
        {
            { 1, "CyveTor/GoogleCalendar" },
            { 50, "pack://application:,,,/ClientPlugins.Timelines.GoogleCalendar;component/Images/GoogleCalendar.png" },
            { 242, "yyyy-MM-dd" },
            { 669, "CyveTor/Generic/Group" },
            { 716, "CyveTor.Plugin.GoogleCalendar.Name" },
            { 1117, "CyveTor.Plugin.GoogleCalendar.Description" }
        };

        public static string ReadString(int id)
        {
            return Strings[id];
        }
    }
}
