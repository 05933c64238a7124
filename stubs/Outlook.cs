// Stand-in for the Outlook desktop program (its object model, Microsoft.Office.Interop.Outlook),
// which isn't here: just what the Outlook calendar importer calls, serving folders and appointments
// from the data file Outlook.xml in the folder named by CYVETOR_SERVICE_DATA (see README).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Oblatix.CyveTor.Client;

namespace Microsoft.Office.Interop.Outlook
{
    public enum OlItemType
    {
        olMailItem = 0,
        olAppointmentItem = 1
    }

    public class Application
    {
        public NameSpace GetNamespace(string type)
        {
            using (var reader = File.OpenText(ServiceData.GetFile("Outlook.xml", "Outlook")))
            {
                return (NameSpace)new XmlSerializer(typeof(NameSpace)).Deserialize(reader);
            }
        }
    }

    /// <summary>The data file: Outlook's folders, each with its appointments and subfolders.</summary>
    [XmlRoot("Outlook")]
    public class NameSpace
    {
        [XmlElement("Folder")]
        public List<MAPIFolder> Folders { get; set; } = new List<MAPIFolder>();

        public MAPIFolder GetFolderFromID(string entryID)
        {
            var folder = AllFolders(Folders).FirstOrDefault(f => f.EntryID == entryID);
            if (folder == null)
            {
                throw new ArgumentException("The Outlook folder " + entryID + " was not found.");
            }
            return folder;
        }

        private static IEnumerable<MAPIFolder> AllFolders(IEnumerable<MAPIFolder> folders)
        {
            return folders.SelectMany(f => new[] { f }.Concat(AllFolders(f.Folders)));
        }
    }

    public class MAPIFolder
    {
        [XmlAttribute]
        public string EntryID { get; set; }

        [XmlAttribute]
        public string Name { get; set; }

        [XmlAttribute]
        public OlItemType DefaultItemType { get; set; }

        [XmlElement("Folder")]
        public List<MAPIFolder> Folders { get; set; } = new List<MAPIFolder>();

        [XmlElement("Appointment")]
        public List<AppointmentItem> Items { get; set; } = new List<AppointmentItem>();
    }

    /// <summary>An appointment, its times local as Outlook gives them.</summary>
    public class AppointmentItem
    {
        [XmlAttribute]
        public string EntryID { get; set; }

        [XmlAttribute]
        public string Subject { get; set; }

        [XmlAttribute]
        public string Location { get; set; }

        [XmlAttribute]
        public DateTime Start { get; set; }

        [XmlAttribute]
        public DateTime End { get; set; }

        [XmlAttribute]
        public bool AllDayEvent { get; set; }
    }
}
