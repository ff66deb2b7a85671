/*
 * Drives the contact list, contact detail and WAP (WML) pages of a running TestServer as the
 * logged-on owner, and checks which fixture fields appear and which stay out. A contact is reached
 * by the hex name in adams, passed as n, and r picks which contacts the list shows. The WML test
 * logs on through /wml/plogon and follows option values scraped with TestServer.Id into the
 * message, appointment and contact detail cards.
 */
using Xunit;

namespace PIMWeb.Tests
{
    public class ContactAndWapPages
    {
        /// <summary>
        /// This is the value ResponseRules expects from Response.stringEncode for the Adams
        /// contact's FileAs name, and the pages use it as that contact's n value.
        /// </summary>
        private const string adams = "4164616D732C20416E6E";

        [Fact]
        public void ContactsOfALetter()
        {
            using (TestServer t = new TestServer())
            {
                string token = t.Owner();
                string page = t.Get("/contacts", token);
                // The list link has a newline between n= and the value, so this check pins the
                // exact markup the list writes.
                foreach (string field in new string[] { "/contactdetail?n=\n" + adams, "Adams, Ann</a>", "Adams Ltd", "555-0101", "Archer, Tom", "Avery, Jo" })
                    Assert.Contains(field, page);
                // Unregistered: three of the four under A
                Assert.DoesNotContain("Azure", page);
                Assert.DoesNotContain("Brown", page);
                // With r=B the list shows the Brown contact and none of the A contacts.
                page = t.Get("/contacts?r=B", token);
                Assert.Contains("Brown, Lisa", page);
                Assert.DoesNotContain("Adams", page);
                // Markup sent in r must not come back as markup.
                Assert.DoesNotContain("<em>", t.Get("/contacts?r=A<em>", token));
            }
        }

        [Fact]
        public void ContactDetail()
        {
            using (TestServer t = new TestServer())
            {
                string token = t.Owner();
                // Every stored field of the Adams contact should show on its detail page.
                string page = t.Get("/contactdetail?n=" + adams + "&r=A", token);
                foreach (string field in new string[] { "Ann Adams", "Adams Ltd", "Director", "ann@example.com", "555-0101", "555-0102", "1 High Street", "Met at the fair" })
                    Assert.Contains(field, page);
                // Not under B: no other contact stands in for it
                Assert.DoesNotContain("Lisa Brown", t.Get("/contactdetail?n=" + adams + "&r=B", token));
            }
        }

        [Fact]
        public void WapPages()
        {
            using (TestServer t = new TestServer())
            {
                string home;
                // Logon through the WAP path returns the home card, and the raw response carries
                // the WML content type.
                string token = t.Logon("/wml/plogon", "owner", "secret", out home);
                Assert.Contains("text/vnd.wap.wml", home);
                Assert.Contains("<a href=\"/wml/inbox\">Inbox</a>", home);
                string inbox = t.Get("/wml/inbox", token);
                // An option puts the sender and the subject on two lines and escapes the subject's
                // ampersand.
                Assert.Contains("Bob Chen:\nBudget &amp; plans</option>", inbox);
                string message = t.Get("/wml/messagedetail?m=" + TestServer.Id(inbox, "<option value=\"", "Bob Chen"), token);
                Assert.Contains("From: Bob Chen", message);
                // A two-line body becomes one wrapped paragraph per line.
                Assert.Contains("<p mode=\"wrap\">Line one</p><p mode=\"wrap\">Line two</p>", message);
                string calendar = t.Get("/wml/calendar?v=Day", token);
                Assert.Contains("Standup</option>", calendar);
                string appointment = t.Get("/wml/appointmentdetail?a=" + TestServer.Id(calendar, "<option value=\"", "Standup") + "&v=Day", token);
                // Standup runs from 10:00 to 11:00 today in the fixture, which gives 60 minutes.
                Assert.Contains("Length: 60 min", appointment);
                Assert.Contains("Place: Room 1", appointment);
                // The unfiltered WML contact list offers B as an option value.
                Assert.Contains("<option value=\"B\">", t.Get("/wml/contacts", token));
                Assert.Contains("<option value=\"" + adams + "\">\nAdams, Ann</option>", t.Get("/wml/contacts?r=A", token));
                // As on the HTML list, markup in r is not echoed.
                Assert.DoesNotContain("<em>", t.Get("/wml/contacts?r=A<em>", token));
                Assert.Contains("Email: ann@example.com", t.Get("/wml/contactdetail?n=" + adams + "&r=A", token));
            }
        }
    }
}
