/*
 * One dispatch entry: a command prefix, the permitted session levels, the handler, whether it
 * serves logged-off requests, and a menu label.
 */
namespace PIMWeb
{
    public class ResponsePage
    {
        public string command;
        public ResponseMethod method;
        public loggedState permission;
        public bool logon;
        public string menuName;

        public ResponsePage(string c, loggedState p, ResponseMethod m, bool l, string mn)
        {
            command = c;
            permission = p;
            method = m;
            logon = l;
            menuName = mn;

        }
    }
}
