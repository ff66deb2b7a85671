/*
 * Holds the server settings that PIMServer saves and loads as XML. The field initializers are the
 * defaults, both for a new config and for any element the XML leaves out. An empty password
 * disables logon for that account.
 */
using System;

namespace PIMWeb
{
    [Serializable()]
    public class ConfigInfo
    {
        public int port = 8080;
        public string username = "";
        public string password = "";
        public string guestUsername = "guest";
        public string guestPassword = "";
        public bool enableHTML = true;
        public bool enableWML = true;
        public string domainName = "";
        public string regName = "";
        public string licenseKey = "";
        public bool enableForward = false;
        public string forwardAddress = "";
        public bool guestInboxAccess = false;
        public bool guestCalendarAccess = true;
        public bool guestContactsAccess = false;
    }
}
