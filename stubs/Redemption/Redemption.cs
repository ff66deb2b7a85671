// Stand-in for Redemption, the outside COM library that PIMWeb uses to read mail and contact
// fields without Outlook's security prompts. It is not the library: it holds only the members
// that PIMWeb calls, and reads each field late-bound from the wrapped item's own type.
using System;
using System.Collections;
using System.Reflection;

namespace Redemption
{
    public class SafeItem
    {
        public object Item;

        protected object Get(object target, string name)
        {
            return target.GetType().InvokeMember(name, BindingFlags.GetProperty, null, target, null);
        }

        public string Body
        {
            get { return (string)Get(Item, "Body"); }
        }
    }

    public class SafeMailItem : SafeItem
    {
        public string SenderName
        {
            get { return (string)Get(Item, "SenderName"); }
        }

        public string To
        {
            get { return (string)Get(Item, "To"); }
        }

        public string CC
        {
            get { return (string)Get(Item, "CC"); }
        }

        /// <summary>
        /// Only Address is filled here; Redemption's AddressEntry also carries the sender's Name
        /// and other fields.
        /// </summary>
        public AddressEntry Sender
        {
            get
            {
                AddressEntry sender = new AddressEntry();
                sender.Address = (string)Get(Item, "SenderEmailAddress");
                return (sender);
            }
        }

        public SafeRecipients Recipients
        {
            get
            {
                SafeRecipients recipients = new SafeRecipients();
                foreach (object r in (IEnumerable)Get(Item, "Recipients"))
                {
                    SafeRecipient recipient = new SafeRecipient();
                    recipient.Name = (string)Get(r, "Name");
                    recipient.Address = (string)Get(r, "Address");
                    recipients.Add(recipient);
                }
                return (recipients);
            }
        }

        public void Send()
        {
            Item.GetType().InvokeMember("Send", BindingFlags.InvokeMethod, null, Item, null);
        }
    }

    public class SafeMailItemClass : SafeMailItem
    {
    }

    public class SafeContactItem : SafeItem
    {
        public string Email1Address
        {
            get { return (string)Get(Item, "Email1Address"); }
        }
    }

    public class SafeContactItemClass : SafeContactItem
    {
    }

    public class AddressEntry
    {
        public string Address;
    }

    public class SafeRecipient
    {
        public string Name;
        public string Address;
    }

    public class SafeRecipients : ArrayList
    {
    }
}
