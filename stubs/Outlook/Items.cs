// Stand-in for Outlook's mail, appointment and contact items (see OutlookType.cs); it is not Outlook.
using System;
using System.Collections;

namespace OutlookStub
{
    public class OutlookItem
    {
        internal NameSpace Session;
        internal MAPIFolder Parent;

        public string EntryID { get; } = NameSpace.NewID();

        public string Subject { get; set; } = "";

        public string Body { get; set; } = "";

        public void Delete()
        {
            Parent.items.Remove(this);
            Parent = null;
        }
    }

    public class Recipient
    {
        public string Name { get; set; }

        public string Address { get; set; }
    }

    public class MailItem : OutlookItem
    {
        private ArrayList recipients = new ArrayList();

        public int Class
        {
            get { return 43; }
        }

        public string To { get; set; } = "";

        public string CC { get; set; } = "";

        public string BCC { get; set; } = "";

        public string HTMLBody { get; set; } = "";

        public DateTime ReceivedTime { get; set; }

        public string SenderName { get; set; } = "";

        public string SenderEmailAddress { get; set; } = "";

        public IEnumerable Recipients
        {
            get { return recipients; }
        }

        /// <summary>
        /// Reply, ReplyAll and Forward here only make a mail with a prefixed subject; Outlook's
        /// also address it and carry the original text.
        /// </summary>
        public MailItem Reply()
        {
            return Answer("RE: ");
        }

        public MailItem ReplyAll()
        {
            return Answer("RE: ");
        }

        public MailItem Forward()
        {
            return Answer("FW: ");
        }

        public void Move(MAPIFolder folder)
        {
            folder.Add(this);
        }

        public void Send()
        {
            ReceivedTime = DateTime.Now;
            Session.Find(Session.top, 0, "Sent Items").Add(this);
        }

        internal void AddRecipient(string kind, string name, string address)
        {
            Recipient r = new Recipient();
            r.Name = name;
            r.Address = address;
            recipients.Add(r);
            if (kind == "To")
                To = To.Length == 0 ? name : To + "; " + name;
            else
                CC = CC.Length == 0 ? name : CC + "; " + name;
        }

        private MailItem Answer(string prefix)
        {
            MailItem answer = new MailItem();
            answer.Session = Session;
            answer.Subject = prefix + Subject;
            return answer;
        }
    }

    public class AppointmentItem : OutlookItem
    {
        public string Location { get; set; } = "";

        public DateTime Start { get; set; }

        public DateTime End { get; set; }

        public int Duration
        {
            get { return (int)(End - Start).TotalMinutes; }
        }

        public bool AllDayEvent { get; set; }

        public bool IsRecurring { get; set; }

        /// <summary>
        /// Only 0 or 1 here; Outlook also reports occurrences (2) and exceptions (3).
        /// </summary>
        public int RecurrenceState
        {
            get { return IsRecurring ? 1 : 0; }
        }

        public void Save()
        {
            if (Parent == null)
                Session.GetDefaultFolder(9).Add(this);
        }
    }

    public class ContactItem : OutlookItem
    {
        public string FileAs { get; set; } = "";

        public string FullName { get; set; } = "";

        public string CompanyName { get; set; } = "";

        public string JobTitle { get; set; } = "";

        public string HomeTelephoneNumber { get; set; } = "";

        public string BusinessTelephoneNumber { get; set; } = "";

        public string BusinessAddress { get; set; } = "";

        public string Email1Address { get; set; } = "";
    }
}
