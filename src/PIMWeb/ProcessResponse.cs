/*
 * Handles one HTTP request per instance on its own thread. Run parses the request line, the
 * headers and any POST body, and restores the session from the PIMWEB cookie. It then writes the
 * status and cookie headers and dispatches to the first matching handler in validResponses.
 * Sessions live in a static concurrent map from random token to access level and UTC expiry,
 * shared by all threads; outCookie creates, refreshes or removes entries and sends the token back.
 * Logging on is a plogon request whose NAME and PW parameters are checked against the configured
 * full and guest accounts.
 */
using System;
using System.Net.Sockets;
using System.IO;
using System.Text;
using System.Globalization;
using System.Web;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Security.Cryptography;

namespace PIMWeb
{
    public class ProcessResponse
    {
        private Socket rSocket;
        private NetworkStream tcpStream;
        private PIMServer server;
        /// <summary>
        /// Access level for this request; it stays Off unless a valid cookie or a successful plogon
        /// sets it.
        /// </summary>
        private loggedState session = loggedState.Off;
        /// <summary>
        /// Token of the current session entry; outCookie reuses it so a refreshed session keeps the
        /// same token.
        /// </summary>
        private string sessionToken = null;
        /// <summary>
        /// Maps a token to its level and UTC expiry. Expired entries are removed when looked up, or
        /// in a sweep when outCookie mints a new token.
        /// </summary>
        private static readonly ConcurrentDictionary<string, KeyValuePair<loggedState, DateTime>> sessions =
            new ConcurrentDictionary<string, KeyValuePair<loggedState, DateTime>>();

        /// <summary>
        /// Renders 32 bytes from a cryptographic RNG as hex with the dashes removed, giving a
        /// 64-character token.
        /// </summary>
        private static string newSessionToken()
        {
            byte[] bytes = new byte[32];
            using (RNGCryptoServiceProvider rng = new RNGCryptoServiceProvider())
            {
                rng.GetBytes(bytes);
            }
            return BitConverter.ToString(bytes).Replace("-", "");
        }

        /// <summary>
        /// Extracts the PIMWEB value from a Cookie header line, up to the next semicolon or the end
        /// of the line: 'Cookie: a=1; PIMWEB=AB12; b=2' gives AB12. Returns Off with a null token
        /// when the cookie is absent, empty, unknown or expired, and drops an expired entry.
        /// </summary>
        private static loggedState lookupSession(string cookieLine, out string token)
        {
            token = null;
            int start = cookieLine.IndexOf("PIMWEB=");
            if (start < 0)
                return loggedState.Off;
            start += "PIMWEB=".Length;
            int end = cookieLine.IndexOf(';', start);
            string value = (end >= 0 ? cookieLine.Substring(start, end - start) : cookieLine.Substring(start)).Trim();
            KeyValuePair<loggedState, DateTime> entry;
            if (value.Length == 0 || !sessions.TryGetValue(value, out entry))
                return loggedState.Off;
            if (entry.Value < DateTime.UtcNow)
            {
                sessions.TryRemove(value, out entry);
                return loggedState.Off;
            }
            token = value;
            return entry.Key;
        }

        /// <summary>
        /// Writes one Set-Cookie header, so it must be called before the blank line that ends the
        /// headers. FULL or GUEST stores a session and sends its token as the value. It reuses
        /// sessionToken when that token already maps to the same level; otherwise it sweeps expired
        /// entries and mints a new token. Any other mode, such as LOGGEDOFF, removes the current
        /// session and sends the mode text itself.
        /// </summary>
        public void outCookie(StreamWriter writer, string mode)
        {
            DateTime expires = DateTime.Now;
            string gmtcookietime;
            string cookie;
            string value = mode;
            KeyValuePair<loggedState, DateTime> entry;
            loggedState state = mode == "FULL" ? loggedState.Full :
                                (mode == "GUEST" ? loggedState.Guest : loggedState.Off);

            if (state != loggedState.Off)
            {
                if (sessionToken == null || !sessions.TryGetValue(sessionToken, out entry) || entry.Key != state)
                {
                    foreach (KeyValuePair<string, KeyValuePair<loggedState, DateTime>> s in sessions)
                    {
                        if (s.Value.Value < DateTime.UtcNow)
                            sessions.TryRemove(s.Key, out entry);
                    }
                    sessionToken = newSessionToken();
                }
                // Each call moves the server-side expiry 30 minutes ahead, matching the cookie's
                // expires time, so every request extends the session.
                sessions[sessionToken] = new KeyValuePair<loggedState, DateTime>(state, DateTime.UtcNow.AddMinutes(30));
                value = sessionToken;
            }
            else if (sessionToken != null)
            {
                sessions.TryRemove(sessionToken, out entry);
                sessionToken = null;
            }

            expires = expires.ToUniversalTime();
            expires = expires.AddMinutes(30);
            // The invariant culture keeps the abbreviated day name in English whatever the
            // server's locale; the month is written as a number.
            gmtcookietime = expires.ToString("ddd, dd-MM-yy HH:mm:ss",
                                  DateTimeFormatInfo.InvariantInfo);
            cookie = "Set-Cookie: PIMWEB=" + value + "; path=/; expires=" + gmtcookietime + " GMT+00:00";
            // The domain attribute is added only when config.domainName is non-empty.
            if (server.config.domainName.Length > 0)
                cookie = cookie + "; domain=" + server.config.domainName;
            writer.WriteLine(cookie);
        }

        /// <summary>
        /// The full account is checked before the guest account, so identical credentials on both
        /// yield Full. An empty configured password never matches and leaves that account disabled,
        /// so the default empty guestPassword turns guest logon off.
        /// </summary>
        public loggedState processLogon(string parameters)
        {
            if (Response.getParameter("NAME", parameters) == server.config.username &&
                Response.getParameter("PW", parameters) == server.config.password && server.config.password.Length > 0)
                return (loggedState.Full);
            if (Response.getParameter("NAME", parameters) == server.config.guestUsername &&
                Response.getParameter("PW", parameters) == server.config.guestPassword && server.config.guestPassword.Length > 0)
                return (loggedState.Guest);
            return (loggedState.Off);

        }


        /// <summary>
        /// Dispatch table read in order: Run serves the first entry whose command is a prefix of
        /// the request command and whose permission shares a flag with the session level. Only the
        /// logon entry has the logon flag set, so a logged-off request gets that page whatever it
        /// asked for. Logoff uses the same handler.
        /// </summary>
        public static ResponsePage [] validResponses =
        {
            new ResponsePage("inbox",loggedState.Full,
                new ResponseMethod(Response.outInbox),false,"Inbox"),
            new ResponsePage("contacts",loggedState.Full,
                new ResponseMethod(Response.outContacts),false,"Contacts"),
            new ResponsePage("calendar",loggedState.Full | loggedState.Guest,
                new ResponseMethod(Response.outCalendar),false,"Calendar"),
            new ResponsePage("logon",loggedState.Full | loggedState.Guest,
                new ResponseMethod(Response.outLogon),true,""),
            new ResponsePage("logoff",loggedState.Full | loggedState.Guest,
                new ResponseMethod(Response.outLogon),false,""),
            new ResponsePage("contactdetail", loggedState.Full,
                new ResponseMethod(Response.outContactDetail),false,""),
            new ResponsePage("messagedetail", loggedState.Full,
                new ResponseMethod(Response.outMessage),false,""),
            new ResponsePage("appointmentdetail", loggedState.Full | loggedState.Guest,
                new ResponseMethod(Response.outAppointment),false,""),
            new ResponsePage("editappointment", loggedState.Full | loggedState.Guest,
                new ResponseMethod(Response.outEditAppointment),false,""),
            new ResponsePage("compose", loggedState.Full,
                new ResponseMethod(Response.outCompose),false,""),
            new ResponsePage("send", loggedState.Full,
                new ResponseMethod(Response.send),false,""),
            new ResponsePage("saveapt", loggedState.Full | loggedState.Guest,
                new ResponseMethod(Response.saveApt),false,""),
            new ResponsePage("home",loggedState.Full,
                new ResponseMethod(Response.outHome),false,"Home"),

        };

        public ProcessResponse(Socket newSocket, PIMServer s)
        {
            rSocket = newSocket;
            server = s;
        }

        public void Run()
        {
            try
            {
                tcpStream = new NetworkStream(rSocket);
                StreamReader rdr = new StreamReader(tcpStream);
                StreamWriter writer;

                // Output is ASCII-encoded, and AutoFlush sends each header line as soon as it is
                // written.
                writer = new StreamWriter(tcpStream, new ASCIIEncoding());
                writer.AutoFlush = true;

                string command = "";
                string parameters = "";
                int contentLength = 0;
                bool wml = false;

                string temp;
                session = loggedState.Off;

                string line = rdr.ReadLine();
                // For 'GET /inbox HTTP/1.1', IndexOf finds HTTP at 11 and Substring(5, 5) gives
                // inbox, dropping the leading slash; any query string stays attached.
                if (line.StartsWith("GET"))
                {
                    command = line.Substring(5, line.IndexOf("HTTP") - 6);
                }

                else
                    if (line.StartsWith("POST"))
                {
                    // For 'POST /plogon HTTP/1.1', HTTP is at 13 and Substring(6, 6) gives plogon.
                    // Any other method leaves command empty.
                    command = line.Substring(6, line.IndexOf("HTTP") - 7);
                }

                // Reads headers up to the blank line that ends them; a later valid Cookie line
                // overrides an earlier one.
                while ((temp=rdr.ReadLine())!=null)
                {

                    if (temp.StartsWith("Cookie:"))
                    {
                        string token;
                        loggedState found = lookupSession(temp, out token);
                        if (found != loggedState.Off)
                        {
                            session = found;
                            sessionToken = token;
                        }
                    }

                    if (temp.StartsWith("Content-Length") || temp.StartsWith("Content-length"))
                    {
                        int pos = temp.IndexOf(' ');
                        // Takes everything after the first space, so 'Content-Length: 42' gives
                        // 42; a malformed value throws and ends the request through the catch.
                        contentLength = int.Parse(temp.Substring(pos + 1, temp.Length - pos - 1));
                    }
                    if (temp.Length==0)
                        break;

                }


                if (line.StartsWith("POST"))
                {
                    // Reads exactly contentLength characters of body into parameters, one char at
                    // a time.
                    for (int i = 1; i <= contentLength; i++)
                    {
                        char letter = (char)rdr.Read();
                        parameters = parameters + letter;
                    }
                }

                // A wml prefix selects WML output. When WML or HTML output is disabled in config,
                // the connection is closed without any response.
                if (command.StartsWith("wml"))
                {
                    if (!server.config.enableWML)
                    { clean(); return; }
                    writer.WriteLine("HTTP/1.1 200 OK");
                    writer.WriteLine("Content-Type: text/vnd.wap.wml; charset=iso-8859-1");
                    writer.WriteLine("Cache-Control: must-revalidate, max-age=0");
                    writer.WriteLine("Expires: Sun, 10 Jan 2000 0:9:00:00 GMT");
                    wml = true;
                    // Dropping the first four characters turns 'wml/inbox' into inbox.
                    command = command.Substring(4, command.Length - 4);
                }
                else
                {
                    if (!server.config.enableHTML)
                    { clean(); return; }
                    writer.WriteLine("HTTP/1.1 200 OK");
                    writer.WriteLine("Connection: close");
                    writer.WriteLine("Cache-Control: Max-age = 0");
                    writer.WriteLine("Content-Type: text/html; charset=US-ASCII");
                }

                // LOGIN

                if (command.StartsWith("logoff"))
                    outCookie(writer, "LOGGEDOFF");
                else
                    if (session == loggedState.Full)
                    outCookie(writer, "FULL");
                else
                    if (session == loggedState.Guest)
                    outCookie(writer, "GUEST");

                // For GET the query string becomes the parameters, so 'calendar?day=3' gives
                // day=3; a POST keeps its body instead.
                if (command.IndexOf('?') >= 0 && !line.StartsWith("POST"))
                {
                    int l = command.IndexOf('?') + 1;
                    parameters = command.Substring(l, command.Length - l);
                }

                if (command.StartsWith("plogon"))
                {
                    // The credential check replaces any session restored from a cookie, so a
                    // failed plogon leaves the request logged off.
                    session = processLogon(parameters);
                    // Clearing the token makes outCookie mint a new one rather than reuse the
                    // token from an earlier cookie.
                    sessionToken = null;


                    // On success the command is rewritten to the landing page, home for WML and
                    // inbox for HTML. Parameters are cleared so the credentials are not handed to
                    // that page.
                    if (session == loggedState.Full)
                    {
                        outCookie(writer, "FULL");

                        if (wml == true)
                            command = "home";
                        else
                            command = "inbox";
                        parameters = "";

                    }

                    // A guest lands on the calendar, one of the pages the guest level may reach.
                    if (session == loggedState.Guest)
                    {
                        outCookie(writer, "GUEST");
                        command = "calendar";
                        parameters = "";

                    }

                }
                // End Logon

                writer.WriteLine();
                // The blank line written just above ended the headers, so all further output is
                // the page body produced by the handler.
                ResponseInfo rInfo = new ResponseInfo();
                rInfo.writer = writer;
                rInfo.parameters = parameters;
                rInfo.returnwml = wml;
                rInfo.state = session;
                rInfo.server = server;
                rInfo.validResponses = validResponses;


                // Logged-off requests, including a failed plogon, get the logon page.
                if (session == loggedState.Off)
                {
                    foreach (ResponsePage resp in validResponses)
                    {
                        if (resp.logon)
                        {
                            resp.method(rInfo);
                            break;
                        }
                    }
                }
                else
                {
                    foreach (ResponsePage resp in validResponses)
                    {
                        // The bitwise test requires the session level to share a flag with the
                        // page's permission, so a Guest session cannot reach inbox, which allows
                        // Full only. A command that matches no entry gets headers and an empty
                        // body.
                        if (command.StartsWith(resp.command) && (resp.permission & session) > 0)
                        {
                            resp.method(rInfo);
                            break;
                        }

                    }
                }

                writer.WriteLine();
                writer.WriteLine();

                // Closes the stream and socket on both the success and the error path, so each
                // connection carries one request.
                clean();
            }
            catch (Exception e)
            {
                Console.WriteLine(e);
                clean();
            }

        }

        public void clean()
        {
            tcpStream.Close();
            rSocket.Close();
        }

    }
}
