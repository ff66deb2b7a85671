/*
 * Wraps one Outlook appointment and reads or writes its fields by name through the shared Type's
 * InvokeMember, on the raw COM object held in itemObject. Instances come from two places. Items
 * and Application fill outType and itemObject after the empty constructor. The search constructor
 * locates an appointment in the default calendar by EntryID. Save is exposed separately from the
 * property setters.
 */
using System;

namespace Outlook
{
    public class AppointmentItem : Item
    {
        public AppointmentItem()
        {
        }

        /// <summary>
        /// Searches the default calendar after narrowing it with the Restrict filter r. It walks
        /// the result with GetFirst and GetNext on one Items object, so the collection's cursor
        /// advances, and stops at the item whose EntryID equals entryID. The loop runs at most
        /// Count steps: with three filtered items it compares the first, second and third in turn.
        /// </summary>
        public AppointmentItem(NameSpace namesp, string r, string entryID)
        {
            outType =  namesp.outType;
            MAPIFolder cal = namesp.GetDefaultFolder(OlDefaultFolders.olFolderCalendar);
            // Keeping the Restrict result in one variable is what lets GetNextAppointment continue
            // from GetFirstAppointment on the same collection.
            Items items = cal.Items.Restrict(r);
            AppointmentItem a = items.GetFirstAppointment();
            for (int i=1;i<=items.Count;i++)
            {
                if (a.EntryID.Equals(entryID))
                    break;
                a = items.GetNextAppointment();
            }
            itemObject = a.itemObject;
        }

        public string EntryID
        {
            get
            {
                return (string)outType.InvokeMember("EntryID", System.Reflection.BindingFlags.GetProperty, null, itemObject, null);
            }
        }

        public OlRecurrenceState RecurrenceState
        {
            get 
			{ 
				// Unboxing cast to the enum: the value Outlook returns must be boxed as that enum
				// or its underlying integer type, or an InvalidCastException is thrown.
				return (OlRecurrenceState)outType.InvokeMember("RecurrenceState",System.Reflection.BindingFlags.GetProperty, null, itemObject, null);
			}
        }

        public int Duration
        {
            get
            {
                // Unboxing cast: a boxed value of any other numeric type throws
                // InvalidCastException rather than being converted.
                return (int)outType.InvokeMember("Duration", System.Reflection.BindingFlags.GetProperty, null, itemObject, null);
            }
        }

        public string Location
        {
            get { return (string)outType.InvokeMember("Location", System.Reflection.BindingFlags.GetProperty, null, itemObject, null); }
            // Like every setter here, this wraps the value in a one-element argument array for
            // SetProperty.
            set { object[] param = { value }; outType.InvokeMember("Location", System.Reflection.BindingFlags.SetProperty, null, itemObject, param); }
        }

        public string Body
        {
            get { return (string)outType.InvokeMember("Body", System.Reflection.BindingFlags.GetProperty, null, itemObject, null); }
			set { object[] param = { value }; outType.InvokeMember("Body",System.Reflection.BindingFlags.SetProperty, null, itemObject, param); }
        }
        public bool AllDayEvent
        {
            get
            {
                return (bool)outType.InvokeMember("AllDayEvent", System.Reflection.BindingFlags.GetProperty, null, itemObject, null);
            }
            set
            {
                object[] param = { value };
                outType.InvokeMember("AllDayEvent", System.Reflection.BindingFlags.SetProperty, null, itemObject, param);
            }
        }

        public DateTime Start
        {
            get 
			{ 
				// Start and End pass DateTime values both ways; nothing here checks that End comes
				// after Start.
				return (DateTime)outType.InvokeMember("Start",System.Reflection.BindingFlags.GetProperty, null, itemObject, null);
			}
			set 
			{ 
				object[] param = { value };
				outType.InvokeMember("Start",System.Reflection.BindingFlags.SetProperty, null, itemObject, param);
			}

        }

        public DateTime End
        {
            get
            {
                return (DateTime)outType.InvokeMember("End", System.Reflection.BindingFlags.GetProperty, null, itemObject, null);
            }
            set
            {
                object[] param = { value };
                outType.InvokeMember("End", System.Reflection.BindingFlags.SetProperty, null, itemObject, param);
            }

        }

        public void Delete()
        {
            outType.InvokeMember("Delete", System.Reflection.BindingFlags.InvokeMethod, null, itemObject, null);
        }

        public void Save()
        {
            // Writes the values set through the setters back to the item through Outlook's Save.
            outType.InvokeMember("Save", System.Reflection.BindingFlags.InvokeMethod, null, itemObject, null);
        }
		public string Subject
		{
			get { return (string) outType.InvokeMember("Subject",System.Reflection.BindingFlags.GetProperty,null,itemObject,null); }
			set 
			{ 
				Object[] param={value};
				outType.InvokeMember("Subject", System.Reflection.BindingFlags.SetProperty,null,itemObject,param);
			}
		}
    }
}
