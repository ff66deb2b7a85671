/*
 * Wraps an Outlook folder collection. Count gives its size and Item(i) wraps the i-th folder,
 * indexed from 1, as PIMServer.returnFolders does when it walks from 1 to Count.
 */
using System;
using System.Reflection;

namespace Outlook
{
    public class Folders
    {
        public Type outType;
        public object fcObject;

        public int Count
        {
            get
            {
                return (int)outType.InvokeMember("Count", System.Reflection.BindingFlags.GetProperty, null, fcObject, null);
            }
        }

        public MAPIFolder Item(int i)
        {
            MAPIFolder fc = new MAPIFolder();
            fc.outType = outType;
            Object[] param = { i };
            fc.MAPIObject = outType.InvokeMember("Item", System.Reflection.BindingFlags.InvokeMethod, null, fcObject, param);
            return (fc);
        }
    }
}
