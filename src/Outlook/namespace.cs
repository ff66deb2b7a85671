/*
 * Wraps the Outlook namespace returned by Application.GetNameSpace and hands out folder wrappers
 * that carry the same Type. These are the top-level folder collection, a default folder such as
 * the calendar, or a folder reopened from its entry and store IDs.
 */
using System;
using System.Reflection;


namespace Outlook
{
    public class NameSpace
    {
        public Type outType;
        public object nsObject;

        public Folders Folders
        {
            get
            {
                Folders folders = new Folders();
                folders.outType = outType;
                folders.fcObject = outType.InvokeMember("Folders",System.Reflection.BindingFlags.GetProperty, null, nsObject, null);
                return (folders);
            }
        }

        public MAPIFolder GetDefaultFolder(OlDefaultFolders defaultFolder)
        {
            object[] param ={ defaultFolder };
            MAPIFolder fold=new MAPIFolder();
            fold.MAPIObject = outType.InvokeMember("GetDefaultFolder", System.Reflection.BindingFlags.InvokeMethod, null, nsObject, param);
            fold.outType = outType;
            return(fold);
        }

        /// <summary>
        /// folderID and storeID are the EntryID and StoreID strings read from a MAPIFolder, passed
        /// to Outlook in that order.
        /// </summary>
        public MAPIFolder GetFolderFromID(string folderID, string storeID)
        {
            object[] param = {folderID,storeID};
            MAPIFolder fold = new MAPIFolder();
            fold.MAPIObject = outType.InvokeMember("GetFolderFromID", System.Reflection.BindingFlags.InvokeMethod, null, nsObject, param);
            fold.outType = outType;
            return (fold);
        }

    }
}
