/*
 * Gives names to the numeric Outlook codes for item types, default folders, the mail object class
 * and recurrence states; the stub matches on these numbers.
 */
namespace Outlook
{
    public enum OlItemType
    {
        olMailItem = 0,
        olAppointmentItem = 1
    }

    public enum OlDefaultFolders
    {
        olFolderInbox = 6,
        olFolderCalendar = 9,
        olFolderContacts = 10
    }

    public enum OlObjectClass
    {
        olMail = 43
    }

    public enum OlRecurrenceState
    {
        olApptNotRecurring = 0,
        olApptMaster = 1,
        olApptOccurrence = 2,
        olApptException = 3
    }
}
