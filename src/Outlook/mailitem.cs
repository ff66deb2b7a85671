/*
 * Wraps one Outlook mail item for reading, addressing, replying and moving, and calls each member
 * by name on itemObject through the shared Type. Reply, ReplyAll and Forward each return a new
 * wrapper around the item Outlook creates, reusing this wrapper's Type, so the result can then be
 * filled in through To, Subject and Body. CC and BCC can only be written here, and Recipients
 * comes back as the raw COM object.
 */
using System;

namespace Outlook
{
    public class MailItem : Item
    {
        /// <summary>
        /// Passes folder.MAPIObject, the raw folder object, because the late-bound call needs the
        /// COM object rather than the MAPIFolder wrapper.
        /// </summary>
        public void Move(MAPIFolder folder)
        {
            object[] param = { folder.MAPIObject };
            outType.InvokeMember("Move", System.Reflection.BindingFlags.InvokeMethod,null,itemObject,param);
        }

        public string EntryID
        {
            get
			{
				return (string)outType.InvokeMember("EntryID", System.Reflection.BindingFlags.GetProperty, null, itemObject, null);
			}
		}

		public OlObjectClass Class
		{
			get
			{
				// Unboxing cast to OlObjectClass: the value from Outlook must be boxed as that
				// enum or its underlying type, or the cast throws.
				return (OlObjectClass)outType.InvokeMember("Class", System.Reflection.BindingFlags.GetProperty, null, itemObject, null);
			}
		}

        public void Delete()
        {
            outType.InvokeMember("Delete", System.Reflection.BindingFlags.InvokeMethod, null, itemObject, null);
        }

        /// <summary>
        /// The returned wrapper points at the new object Outlook's Reply produces, not at this
        /// item.
        /// </summary>
        public MailItem Reply()
        {
            MailItem newMailItem = new MailItem();
            newMailItem.outType = outType;
            newMailItem.itemObject = outType.InvokeMember("Reply", System.Reflection.BindingFlags.InvokeMethod, null, itemObject, null);
            return newMailItem;
        }

        public MailItem ReplyAll()
        {
            MailItem newMailItem = new MailItem();
            newMailItem.outType = outType;
            newMailItem.itemObject = outType.InvokeMember("ReplyAll", System.Reflection.BindingFlags.InvokeMethod, null, itemObject, null);
            return newMailItem;
        }

        public MailItem Forward()
        {
            MailItem newMailItem = new MailItem();
            newMailItem.outType = outType;
            newMailItem.itemObject = outType.InvokeMember("Forward", System.Reflection.BindingFlags.InvokeMethod, null, itemObject, null);
            return newMailItem;
        }

        public string Subject
        {
            get
            {
                return (string)outType.InvokeMember("Subject", System.Reflection.BindingFlags.GetProperty, null, itemObject, null);
            }
            set
            {
                Object[] param = { value };
                outType.InvokeMember("Subject", System.Reflection.BindingFlags.SetProperty, null, itemObject, param);
            }
        }

        public string To
        {
            get
            {
                return (string)outType.InvokeMember("To", System.Reflection.BindingFlags.GetProperty, null, itemObject, null);
            }
            set
            {
                Object[] param = { value };
                outType.InvokeMember("To", System.Reflection.BindingFlags.SetProperty, null, itemObject, param);
            }
        }

        public string CC
        {
            set
            {
                Object[] param = { value };
                outType.InvokeMember("CC", System.Reflection.BindingFlags.SetProperty, null, itemObject, param);
            }
        }

        public string BCC
        {
            set
            {
                Object[] param = { value };
                outType.InvokeMember("BCC", System.Reflection.BindingFlags.SetProperty, null, itemObject, param);
            }
        }

        public string Body
        {
            get
            {
                return (string)outType.InvokeMember("Body", System.Reflection.BindingFlags.GetProperty, null, itemObject, null);
            }
            set
            {
                Object[] param = { value };
                outType.InvokeMember("Body", System.Reflection.BindingFlags.SetProperty, null, itemObject, param);
            }
        }

        public string HTMLBody
        {
            get
            {
                return (string)outType.InvokeMember("HTMLBody", System.Reflection.BindingFlags.GetProperty, null, itemObject, null);
            }
        }

        /// <summary>
        /// Returned unwrapped, so callers must reach its members on their own through reflection.
        /// </summary>
        public object Recipients
        {
            get
            {
                return outType.InvokeMember("Recipients", System.Reflection.BindingFlags.GetProperty, null, itemObject, null);
            }
        }

		public string ReceivedTime
		{
			get
			{
				// Text comes from the returned object's ToString, so for a DateTime its format
				// follows the current thread's culture.
				return outType.InvokeMember("ReceivedTime", System.Reflection.BindingFlags.GetProperty, null, itemObject, null).ToString();
			}
		}
    }
}
