/*
 * One mail folder entry built by PIMServer.returnFolders, with a colon-joined path name.
 */
namespace PIMWeb
{
    public class MailFolder
    {
        public string entryID;
        public string parent;
        public string name;
        public int count;
    }
}
