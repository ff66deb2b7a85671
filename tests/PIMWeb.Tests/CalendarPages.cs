/*
 * Requests calendar pages from a TestServer with a logon token and checks the returned HTML. The
 * tests cover the day, week and month views with b offsets, deleting from the day view, and the
 * detail and edit forms. They also check that a save while unregistered stores nothing and that a
 * guest gets only calendar pages. Several requests put markup in query values to check that it
 * never comes back unescaped.
 */
using System;
using Xunit;

namespace PIMWeb.Tests
{
    public class CalendarPages
    {
        [Fact]
        public void CalendarViewsOffsetsAndDelete()
        {
            using (TestServer t = new TestServer())
            {
                string token = t.Owner();
                string day = t.Get("/calendar?v=Day", token);
                Assert.Contains(DateTime.Today.AddHours(10).ToString(), day);
                Assert.Contains("Weekly call", day);
                // The subject must appear, but only Standup has an appointmentdetail link right
                // before it; Weekly call is shown without one.
                Assert.DoesNotMatch("appointmentdetail[^>]*>\\s*Weekly call", day);
                Assert.Matches("appointmentdetail[^>]*>\\s*Standup", day);
                Assert.DoesNotContain("Review", day);
                // b shifts the view from today: Review is missing from today's day view but shown
                // with b=3.
                Assert.Contains("Review", t.Get("/calendar?v=Day&b=3", token));
                string week = t.Get("/calendar?v=Week", token);
                Assert.Contains("Review", week);
                Assert.Contains("120</font>", week);
                // Unregistered: three of the four in this month
                string month = t.Get("/calendar?v=Month", token);
                Assert.Contains("Review", month);
                Assert.DoesNotContain("Conference", month);
                Assert.Contains("All Day</font>", t.Get("/calendar?v=Week&b=2", token));
                Assert.Contains("Trip", t.Get("/calendar?v=Month&b=1", token));
                // The id after "a=" next to Standup is passed as d to delete it. The later plain
                // request shows the deletion lasts beyond that one response.
                string deleted = t.Get("/calendar?v=Day&d=" + TestServer.Id(day, "a=", "Standup"), token);
                Assert.Contains("Weekly call", deleted);
                Assert.DoesNotContain("Standup", deleted);
                Assert.DoesNotContain("Standup", t.Get("/calendar?v=Day", token));
            }
        }

        [Fact]
        public void AppointmentDetail()
        {
            using (TestServer t = new TestServer())
            {
                string token = t.Owner();
                string id = TestServer.Id(t.Get("/calendar?v=Day", token), "a=", "Standup");
                string page = t.Get("/appointmentdetail?a=" + id + "&v=Day&b=0", token);
                // The newline before 60 anchors the whole value, so text such as 160 cannot match
                // by accident.
                foreach (string field in new string[] { "Standup", DateTime.Today.AddHours(10).ToString(), "\n60</font>", "Room 1", "Daily sync" })
                    Assert.Contains(field, page);
                // Not in tomorrow's view: no other appointment stands in for it
                Assert.DoesNotContain("Weekly call", t.Get("/appointmentdetail?a=" + id + "&v=Day&b=1", token));
                // Markup given as the id must not come back unescaped.
                Assert.DoesNotContain("<em>", t.Get("/appointmentdetail?a=<em>x</em>&v=Day&b=0", token));
            }
        }

        [Fact]
        public void NewAndEditAppointmentForms()
        {
            using (TestServer t = new TestServer())
            {
                string token = t.Owner();
                string empty = t.Get("/editappointment", token);
                Assert.Contains("New Appointment", empty);
                Assert.Contains("<form method=\"POST\" action=\"/saveapt\">", empty);
                // A new form preselects the current year.
                Assert.Matches("name=\"StartYear\">\\s*<option\\s*selected\\s*>" + DateTime.Now.Year + "<", empty);
                Assert.DoesNotContain("<em>", t.Get("/editappointment?v=<em>x</em>", token));
                string id = TestServer.Id(t.Get("/calendar?v=Week", token), "a=", "Review");
                string edit = t.Get("/editappointment?a=" + id + "&v=Week&b=0", token);
                Assert.Contains("Edit Appointment", edit);
                Assert.Contains("<input type=\"hidden\" name=\"a\" value=\"" + id + "\">", edit);
                Assert.Contains("value=\"Review\"", edit);
                // The {1} allows exactly one option before the selected 2. With hours listed from
                // 1, Review's start hour must be 2.
                Assert.Matches("name=\"StartHour\">(\\s*<option\\s*>\\d+</option>){1}\\s*<option\\s*selected\\s*>2<", edit);
            }
        }

        [Fact]
        public void SaveUnregisteredSavesNothingAndShowsTheCalendar()
        {
            using (TestServer t = new TestServer())
            {
                string token = t.Owner();
                string page = t.Post("/saveapt", "SUBJECT=Dinner&LOC=Home&StartMonth=1&StartDay=1&StartYear=2001&StartHour=7"
                    + "&StartMin=00&StartAMPM=PM&EndMonth=1&EndDay=1&EndYear=2001&EndHour=8&EndMin=00&EndAMPM=PM&BODY=&save=Save", token);
                Assert.Contains("<b>Calendar</b>", page);
                // The calendar must still hold 5 items after the unregistered save.
                Assert.Equal(5, t.server.namesp.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderCalendar).Items.Count);
                // The registered path finds no appointment outside the view
                string id = TestServer.Id(t.Get("/calendar?v=Day", token), "a=", "Standup");
                // The restriction for the day view one step ahead excludes today's Standup, so the
                // wrapper finds no itemObject.
                Assert.Null(new Outlook.AppointmentItem(t.server.namesp, Response.getRestriction("Day", 1).rString, id).itemObject);
            }
        }

        [Fact]
        public void GuestGetsTheCalendarOnly()
        {
            using (TestServer t = new TestServer())
            {
                string page;
                // A guest logs on through /plogon and lands on the calendar.
                string token = t.Logon("/plogon", "guest", "visit", out page);
                Assert.Contains("<b>Calendar</b>", page);
                Assert.DoesNotContain("href=\"/inbox\"", page);
                string id = TestServer.Id(page, "a=", "Standup");
                Assert.Contains("Daily sync", t.Get("/appointmentdetail?a=" + id + "&v=Week&b=0", token));
                Assert.Contains("value=\"Standup\"", t.Get("/editappointment?a=" + id + "&v=Week&b=0", token));
                // A guest's save also returns the calendar.
                Assert.Contains("<b>Calendar</b>", t.Post("/saveapt", "SUBJECT=Dinner&save=Save", token));
                // No "<" at all means each of these pages returns no HTML to a guest.
                foreach (string path in new string[] { "/inbox", "/contacts", "/contactdetail?n=41&r=A", "/compose", "/home" })
                    Assert.DoesNotContain("<", t.Get(path, token));
            }
        }
    }
}
