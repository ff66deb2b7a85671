/*
 * A test harness that starts a real PIMServer on a free loopback port over an XML Outlook store
 * built around today's date, and talks to it with raw HTTP/1.1 over TcpClient. The constructor
 * sets Response's static rootDir and the OUTLOOK_STORE environment variable, both process-wide,
 * which is why the assembly turns off parallel tests. A background thread then calls pollServer in
 * a loop until Dispose stops it. Logon, Owner and Id turn responses into PIMWEB tokens and scraped
 * IDs that the tests pass back in later requests.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

[assembly: Xunit.CollectionBehavior(DisableTestParallelization = true)]

namespace PIMWeb.Tests
{
    // A PIMServer joined as MainForm joins it (settings, startPIMServer, pollServer in a loop),
    // over an Outlook store with dates around today, spoken to over plain HTTP on 127.0.0.1.
    public class TestServer : IDisposable
    {
        /// <summary>
        /// This field is public so tests can reach config and the Outlook namespace directly.
        /// </summary>
        public PIMServer server = new PIMServer();
        private Thread poller;
        /// <summary>
        /// Volatile so the poller thread sees Dispose's write and leaves its loop.
        /// </summary>
        private volatile bool running = true;

        /// <summary>
        /// A template for string.Format: {0} to {5} are mail received times and {6} to {15} are
        /// appointment starts and ends. The top folder name Top is why pages print folders as
        /// Top:Inbox.
        /// </summary>
        private const string store = @"<Store Name='Top'>
  <MailFolder Name='Inbox'>
    <MailItem Subject='Oldest note' SenderName='Eve Stone' SenderEmailAddress='eve@example.com' ReceivedTime='{4}'/>
    <MailItem Subject='Party' SenderName='Frank Moor' SenderEmailAddress='frank@example.com' ReceivedTime='{3}'/>
    <MailItem Subject='Invoice 7' SenderName='Dave Evans' SenderEmailAddress='dave@example.com' ReceivedTime='{2}'/>
    <MailItem Subject='Budget &amp; plans' SenderName='Bob Chen' SenderEmailAddress='bob@example.com' ReceivedTime='{0}'>
      <To Name='Owner' Address='owner@example.com'/><To Name='Alice Walker' Address='alice@example.com'/>
      <Cc Name='Carol Diaz' Address='carol@example.com'/>
      <Body>Line one
Line two</Body>
    </MailItem>
    <MailItem Subject='Lunch' SenderName='Alice Walker' SenderEmailAddress='alice@example.com' ReceivedTime='{1}'
      HTMLBody='&lt;p&gt;Bring &lt;b&gt;cake&lt;/b&gt;&lt;/p&gt;'/>
    <MailFolder Name='Archive'>
      <MailItem Subject='Archived report' SenderName='Carol Diaz' SenderEmailAddress='carol@example.com' ReceivedTime='{5}'/>
    </MailFolder>
  </MailFolder>
  <MailFolder Name='Sent Items'/>
  <CalendarFolder Name='Calendar'>
    <AppointmentItem Subject='Trip' Start='{10}' End='{11}'/>
    <AppointmentItem Subject='Standup' Location='Room 1' Body='Daily sync' Start='{6}' End='{7}'/>
    <AppointmentItem Subject='Conference' Start='{9}' End='{12}' AllDayEvent='true'/>
    <AppointmentItem Subject='Review' Start='{8}' End='{13}'/>
    <AppointmentItem Subject='Weekly call' Start='{14}' End='{15}' IsRecurring='true'/>
  </CalendarFolder>
  <ContactsFolder Name='Contacts'>
    <ContactItem FileAs='Brown, Lisa' FullName='Lisa Brown' CompanyName='Brown Consulting'/>
    <ContactItem FileAs='Azure, Max' FullName='Max Azure'/>
    <ContactItem FileAs='Adams, Ann' FullName='Ann Adams' CompanyName='Adams Ltd' JobTitle='Director'
      Email1Address='ann@example.com' BusinessTelephoneNumber='555-0101' HomeTelephoneNumber='555-0102'
      BusinessAddress='1 High Street' Body='Met at the fair'/>
    <ContactItem FileAs='Avery, Jo' FullName='Jo Avery'/>
    <ContactItem FileAs='Archer, Tom' FullName='Tom Archer'/>
  </ContactsFolder>
</Store>";

        public TestServer() : this(null)
        {
        }

        public TestServer(Action<ConfigInfo> configure)
        {
            // rootDir is private and static, so it is set by reflection to the test output
            // directory.
            typeof(Response).GetField("rootDir", BindingFlags.NonPublic | BindingFlags.Static)
                .SetValue(null, AppDomain.CurrentDomain.BaseDirectory);
            string file = Path.GetTempFileName();
            // Placeholders in order: mail at -1, -2, -3, -4, -5 and -10 days at 9:00. Then Standup
            // today 10:00 to 11:00, Review in 3 days 14:00 to 16:00, Conference from day 20 to day
            // 21, Trip on day 40 9:00 to 17:00, and Weekly call 30 days ago 9:00 to 10:00.
            File.WriteAllText(file, string.Format(store, Day(-1, 9), Day(-2, 9), Day(-3, 9), Day(-4, 9), Day(-5, 9),
                Day(-10, 9), Day(0, 10), Day(0, 11), Day(3, 14), Day(20, 0), Day(40, 9), Day(40, 17), Day(21, 0),
                Day(3, 16), Day(-30, 9), Day(-30, 10)));
            // The server is pointed at the store file through this variable.
            Environment.SetEnvironmentVariable("OUTLOOK_STORE", file);
            server.config.port = FreePort();
            server.config.username = "owner";
            server.config.password = "secret";
            server.config.guestUsername = "guest";
            server.config.guestPassword = "visit";
            // configure runs after the defaults, so a test can override any of them, including
            // emptying the credentials.
            if (configure != null)
                configure(server.config);
            server.startPIMServer();
            // The store file is removed once startPIMServer returns.
            File.Delete(file);
            // Polls every 5 ms until running is cleared.
            poller = new Thread(() => { while (running) { server.pollServer(); Thread.Sleep(5); } });
            poller.Start();
        }

        public void Dispose()
        {
            running = false;
            // The thread is joined before stopping, so pollServer is not running while the server
            // stops.
            poller.Join();
            server.stopPIMServer();
        }

        private static string Day(int offset, int hour)
        {
            // Sortable "s" format (yyyy-MM-ddTHH:mm:ss), taken from today's midnight plus offset
            // days and hour hours.
            return DateTime.Today.AddDays(offset).AddHours(hour).ToString("s");
        }

        public static int FreePort()
        {
            // Port 0 lets the OS pick a free port, and the listener is stopped at once to hand
            // that port on.
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public static string Request(int port, string line, string cookie, string body)
        {
            using (TcpClient client = new TcpClient("127.0.0.1", port))
            {
                // A read that waits 10 seconds without data throws instead of hanging the test.
                client.ReceiveTimeout = 10000;
                // There is no Connection: close header, and ReadToEnd returns only when the server
                // closes the connection.
                string request = line + " HTTP/1.1\r\nHost: 127.0.0.1\r\n";
                if (cookie != null)
                    request += "Cookie: PIMWEB=" + cookie + "\r\n";
                if (body != null)
                    request += "Content-Length: " + body.Length + "\r\n";
                byte[] bytes = Encoding.ASCII.GetBytes(request + "\r\n" + body);
                client.GetStream().Write(bytes, 0, bytes.Length);
                // Returns the whole raw response with headers included, so tests can match
                // Set-Cookie.
                return new StreamReader(client.GetStream(), Encoding.ASCII).ReadToEnd();
            }
        }

        public string Get(string path, string cookie)
        {
            return Request(server.config.port, "GET " + path, cookie, null);
        }

        public string Post(string path, string body, string cookie)
        {
            return Request(server.config.port, "POST " + path, cookie, body);
        }

        // The PIMWEB token that logon set, or null.
        public string Logon(string path, string name, string password, out string page)
        {
            // The form fields are sent without URL encoding.
            page = Post(path, "NAME=" + name + "&PW=" + password, null);
            // Only a 64-digit uppercase hex value counts, so LOGGEDOFF or no cookie gives null.
            Match m = Regex.Match(page, "Set-Cookie: PIMWEB=([0-9A-F]{64});");
            return m.Success ? m.Groups[1].Value : null;
        }

        public string Owner()
        {
            string page;
            // Logs on with the owner credentials the constructor configured.
            return Logon("/plogon", "owner", "secret", out page);
        }

        // The last ID written after prefix before text on the page.
        public static string Id(string page, string prefix, string text)
        {
            // Only the text before the first occurrence of text is searched, so the last match is
            // the ID nearest before it. If text is absent, Substring throws; if no ID precedes it,
            // ids[-1] throws.
            MatchCollection ids = Regex.Matches(page.Substring(0, page.IndexOf(text)), Regex.Escape(prefix) + "([0-9A-F]+)");
            return ids[ids.Count - 1].Groups[1].Value;
        }
    }
}
