// Stand-in for Outlook's Application and NameSpace (see OutlookType.cs); it is not Outlook.
// The store is read at start from the XML file named by OUTLOOK_STORE, else from
// outlook-store.xml beside the program (the README describes the format). Changes last
// for the run; nothing is written back.
using System;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Xml;

namespace OutlookStub
{
    public class Application
    {
        private NameSpace session = new NameSpace();

        /// <summary>
        /// The type argument is ignored here; Outlook accepts only "MAPI".
        /// </summary>
        public NameSpace GetNameSpace(string type)
        {
            return session;
        }

        /// <summary>
        /// Only mail (0) and appointment (1) items are made here and anything else throws; Outlook
        /// also creates contacts, tasks and other types.
        /// </summary>
        public object CreateItem(int itemType)
        {
            OutlookItem item;
            if (itemType == 0)
                item = new MailItem();
            else if (itemType == 1)
                item = new AppointmentItem();
            else
                throw new ArgumentException("Unsupported item type " + itemType);
            item.Session = session;
            return item;
        }
    }

    public class NameSpace
    {
        internal MAPIFolder top;

        public NameSpace()
        {
            string file = Environment.GetEnvironmentVariable("OUTLOOK_STORE");
            if (file == null || file.Length == 0)
                file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "outlook-store.xml");
            XmlDocument doc = new XmlDocument();
            doc.Load(file);
            top = LoadFolder(doc.DocumentElement);
        }

        /// <summary>
        /// IDs here are new GUIDs on every run, whereas Outlook's stay fixed, so an ID from an
        /// earlier run matches nothing.
        /// </summary>
        public string StoreID { get; } = NewID();

        public Folders Folders
        {
            get { return new Folders(new MAPIFolder[] { top }); }
        }

        /// <summary>
        /// Only 6, 9 and 10 are found here and other numbers throw, unlike Outlook, which has more
        /// default folders.
        /// </summary>
        public MAPIFolder GetDefaultFolder(int folderType)
        {
            if (folderType == 6)
                return Find(top, 0, "Inbox");
            if (folderType == 9)
                return Find(top, 1, null);
            if (folderType == 10)
                return Find(top, 2, null);
            throw new ArgumentException("Unsupported default folder " + folderType);
        }

        public MAPIFolder GetFolderFromID(string entryID, string storeID)
        {
            MAPIFolder folder = Find(top, -1, entryID);
            if (folder == null || storeID != StoreID)
                throw new ArgumentException("No folder " + entryID + " in store " + storeID);
            return folder;
        }

        internal static string NewID()
        {
            return Guid.NewGuid().ToString("N").ToUpper();
        }

        // The first folder, depth first, of that type (-1: any) whose name or EntryID is key (null: any).
        internal MAPIFolder Find(MAPIFolder folder, int type, string key)
        {
            if ((type < 0 || folder.DefaultItemType == type) && (key == null || key == folder.Name || key == folder.EntryID))
                return folder;
            foreach (MAPIFolder child in folder.folders)
            {
                MAPIFolder found = Find(child, type, key);
                if (found != null)
                    return found;
            }
            return null;
        }

        private MAPIFolder LoadFolder(XmlElement e)
        {
            int type = e.Name == "CalendarFolder" ? 1 : (e.Name == "ContactsFolder" ? 2 : 0);
            MAPIFolder folder = new MAPIFolder(this, e.GetAttribute("Name"), type);
            foreach (XmlNode node in e.ChildNodes)
            {
                XmlElement child = node as XmlElement;
                if (child == null)
                    continue;
                if (child.Name.EndsWith("Folder"))
                    folder.folders.Add(LoadFolder(child));
                else
                    folder.Add(LoadItem(child));
            }
            return folder;
        }

        private OutlookItem LoadItem(XmlElement e)
        {
            OutlookItem item = (OutlookItem)Activator.CreateInstance(Type.GetType("OutlookStub." + e.Name, true));
            item.Session = this;
            foreach (XmlAttribute a in e.Attributes)
                Set(item, a.Name, a.Value);
            foreach (XmlNode node in e.ChildNodes)
            {
                XmlElement child = node as XmlElement;
                if (child == null)
                    continue;
                if (child.Name == "To" || child.Name == "Cc")
                    ((MailItem)item).AddRecipient(child.Name, child.GetAttribute("Name"), child.GetAttribute("Address"));
                else
                    Set(item, child.Name, child.InnerText.Trim());
            }
            return item;
        }

        private static void Set(object item, string name, string value)
        {
            PropertyInfo p = item.GetType().GetProperty(name);
            if (p == null || !p.CanWrite)
                throw new ArgumentException(item.GetType().Name + " has no field " + name);
            p.SetValue(item, Convert.ChangeType(value, p.PropertyType, CultureInfo.InvariantCulture), null);
        }
    }
}
