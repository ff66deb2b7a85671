/*
 * Wraps one Outlook folder and exposes its identity, default item kind, contents and subfolders by
 * name through the shared Type. Items and Folders build a new wrapper on each read by invoking the
 * property again. Code that walks a collection with GetFirst and GetNext should therefore hold one
 * Items instance.
 */
using System;
using System.Reflection;

namespace Outlook
{
    public class MAPIFolder
    {
        public Type outType;
        public object MAPIObject;


		
		public OlItemType DefaultItemType
		{
			get 
			{
				// PIMServer.returnFolders keeps only folders whose value here is olMailItem.
				return (OlItemType)outType.InvokeMember("DefaultItemType",System.Reflection.BindingFlags.GetProperty,null,MAPIObject,null);
			}
		}
        public string Name
        {
            get
            {
                return (string)outType.InvokeMember("Name", System.Reflection.BindingFlags.GetProperty, null, MAPIObject, null);
            }
        }

        public string EntryID
        {
            get
            {
                return (string)outType.InvokeMember("EntryID", System.Reflection.BindingFlags.GetProperty, null, MAPIObject, null);
            }
        }

        /// <summary>
        /// Together with EntryID, this is what NameSpace.GetFolderFromID takes to reopen the
        /// folder.
        /// </summary>
        public string StoreID
        {
            get
            {
                return (string)outType.InvokeMember("StoreID", System.Reflection.BindingFlags.GetProperty, null, MAPIObject, null);

            }
        }

        public Items Items
        {
            get 
			{ 
				Items items = new Items();
				items.outType = outType;
				items.itemsObject = outType.InvokeMember("Items",System.Reflection.BindingFlags.GetProperty,null,MAPIObject,null);
                return (items);
			}
        }

        public Folders Folders
        {
            get
            {
                Folders folders = new Folders();
                folders.outType = outType;
                folders.fcObject = outType.InvokeMember("Folders",System.Reflection.BindingFlags.GetProperty, null, MAPIObject, null);
                return(folders); 
            }
        }

    }
}
