// Stand-in for Outlook's Folders, MAPIFolder and Items (see OutlookType.cs); it is not Outlook.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace OutlookStub
{
    public class Folders
    {
        private IList list;

        public Folders(IList folders)
        {
            list = folders;
        }

        public int Count
        {
            get { return list.Count; }
        }

        /// <summary>
        /// Only a number from 1 is taken here; Outlook's Folders.Item also takes a folder name.
        /// </summary>
        public MAPIFolder Item(int index)
        {
            return (MAPIFolder)list[index - 1];
        }
    }

    public class MAPIFolder
    {
        internal ArrayList items = new ArrayList();
        internal ArrayList folders = new ArrayList();
        private NameSpace session;

        public MAPIFolder(NameSpace ns, string name, int type)
        {
            session = ns;
            Name = name;
            DefaultItemType = type;
        }

        public int DefaultItemType { get; }

        public string Name { get; }

        public string EntryID { get; } = NameSpace.NewID();

        public string StoreID
        {
            get { return session.StoreID; }
        }

        public Items Items
        {
            get { return new Items(this); }
        }

        public Folders Folders
        {
            get { return new Folders(folders); }
        }

        internal void Add(OutlookItem item)
        {
            if (item.Parent != null)
                item.Parent.items.Remove(item);
            item.Parent = this;
            items.Add(item);
        }
    }

    // A live view of its folder: every call reads the folder anew through the view's filters and sort.
    public class Items
    {
        private MAPIFolder folder;
        private List<Filter> filters = new List<Filter>();
        private string sortProperty;
        private bool descending;
        private int place;

        public Items(MAPIFolder f)
        {
            folder = f;
        }

        /// <summary>
        /// Stored and copied but never read: recurring appointments are not expanded into
        /// occurrences here, as Outlook does when this is set.
        /// </summary>
        public bool IncludeRecurrences { get; set; }

        public int Count
        {
            get { return List().Length; }
        }

        public object this[int index]
        {
            get
            {
                // An index out of range gives null here, where Outlook raises an error.
                place = index;
                return At(index);
            }
        }

        public object GetFirst()
        {
            place = 1;
            return At(place);
        }

        public object GetNext()
        {
            place++;
            return At(place);
        }

        public Items Restrict(string filter)
        {
            Items restricted = new Items(folder);
            restricted.filters.AddRange(filters);
            restricted.filters.Add(new Filter(filter));
            restricted.sortProperty = sortProperty;
            restricted.descending = descending;
            restricted.IncludeRecurrences = IncludeRecurrences;
            return restricted;
        }

        // order 1 sorts descending, any other ascending.
        public void Sort(string property, int order)
        {
            sortProperty = property.Trim('[', ']');
            descending = order == 1;
        }

        private object At(int index)
        {
            object[] list = List();
            return (index >= 1 && index <= list.Length) ? list[index - 1] : null;
        }

        private object[] List()
        {
            IEnumerable<object> list = folder.items.Cast<object>().Where(item => filters.All(f => f.Match(item)));
            if (sortProperty != null)
            {
                Func<object, IComparable> key = item => (IComparable)Filter.Value(item, sortProperty);
                list = descending ? list.OrderByDescending(key) : list.OrderBy(key);
            }
            return list.ToArray();
        }
    }
}
