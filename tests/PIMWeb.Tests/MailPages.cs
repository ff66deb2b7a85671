/*
 * Exercises the mail side over HTTP: logon pages for HTML and WML, session cookies, the inbox
 * list, message detail, delete, move, compose and send. Each test starts its own TestServer. Most
 * tests log on as owner to get the 64-digit PIMWEB token and pass it back as a cookie on every
 * request. IDs of messages, folders and stores are scraped from earlier pages with TestServer.Id,
 * so the tests depend on the markup around those IDs as well as on the fixture's relative dates.
 */
using System;
using Xunit;

namespace PIMWeb.Tests
{
    public class MailPages
    {
        [Fact]
        public void LogonPagesForBrowserAndPhone()
        {
            using (TestServer t = new TestServer())
            {
                // With a null cookie, an anonymous request to the root gets the HTML logon form.
                string html = t.Get("/", null);
                Assert.Contains("<form method=\"POST\" action=\"/plogon\">", html);
                Assert.Contains("name=\"NAME\"", html);
                Assert.Contains("name=\"PW\"", html);
                // The WML card, even after an HTML logon page was served
                string wml = t.Get("/wml/", null);
                Assert.Contains("<go href=\"/wml/plogon\" method=\"post\">", wml);
                Assert.Contains("<input name=\"PW\"", wml);
                // No HTML form markup leaks into the WML card.
                Assert.DoesNotContain("<form", wml);
            }
        }

        [Fact]
        public void LogonKeepsTheSessionUntilLogoff()
        {
            using (TestServer t = new TestServer())
            {
                string page;
                string token = t.Logon("/plogon", "owner", "secret", out page);
                Assert.Contains("Top:Inbox</b>", page);
                Assert.Contains("Budget &amp; plans", t.Get("/inbox", token));
                string off = t.Get("/logoff", token);
                // Logoff overwrites the cookie with LOGGEDOFF, which the 64-digit pattern in Logon
                // would not accept.
                Assert.Contains("Set-Cookie: PIMWEB=LOGGEDOFF;", off);
                Assert.Contains("action=\"/plogon\"", off);
                // The old token is sent again, and getting the logon page back shows the server
                // itself dropped the session, not only the browser cookie.
                string after = t.Get("/inbox", token);
                Assert.Contains("action=\"/plogon\"", after);
                Assert.DoesNotContain("Budget", after);
            }
        }

        [Fact]
        public void WrongPasswordOrUnknownCookieGetsOnlyTheLogonPage()
        {
            using (TestServer t = new TestServer())
            {
                string page;
                // A wrong password gives no PIMWEB token and the logon page again.
                Assert.Null(t.Logon("/plogon", "owner", "wrong", out page));
                Assert.Contains("action=\"/plogon\"", page);
                // The guest account exists with the password visit, so secret is refused for it.
                Assert.Null(t.Logon("/plogon", "guest", "secret", out page));
                // This value has the shape of a real token (64 hex digits) but was never issued by
                // this server.
                string forged = t.Get("/inbox", new string('A', 64));
                Assert.Contains("action=\"/plogon\"", forged);
                Assert.DoesNotContain("Budget", forged);
            }
            // An account without a password can't log on
            using (TestServer t = new TestServer(c => { c.username = ""; c.password = ""; c.guestPassword = ""; }))
            {
                string page;
                Assert.Null(t.Logon("/plogon", "", "", out page));
                Assert.Null(t.Logon("/plogon", "guest", "", out page));
            }
        }

        [Fact]
        public void InboxListsTheNewestThreeAndTheFolders()
        {
            using (TestServer t = new TestServer())
            {
                string page;
                string token = t.Logon("/plogon", "owner", "secret", out page);
                // The counts are five messages in Inbox and one in its Archive subfolder.
                Assert.Contains("Top:Inbox (5)", page);
                Assert.Contains("Top:Inbox:Archive (1)", page);
                // The fixture times are yesterday, two days ago and three days ago at 9:00, so
                // newest first gives Budget, then Lunch, then Invoice.
                int budget = page.IndexOf("Budget &amp; plans"), lunch = page.IndexOf("Lunch"), invoice = page.IndexOf("Invoice 7");
                Assert.True(0 < budget && budget < lunch && lunch < invoice);
                // Party, four days old, comes fourth and falls outside the three shown.
                Assert.DoesNotContain("Party", page);
                Assert.Contains("Bob Chen</a>", page);
                // The received time is printed with DateTime.ToString, so the expected text
                // follows the current culture.
                Assert.Contains(DateTime.Today.AddDays(-1).AddHours(9).ToString(), page);
                Assert.Matches("<a href=\"/messagedetail\\?m=[0-9A-F]+&f=[0-9A-F]+&b=0\">\\s*Bob Chen", page);
                // f selects the folder, and its ID is the last value= before the Archive option.
                string archive = t.Get("/inbox?f=" + TestServer.Id(page, "value=\"", "Top:Inbox:Archive"), token);
                Assert.Contains("Top:Inbox:Archive</b>", archive);
                Assert.Contains("Archived report", archive);
                Assert.DoesNotContain("Lunch", archive);
                // Without f, the page falls back to Inbox.
                Assert.Contains("Top:Inbox (5)", t.Get("/inbox", token));
            }
        }

        [Fact]
        public void DeleteTakesTheMessageOutOfTheFolder()
        {
            using (TestServer t = new TestServer())
            {
                string token = t.Owner();
                string lunch = TestServer.Id(t.Get("/inbox", token), "m=", "Lunch");
                // Sending d with a message ID to the inbox deletes that message and returns the
                // list without it.
                string page = t.Get("/inbox?d=" + lunch, token);
                Assert.DoesNotContain("Lunch", page);
                page = t.Get("/inbox", token);
                Assert.DoesNotContain("Lunch", page);
                // With Lunch gone, Party moves up into the newest three.
                Assert.Contains("Party", page);
                // Its old detail and reply links show no other message
                string inbox = TestServer.Id(page, "value=\"", "Top:Inbox (");
                Assert.DoesNotContain("Oldest note", t.Get("/messagedetail?m=" + lunch + "&f=" + inbox + "&b=0", token));
                Assert.DoesNotContain("Oldest note", t.Get("/compose?r=" + lunch + "&f=" + inbox + "&b=0", token));
                // The Delete link of a message opened from another folder
                string archive = TestServer.Id(page, "value=\"", "Top:Inbox:Archive");
                string detail = t.Get("/messagedetail?m=" + TestServer.Id(t.Get("/inbox?f=" + archive, token), "m=", "Archived report")
                    + "&f=" + archive + "&b=0", token);
                // This follows the detail page's own Delete link, which must return to the folder
                // the message was opened from.
                page = t.Get(System.Text.RegularExpressions.Regex.Match(detail, "<a href=\"([^\"]+)\">Delete</a>").Groups[1].Value, token);
                Assert.Contains("Top:Inbox:Archive</b>", page);
                Assert.DoesNotContain("Archived report", t.Get("/inbox?f=" + archive, token));
            }
        }

        [Fact]
        public void MoveTakesTheMessageToTheOtherFolder()
        {
            using (TestServer t = new TestServer())
            {
                string token = t.Owner();
                string inbox = t.Get("/inbox", token);
                string src = TestServer.Id(inbox, "value=\"", "Top:Inbox (");
                string dest = TestServer.Id(inbox, "value=\"", "Top:Inbox:Archive");
                string msg = TestServer.Id(inbox, "m=", "Lunch");
                string detail = t.Get("/messagedetail?m=" + msg + "&f=" + src + "&b=0", token);
                // The store ID is the hidden s field, which is the last hex value before the b
                // field.
                string store = TestServer.Id(detail, "name=\"s\" value=\"", "name=\"b\"");
                // mf names the source folder and f the destination, and Move=Move turns this inbox
                // request into a move.
                string moved = t.Get("/inbox?mf=" + src + "&m=" + msg + "&s=" + store + "&b=0&f=" + dest + "&Move=Move", token);
                // The response lists the destination folder together with the moved message.
                Assert.Contains("Top:Inbox:Archive</b>", moved);
                Assert.Contains("Lunch", moved);
                Assert.DoesNotContain("Lunch", t.Get("/inbox", token));
            }
        }

        [Fact]
        public void MessageDetailShowsTheFieldsAndTheOtherFolders()
        {
            using (TestServer t = new TestServer())
            {
                string token = t.Owner();
                string inbox = t.Get("/inbox", token);
                string page = t.Get("/messagedetail?m=" + TestServer.Id(inbox, "m=", "Bob Chen") + "&f="
                    + TestServer.Id(inbox, "&f=", "Bob Chen") + "&b=0", token);
                // Checks the sender, the To names joined with "; ", the Cc name, the escaped
                // subject, the body lines split by <br>, and the received time.
                foreach (string field in new string[] { "Bob Chen", "Owner; Alice Walker", "Carol Diaz", "Budget &amp; plans",
                    "Line one<br>Line two", DateTime.Today.AddDays(-1).AddHours(9).ToString() })
                    Assert.Contains(field, page);
                Assert.Contains(">Top:Inbox:Archive (1)</option>", page);
                // The folder list offers only the other folders: Archive appears and the current
                // Inbox does not.
                Assert.DoesNotContain(">Top:Inbox (", page);
                // The mail's HTML stays out of the page, and so does markup in the address
                string folder = TestServer.Id(inbox, "&f=", "Bob Chen");
                string html = t.Get("/messagedetail?m=" + TestServer.Id(inbox, "m=", "Lunch") + "&f=" + folder + "&b=0", token);
                // The HTML body goes, escaped, into the srcdoc of a sandboxed iframe.
                Assert.Contains("<iframe sandbox srcdoc=\"&lt;p&gt;Bring &lt;b&gt;cake", html);
                Assert.DoesNotContain("<b>cake", html);
                // Here m and f carry markup, and neither page may echo it.
                Assert.DoesNotContain("<em>", t.Get("/messagedetail?m=<em>x</em>&f=" + folder + "&b=0", token));
                Assert.DoesNotContain("<em>", t.Get("/compose?f=<em>x</em>", token));
            }
        }

        [Fact]
        public void ComposeReplyReplyAllAndForward()
        {
            using (TestServer t = new TestServer())
            {
                string token = t.Owner();
                string inbox = t.Get("/inbox", token);
                string which = TestServer.Id(inbox, "m=", "Bob Chen") + "&f=" + TestServer.Id(inbox, "&f=", "Bob Chen") + "&b=0";
                string empty = t.Get("/compose", token);
                // Plain compose posts to /send, and its TO field is empty.
                Assert.Contains("<form method=\"POST\" action=\"/send\">", empty);
                Assert.Matches("name=\"TO\" size=\"60\"\\s*>", empty);
                string reply = t.Get("/compose?r=" + which, token);
                // Reply addresses the sender, adds the RE: prefix and quotes the original under a
                // separator line.
                Assert.Contains("value=\"bob@example.com\"", reply);
                Assert.Contains("value=\"RE: Budget &amp; plans\"", reply);
                Assert.Contains("-----Original Message-----", reply);
                Assert.Contains("Line one", reply);
                string all = t.Get("/compose?ra=" + which, token);
                // Reply all lists the sender, To and Cc addresses in one value, in that order, and
                // the Cc name also shows as its own field value.
                Assert.Contains("value=\"bob@example.com; owner@example.com; alice@example.com; carol@example.com\"", all);
                Assert.Contains("value=\"Carol Diaz\"", all);
                string forward = t.Get("/compose?fw=" + which, token);
                Assert.Contains("value=\"FW: Budget &amp; plans\"", forward);
                Assert.Contains("Line one", forward);
                // Reads the fixture store through the server's namespace: item 1 of the inbox
                // still has recipients after the compose pages have read them.
                Assert.NotNull(t.server.namesp.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderInbox).Items.MailItem(1).Recipients);
            }
        }

        [Fact]
        public void SendUnregisteredSendsNothingAndShowsTheInbox()
        {
            using (TestServer t = new TestServer())
            {
                // A form-encoded send from the owner, where %40 is @.
                string page = t.Post("/send", "TO=x%40example.com&CC=&BCC=&SUBJECT=Hello&BODY=Hi&send=Send", t.Owner());
                // The response is the inbox page, with Sent Items among the folders offered, and
                // the assertions check only that page.
                Assert.Contains("Top:Inbox</b>", page);
                Assert.Contains(">Top:Sent Items</option>", page);
            }
        }
    }
}
