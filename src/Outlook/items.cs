/*
 * Wraps an Outlook item collection and turns its elements into typed wrappers that all share the
 * collection's Type. Elements can be fetched by index or walked with GetFirst and GetNext.
 * Restrict yields a filtered collection wrapped the same way. The typed accessors only choose the
 * wrapper class and do not check what kind of item Outlook returned, so the caller must pick the
 * one matching the folder.
 */
using System;

namespace Outlook
{

    public class Items
    {
        public Type outType;
        public object itemsObject;
        public int Count
        {
            get
            {
                return (int)outType.InvokeMember("Count", System.Reflection.BindingFlags.GetProperty, null, itemsObject, null);
            }
        }

        /// <summary>
        /// Reads the indexed Item property with i as its argument; MailItem, ContactItem and
        /// AppointmentItem fetch the same element and differ only in the wrapper returned.
        /// </summary>
        public MailItem MailItem(int i)
        {
            MailItem ret = new MailItem();
            ret.outType = outType;
            object[] param = { i };
            ret.itemObject = outType.InvokeMember("Item", System.Reflection.BindingFlags.GetProperty, null, itemsObject, param);
            return ret;
        }

        public ContactItem ContactItem(int i)
        {
            ContactItem ret = new ContactItem();
            ret.outType = outType;
            object[] param = { i };
            ret.itemObject = outType.InvokeMember("Item", System.Reflection.BindingFlags.GetProperty, null, itemsObject, param);
            return ret;
        }

        public AppointmentItem AppointmentItem(int i)
        {
            AppointmentItem ret = new AppointmentItem();
            ret.outType = outType;
            object[] param = { i };
            ret.itemObject = outType.InvokeMember("Item", System.Reflection.BindingFlags.GetProperty, null, itemsObject, param);
            return ret;
        }

        /// <summary>
        /// GetFirst starts the collection's cursor and GetNext advances it, so both must be called
        /// on this same Items instance; the appointment and contact variants share one cursor.
        /// </summary>
        public AppointmentItem GetFirstAppointment()
        {
            AppointmentItem ret = new AppointmentItem();
            ret.outType = outType;
            ret.itemObject = outType.InvokeMember("GetFirst", System.Reflection.BindingFlags.InvokeMethod, null, itemsObject, null);
            return ret;
        }

        public AppointmentItem GetNextAppointment()
        {
            AppointmentItem ret = new AppointmentItem();
            ret.outType = outType;
            ret.itemObject = outType.InvokeMember("GetNext", System.Reflection.BindingFlags.InvokeMethod, null, itemsObject, null);
            return ret;
        }

        public ContactItem GetFirstContact()
        {
            ContactItem ret = new ContactItem();
            ret.outType = outType;
            ret.itemObject = outType.InvokeMember("GetFirst", System.Reflection.BindingFlags.InvokeMethod, null, itemsObject, null);
            return ret;
        }

        public ContactItem GetNextContact()
        {
            ContactItem ret = new ContactItem();
            ret.outType = outType;
            ret.itemObject = outType.InvokeMember("GetNext", System.Reflection.BindingFlags.InvokeMethod, null, itemsObject, null);
            return ret;
        }

        /// <summary>
        /// Passes the spec and order straight to Outlook's Sort on this collection, which affects
        /// later GetFirst and GetNext walks over it.
        /// </summary>
        public void Sort(string spec, int order)
        {
            Object[] param = { spec, order };
            outType.InvokeMember("Sort", System.Reflection.BindingFlags.InvokeMethod, null, itemsObject, param);
        }

        public bool IncludeRecurrences
        {
            set
            {
                object[] param = { value };
                outType.InvokeMember("IncludeRecurrences", System.Reflection.BindingFlags.SetProperty, null, itemsObject, param);
            }

            get
            {
                return (bool)outType.InvokeMember("IncludeRecurrences", System.Reflection.BindingFlags.GetProperty, null, itemsObject, null);
            }
        }

		/// <summary>
		/// Returns a new wrapper over the collection Outlook returns for the filter;
		/// AppointmentItem's search constructor walks that result with GetFirst and GetNext.
		/// </summary>
		public Items Restrict(string r)
		{
			Object[] param={r};
			Items items = new Items();
			items.outType = outType;
			items.itemsObject = outType.InvokeMember("Restrict",System.Reflection.BindingFlags.InvokeMethod,null,itemsObject,param);
			return(items);
		}

    }
}
