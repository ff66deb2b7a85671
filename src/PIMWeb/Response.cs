/*
 * Builds the HTML and WML pages of a personal-information front end over an Outlook mail, calendar
 * and contacts store. Each page is written to ri.writer, with the markup chosen by ri.returnwml.
 * Each out* method reads its query or form values from ri.parameters through getParameter and
 * looks up items in the default folders of ri.server.namesp. The links and forms it emits carry
 * the parameters that drive the next call: calendar, appointment detail, edit and saveApt form one
 * loop; inbox, message, compose and send form another; contacts and contact detail form a third.
 * State that outlives a request sits on ri.server: the cached folderList with its per-folder
 * counts, and validKey, which when false caps listings at NO_KEY_ITEMS entries. HTML mail lists
 * page by MSG_PER_PAGE through the b parameter, while WML lists page by ITEMS_PER_WMLPAGE through
 * p.
 */
using System;
using System.IO;
using System.Windows.Forms;

namespace PIMWeb {
  /// <summary>
  /// Holds only static members, so every page is produced by calling a static method with the
  /// request's ResponseInfo; the empty constructor is never needed for that.
  /// </summary>
  public class Response
  {
    public Response()
    {
    }

    /// <summary>
    /// Returns the whole file as one string; nothing here catches the exception StreamReader throws
    /// for a missing file, so it reaches the caller.
    /// </summary>
    public static string loadFile(string filename)
    {
      string contents;
      // Create an instance of StreamReader to read from a file.
      // The using statement also closes the StreamReader.
      using (StreamReader sr = new StreamReader(filename)) {
         // Read the stream to a string
         contents = sr.ReadToEnd();
      }
      return contents;
    }

    /// <summary>
    /// Emits the WML home card, a numbered menu linking to the WML inbox, calendar, contacts and
    /// logoff paths; when returnwml is false the method writes nothing, so an HTML request gets an
    /// empty body from it.
    /// </summary>
    public static void outHome(ResponseInfo ri) {
      // WML Only for now
      if (ri.returnwml) {
        ri.writer.WriteLine("<?xml version=\"1.0\"?>");
        ri.writer.WriteLine("<!DOCTYPE wml PUBLIC \"-//WAPFORUM//DTD WML 1.1//EN\" \"http://www.wapforum.org/DTD/wml_1.1.xml\">");
        // max-age=0 marks the card as not cacheable, and forua="true" asks for that header to be
        // passed on to the phone, so going back to the menu refetches it.
        ri.writer.WriteLine("<wml><head><meta http-equiv=\"Cache-Control\" content=\"max-age=0\" forua=\"true\"/></head><card>");
        ri.writer.WriteLine("<p><b><u>PIM Home</u></b></p>");
        ri.writer.WriteLine("<p>1 <a href=\"/wml/inbox\">Inbox</a></p>");
        ri.writer.WriteLine("<p>2 <a href=\"/wml/calendar\">Calendar</a></p>");
        ri.writer.WriteLine("<p>3 <a href=\"/wml/contacts\">Contacts</a></p>");
        ri.writer.WriteLine("<p>3 <a href=\"/wml/logoff\">Logoff</a></p>");
        ri.writer.WriteLine("</card></wml>");
      }
    }

    /// <summary>
    /// Copies a static logon page verbatim from the Messages directory under rootDir, logon.html
    /// for browsers and logon.wml for WAP clients. The file is read again on every call, so edits
    /// take effect on the next request.
    /// </summary>
    public static void outLogon(ResponseInfo ri) {
      string logonPage;
      if (!ri.returnwml) {
        logonPage = loadFile(rootDir + "/Messages/logon.html");
      } else {
        logonPage = loadFile(rootDir + "/Messages/logon.wml");
      }
      ri.writer.Write(logonPage);
    }

    /// <summary>
    /// Escapes text for a WML card. With newlines set, the result is also split into wrap-mode
    /// paragraphs, one per input line. For example, "a&lt;b\nc" with newlines true becomes &lt;p
    /// mode="wrap"&gt;a&amp;lt;b&lt;/p&gt;&lt;p mode="wrap"&gt;c&lt;/p&gt;.
    /// </summary>
    public static string formatWMLText(string source, bool newlines) {
      string tmpStr = "";
      
      // The opening paragraph is started before the null check, but a null source still returns
      // null rather than an empty paragraph.
      if (newlines)
        tmpStr = "<p mode=\"wrap\">";

      
      // WML does not like xml entities in the text portion, so encode them
      if (source == null) {
        // Returning null lets callers concatenate the result directly, because C# string
        // concatenation turns null into nothing; a missing Subject or Location therefore prints as
        // blank.
        return null;
      }

      for (int i = 0; i < source.Length; i++) {
        switch (source[i]) {
          case '>':
            tmpStr += "&gt;";
            break;
          case '<':
            tmpStr += "&lt;";
            break;
          case '&':
            tmpStr += "&amp;";
            break;
          // Without the newlines flag a line feed is simply dropped, so "a\nb" comes out as "ab"
          // on a single-line field.
          case '\n':
            if (newlines) {
              tmpStr += "</p><p mode=\"wrap\">";
            }
            break;
          case '"':
            tmpStr += "&quot;";
            break;
          case '\'':
            tmpStr += "&apos;";
            break;
          // WML treats '$' as the start of a variable reference, so it is doubled to show a
          // literal dollar sign; "$5" becomes "$$5".
          case '$':
            tmpStr += "$$";
            break;
          // Carriage returns are discarded so that CRLF text produces one paragraph break per line
          // rather than two.
          case '\r':
            break;
          default:
            // Characters above 127 are dropped rather than encoded, so only ASCII survives; "café"
            // is written as "caf".
            if (source[i] <= 127) {
              tmpStr += source[i];
            }
            break;
        }

      }

      // Closes the last paragraph opened by the prefix or by the final line-feed replacement,
      // keeping the paragraph tags balanced.
      if (newlines)
        tmpStr += "</p>";
      return tmpStr;
    }
    

    /// <summary>
    /// Turns a view name and a signed offset into an Outlook filter string plus the start and end
    /// date text shown in the page header. A null view behaves like "Week". The offset counts whole
    /// weeks, days or months from today, so Previous and Next in outCalendar only have to subtract
    /// or add one.
    /// </summary>
    public static Restriction getRestriction(string view, int beginOffset) {
      DateTime startDate = DateTime.Today;
      string rString = "";
      string sDate = "";
      string eDate = "";

      // Week view starts 7*offset days from today and spans seven days inclusive; offset 2 gives
      // today+14 through today+20.
      if (view == null || view.Equals("Week")) {
        startDate = startDate.AddDays(7*beginOffset);
        // Dates are written month/day/year without zero padding, so the 5th of March becomes
        // "3/5/" followed by the year. This same text is both embedded in the filter and displayed
        // to the user.
        sDate = startDate.Month + "/" + startDate.Day + "/" + startDate.Year;
        startDate = startDate.AddDays(6);
        eDate = startDate.Month + "/" + startDate.Day + "/" + startDate.Year;
      } else if (view.Equals("Day")) {
        // Day view moves by single days, and the end date equals the start date, so the filter
        // covers that one day up to 11:59 PM.
        startDate = startDate.AddDays(beginOffset);
        sDate = startDate.Month + "/" + startDate.Day + "/" + startDate.Year;
        eDate = sDate;
      } else if (view.Equals("Month")) {
        // Month view keeps today's day of the month: the window runs from today shifted by offset
        // months to one day before the same day of the following month, so starting on the 15th it
        // ends on the 14th of the next month.
        startDate = startDate.AddMonths(beginOffset);
        sDate = startDate.Month + "/" + startDate.Day + "/" + startDate.Year;
        startDate = startDate.AddMonths(1);
        startDate = startDate.AddDays(-1);
        eDate = startDate.Month + "/" + startDate.Day + "/" + startDate.Year;
      }

      // An appointment qualifies if it starts within the window or ends within it, with the end
      // date extended to 11:59 PM so the whole last day counts.
      rString = rString + "([Start] >= '" + sDate + "' And [Start] <= '" + eDate + " 11:59 PM') ";
      rString = rString + "Or ([End] >= '" + sDate + "' And [End] <= '" + eDate + " 11:59 PM')";
      // Every recurring series is let through regardless of dates, so the date range alone does
      // not bound what the listings receive.
      rString = rString + "Or ([IsRecurring] = TRUE)";
      if (view != null && view.Equals("Day")) {
        // Only Day view adds a match for items starting exactly at midnight of that day, which
        // covers all-day entries there.
        rString = rString + "Or ([Start] = '" + sDate + " 12:00 AM')";
      }

      // rString is used to restrict Items, while start and end are only the human-readable range
      // that outCalendar prints.
      Restriction r = new Restriction();
      r.rString = rString;
      r.start = sDate;
      r.end = eDate;
      return r;
    }

    /// <summary>
    /// Finds one appointment by EntryID. It rebuilds the calendar set with the same restriction,
    /// sort and recurrence expansion that outCalendar uses, then scans positions 1 to Count.
    /// Callers must pass the view and offset the link was built with, or the wanted item may fall
    /// outside the set.
    /// </summary>
    public static Outlook.AppointmentItem getAppointmentItem(Restriction r, string entryID, PIMServer server) {
      Outlook.MAPIFolder calFolder;
      Outlook.Items outitems;

      calFolder = server.namesp.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderCalendar);
      outitems = calFolder.Items;
      outitems = outitems.Restrict(r.rString);
      outitems.Sort("[Start]", 0);
      // The restriction, sort and recurrence steps run in the same order as in outCalendar, so
      // positions here line up with the listing the EntryID came from.
      outitems.IncludeRecurrences = true;

      Outlook.AppointmentItem currAppItem = outitems.AppointmentItem(1);
      for (int i = 1; i <= outitems.Count; i++) {
        currAppItem = outitems.AppointmentItem(i);
        // A match ends the scan with currAppItem holding the found item, which is what the method
        // returns.
        if (currAppItem.EntryID.Equals(entryID))
          break;
        currAppItem = outitems.GetNextAppointment();
      }
      return currAppItem;
    }

    /// <summary>
    /// Writes one link per ResponsePage whose permission bits overlap ri.state. It skips the page
    /// named by currentCmd and any page with an empty menuName. For example, permission 2 with
    /// state 3 gives 2 &amp; 3 = 2 &gt; 0, so that link is shown.
    /// </summary>
    public static void outMainMenu(ResponseInfo ri, string currentCmd) {
      foreach(ResponsePage rp in ri.validResponses) {
        if ((rp.permission & ri.state) > 0 && rp.command != currentCmd && rp.menuName.Length > 0) {
          ri.writer.WriteLine("<a href=\"/" + rp.command + "\">"+rp.menuName+"</a> | ");
        }
      }
    }
    
    /// <summary>
    /// Shows one appointment. The a, v and b parameters come from the calendar link, and v and b
    /// are used to rebuild the same restricted set before looking the item up by EntryID. The HTML
    /// page carries v and b into its Return, Delete and Edit links so the user lands back on the
    /// same calendar window.
    /// </summary>
    public static void outAppointment(ResponseInfo ri) {
      string entryID = getParameter("a", ri.parameters);
      string view = getParameter("v", ri.parameters);
      string boff = getParameter("b", ri.parameters);
      // A missing b means offset 0, the current week, day or month.
      int beginOffset = boff == null ? 0 : int.Parse(boff);

      Restriction rr = getRestriction(view, beginOffset);
      Outlook.AppointmentItem appItem = getAppointmentItem(rr, entryID, ri.server);

      if (ri.returnwml) {
        ri.writer.WriteLine("<?xml version=\"1.0\"?>");
        ri.writer.WriteLine("<!DOCTYPE wml PUBLIC \"-//WAPFORUM//DTD WML 1.1//EN\" \"http://www.wapforum.org/DTD/wml_1.1.xml\">");
        ri.writer.WriteLine("<wml><head><meta http-equiv=\"Cache-Control\" content=\"max-age=0\" forua=\"true\"/></head><card>");
        ri.writer.WriteLine("<p mode=\"nowrap\"><b><u>" + formatWMLText(appItem.Subject,false) + "</u></b></p>");
        // WML shows only month/day and short time to fit a phone line, while the HTML branch below
        // prints the full DateTime text.
        ri.writer.WriteLine("<p mode=\"nowrap\">Start: " + appItem.Start.Month + "/" + appItem.Start.Day
          + " " + appItem.Start.ToShortTimeString() + "</p>");
        ri.writer.WriteLine("<p mode=\"nowrap\">Length: " + appItem.Duration + " min</p>");
        ri.writer.WriteLine("<p mode=\"nowrap\">Place: " + formatWMLText(appItem.Location,false) + "</p>");
        string txt = appItem.Body;
        if (txt != null) {
          // The body is cut to MAX_MSG_SIZE characters before escaping, so the written text can
          // exceed 1200 characters once entities such as &amp; are expanded.
          ri.writer.WriteLine(formatWMLText(txt.Substring(0, Math.Min(MAX_MSG_SIZE,txt.Length)),true));
        }
        ri.writer.WriteLine("</card></wml>");
      } else {
        ri.writer.WriteLine("<html><head><meta name=\"HandheldFriendly\" content=\"true\"></head><body>");
        ri.writer.WriteLine("<h1><font face=\"Arial\" size=\"5\"><b>Appointment Detail</b></font></p></h1>");
        ri.writer.WriteLine("<a href=\"/calendar?v=" + htmlEncode(view) + "&b=" + beginOffset + "\">Return to Calendar</a> | ");
        // Delete points at the calendar with d set; outCalendar removes the matching item while it
        // builds the list, so no separate delete page exists.
        ri.writer.WriteLine("<a href=\"/calendar?d=" + htmlEncode(entryID) + "&v=" + htmlEncode(view) + "&b=" + beginOffset + "\">Delete</a> | ");
        ri.writer.WriteLine("<a href=\"/editappointment?a=" + htmlEncode(entryID) + "&v=" + htmlEncode(view) + "&b=" + beginOffset + "\">Edit</a>");
        ri.writer.WriteLine("<hr><table border=\"0\" width=\"100%\">");
        // Item text goes through htmlEncode because outDetailRow writes its content as given; the
        // body goes through formatHTMLText to keep its line breaks as <br>.
        outDetailRow(ri.writer, "Subject", htmlEncode(appItem.Subject));
        outDetailRow(ri.writer, "Start", appItem.Start.ToString());
        outDetailRow(ri.writer, "Duration", appItem.Duration.ToString());
        outDetailRow(ri.writer, "Location", htmlEncode(appItem.Location));
        outDetailRow(ri.writer, "Body", formatHTMLText(appItem.Body));
        ri.writer.WriteLine("</table>");
        ri.writer.WriteLine("</body></html>");
      }
    }

    /// <summary>
    /// Renders the appointment form posted to /saveapt. With an a parameter it loads that item and
    /// pre-fills every field. Without one it builds a blank form whose start defaults to the
    /// current time rounded down to the half hour, with the end one hour later. Dates and times are
    /// chosen from select lists whose names saveApt reassembles into date strings.
    /// </summary>
    public static void outEditAppointment(ResponseInfo ri) {
      string entryID = getParameter("a", ri.parameters);
      string view = getParameter("v", ri.parameters);
      string boff = getParameter("b", ri.parameters);
      int beginOffset = boff == null ? 0 : int.Parse(boff);
      
      Outlook.AppointmentItem appItem = null;
      // Only an a parameter triggers a lookup; a new appointment skips the Outlook query entirely.
      if (entryID != null) {
        Restriction rr = getRestriction(view, beginOffset);
        appItem = getAppointmentItem(rr, entryID, ri.server);
      }


      DateTime appTime = DateTime.Now;
      if (appItem == null) {
        // Round down to the half hour to create nice start time
        if (appTime.Minute < 30) {
          appTime = appTime.AddMinutes(-appTime.Minute);
        } else {
          appTime = appTime.AddMinutes(-(appTime.Minute-30));
        }
      } else {
        // An existing item seeds the selects from its own Start, and its End is used further down.
        appTime = appItem.Start;
      }
      
      ri.writer.WriteLine("<html><head><meta name=\"HandheldFriendly\" content=\"true\"></head><body>");
      ri.writer.WriteLine("<h1><font face=\"Arial\" size=\"5\"><b>");
      if (appItem == null)
        ri.writer.WriteLine("New Appointment");
      else ri.writer.WriteLine("Edit Appointment");
      ri.writer.WriteLine("</b></font></p></h1>");
      ri.writer.WriteLine("<a href=\"/calendar?v=" + htmlEncode(view) + "&b=" + beginOffset + "\">Return to Calendar</a>");
      ri.writer.WriteLine("<hr><form method=\"POST\" action=\"/saveapt\"><table border=\"0\" width=\"100%\">");
      
      if (appItem == null) {
        outInputRow(ri.writer, "Subject", "SUBJECT", null, 12, 88);
        outInputRow(ri.writer, "Location", "LOC", null, 12, 88);
      } else {
        // The hidden a, v and b fields let saveApt rebuild the same restriction and reopen this
        // item. A new appointment posts none of them, so saveApt creates a fresh item and then
        // shows the default Week calendar.
        ri.writer.WriteLine("<input type=\"hidden\" name=\"a\" value=\"" + htmlEncode(entryID) + "\">");
        ri.writer.WriteLine("<input type=\"hidden\" name=\"v\" value=\"" + htmlEncode(view) + "\">");
        ri.writer.WriteLine("<input type=\"hidden\" name=\"b\" value=\"" + beginOffset + "\">");
        outInputRow(ri.writer, "Subject", "SUBJECT", appItem.Subject, 12, 88);
        outInputRow(ri.writer, "Location", "LOC", appItem.Location, 12, 88);
      }

      ri.writer.WriteLine("<td></td><td><table border=\"0\" width=\"80%\">");
      // Start Date
      ri.writer.WriteLine("<tr><td>Start Date:</td><td><select size=\"1\" name=\"StartMonth\">");
      // Marks the option equal to appTime's month as selected; the same pattern is repeated for
      // day, year, hour and minute.
      for (int i=1; i <= 12; i++ ) {
        ri.writer.WriteLine("<option");
        if (i == appTime.Month)
          ri.writer.WriteLine(" selected");
        ri.writer.WriteLine(">" + i + "</option>");
      }
      ri.writer.WriteLine("</select><select size=\"1\" name=\"StartDay\">");
      // The day list always offers 1 to 31 whatever the month, so a chosen day is only checked
      // when saveApt parses the date.
      for (int i=1; i <= 31; i++ ) {
        ri.writer.WriteLine("<option");
        if (i == appTime.Day)
          ri.writer.WriteLine(" selected");
        ri.writer.WriteLine(">" + i + "</option>");
      }
      ri.writer.WriteLine("</select><select size=\"1\" name=\"StartYear\">");
      // Only the start year and the two years after it are offered.
      for (int i=appTime.Year; i <= appTime.Year+2; i++ ) {
        ri.writer.WriteLine("<option");
        if (i == appTime.Year)
          ri.writer.WriteLine(" selected");
        ri.writer.WriteLine(">" + i + "</option>");
      }
      ri.writer.WriteLine("</select></td>");

      // Start Time
      ri.writer.WriteLine("<td>Start Time:</td>");
      ri.writer.WriteLine("<td><select size=\"1\" name=\"StartHour\">");
      for (int i=1; i <= 12; i++ ) {
        ri.writer.WriteLine("<option");
        // Converts 24-hour to 12-hour: hour 0 gives (0+11)%12+1 = 12, hour 13 gives 1, and hour 12
        // gives 12, with AM or PM chosen separately below.
        if (i == (appTime.Hour+11)%12+1)
          ri.writer.WriteLine(" selected");
        ri.writer.WriteLine(">" + i + "</option>");
      }
      ri.writer.WriteLine("</select><select size=\"1\" name=\"StartMin\">");
      // Minutes are offered in steps of five, so no option is preselected for a start such as
      // 10:17 and the browser falls back to the first option, 00.
      for (int i=0; i <= 59; i+=5 ) {
        ri.writer.WriteLine("<option");
        if (i == appTime.Minute)
          ri.writer.WriteLine(" selected");
        ri.writer.WriteLine(">" + ((i < 10) ? "0" : "") + i + "</option>");
      }
      ri.writer.WriteLine("</select><select size=\"1\" name=\"StartAMPM\">");
      ri.writer.WriteLine("<option");
      // Hours 0 to 11 select AM and 12 to 23 select PM, matching the 12-hour value chosen above.
      if (appTime.Hour < 12)
        ri.writer.WriteLine(" selected");
      ri.writer.WriteLine(">AM</option>");
      ri.writer.WriteLine("<option");
      if (appTime.Hour >= 12)
        ri.writer.WriteLine(" selected");
      ri.writer.WriteLine(">PM</option>");
      ri.writer.WriteLine("</select></td></tr>");

      // appTime is reused for the end selects: one hour after the rounded start for a new item, or
      // the stored End for an existing one.
      if (appItem == null) {
        appTime = appTime.AddHours(1);
      } else {
        appTime = appItem.End;
      }

      // End Date
      ri.writer.WriteLine("<tr><td>End Date:</td><td><select size=\"1\" name=\"EndMonth\">");
      for (int i=1; i <= 12; i++ ) {
        ri.writer.WriteLine("<option");
        if (i == appTime.Month)
          ri.writer.WriteLine(" selected");
        ri.writer.WriteLine(">" + i + "</option>");
      }
      ri.writer.WriteLine("</select><select size=\"1\" name=\"EndDay\">");
      for (int i=1; i <= 31; i++ ) {
        ri.writer.WriteLine("<option");
        if (i == appTime.Day)
          ri.writer.WriteLine(" selected");
        ri.writer.WriteLine(">" + i + "</option>");
      }
      ri.writer.WriteLine("</select><select size=\"1\" name=\"EndYear\">");
      for (int i=appTime.Year; i <= appTime.Year+2; i++ ) {
        ri.writer.WriteLine("<option");
        if (i == appTime.Year)
          ri.writer.WriteLine(" selected");
        ri.writer.WriteLine(">" + i + "</option>");
      }
      ri.writer.WriteLine("</select></td>");

      // End Time
      ri.writer.WriteLine("<td>End Time:</td>");
      ri.writer.WriteLine("<td><select size=\"1\" name=\"EndHour\">");
      for (int i=1; i <= 12; i++ ) {
        ri.writer.WriteLine("<option");
        if (i == (appTime.Hour+11)%12+1)
          ri.writer.WriteLine(" selected");
        ri.writer.WriteLine(">" + i + "</option>");
      }
      ri.writer.WriteLine("</select><select size=\"1\" name=\"EndMin\">");
      for (int i=0; i <= 59; i+=5 ) {
        ri.writer.WriteLine("<option");
        if (i == appTime.Minute)
          ri.writer.WriteLine(" selected");
        ri.writer.WriteLine(">" + ((i < 10) ? "0" : "") + i + "</option>");
      }
      ri.writer.WriteLine("</select><select size=\"1\" name=\"EndAMPM\">");
      ri.writer.WriteLine("<option");
      if (appTime.Hour < 12)
        ri.writer.WriteLine(" selected");
      ri.writer.WriteLine(">AM</option>");
      ri.writer.WriteLine("<option");
      if (appTime.Hour >= 12)
        ri.writer.WriteLine(" selected");
      ri.writer.WriteLine(">PM</option>");
      ri.writer.WriteLine("</select></td></tr></table></td></tr>");
      // The checkbox posts allday=ON only when ticked, which saveApt reads to set AllDayEvent.
      ri.writer.WriteLine("<td></td><td><input type=\"checkbox\" name=\"allday\" value=\"ON\"" + ((appItem != null && appItem.AllDayEvent) ? " checked" : "") + ">All Day Event (times ignored)</input></td>");
      ri.writer.WriteLine("<tr><td width=\"12%\" align=\"right\" valign=\"top\"><font size=\"2\"><b>Body:</b></font></td>");
      ri.writer.WriteLine("<td width=\"88%\"><font size=\"2\">");
      ri.writer.WriteLine("<textarea rows=\"25\" name=\"BODY\" cols=\"60\">");
        // The body is escaped so text such as "</textarea>" inside it cannot close the field
        // early.
        if (appItem != null)
          ri.writer.WriteLine(htmlEncode(appItem.Body));
      ri.writer.WriteLine("</textarea></font></td></tr><tr><td width=\"100%\" colspan=\"2\" align=\"center\">");
      ri.writer.WriteLine("<input type=\"submit\" value=\"Save\" name=\"save\">");
      ri.writer.WriteLine("</td></tr></table></form>");
      ri.writer.WriteLine("</body></html>");
    }

    /// <summary>
    /// Lists the calendar window chosen by v (view) and b (offset). If d is given, the matching
    /// appointment is deleted during the same pass. Items are restricted with getRestriction,
    /// sorted by start, expanded for recurrences, and then either written as a WML select of seven
    /// per page (p) or as a full HTML table. Without server.validKey the loop stops after
    /// NO_KEY_ITEMS entries.
    /// </summary>
    public static void outCalendar(ResponseInfo ri) {
      // Determine Restrictions
      string view = getParameter("v", ri.parameters);
      string menu = "";
      bool invalidKey = false;

      string deleteID = getParameter("d", ri.parameters);
      string boff = getParameter("b", ri.parameters);
      // b shifts the window by whole views; Previous and Next below send b-1 and b+1.
      int beginOffset = boff == null ? 0 : int.Parse(boff);
      
      String pageOffset = getParameter("p", ri.parameters);
      // p pages the WML select in steps of ITEMS_PER_WMLPAGE and is independent of b.
      int wmlOffset = pageOffset == null ? 0 : int.Parse(pageOffset);

      Outlook.MAPIFolder calFolder;
      Outlook.Items outitems;
 
      calFolder = ri.server.namesp.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderCalendar);
      outitems = calFolder.Items;

      // The restriction is built from the raw view before the Week default is assigned below;
      // getRestriction applies the same null-means-Week rule itself.
      Restriction rr = getRestriction(view, beginOffset);

      if (view == null || view.Equals("Week")) {
        menu = menu + "<a href=\"/calendar?v=Day\">Day List</a>";
        menu = menu + " | <i>Week List</i>";
        menu = menu + " | <a href=\"/calendar?v=Month\">Month List</a>";
        // Storing "Week" here keeps view non-null for the view.Equals and htmlEncode calls later,
        // and makes the generated links carry an explicit v.
        view = "Week";
      } else if (view.Equals("Day")) {
        menu = menu + "<i>Day List</i>";
        menu = menu + " | <a href=\"/calendar?v=Week\">Week List</a>";
        menu = menu + " | <a href=\"/calendar?v=Month\">Month List</a>";
      } else if (view.Equals("Month")) {
        menu = menu + "<a href=\"/calendar?v=Day\">Day List</a>";
        menu = menu + " | <a href=\"/calendar?v=Week\">Week List</a>";
        menu = menu + " | <i>Month List</i>";
      }

      outitems = outitems.Restrict(rr.rString);
      outitems.Sort("[Start]", 0);
      outitems.IncludeRecurrences = true;
      // The count is taken once, before any deletion in the loop; the loop compensates by lowering
      // end when it deletes.
      int itemCount = outitems.Count;
      
      
      if (ri.returnwml) {
        ri.writer.WriteLine("<?xml version=\"1.0\"?>");
        ri.writer.WriteLine("<!DOCTYPE wml PUBLIC \"-//WAPFORUM//DTD WML 1.1//EN\" \"http://www.wapforum.org/DTD/wml_1.1.xml\">");
        ri.writer.WriteLine("<wml><head><meta http-equiv=\"Cache-Control\" content=\"max-age=0\" forua=\"true\"/></head><card>");
        // The accept action posts the selected option's EntryID as a, together with the view, to
        // the WML appointment detail page.
        ri.writer.WriteLine("<do type=\"accept\"><go href=\"/wml/appointmentdetail\" method=\"get\">");
        ri.writer.WriteLine("<postfield name=\"a\" value=\"$aid\"/>");
        ri.writer.WriteLine("<postfield name=\"v\" value=\"" + formatWMLText(view,false) + "\"/></go></do>");
        ri.writer.WriteLine("<p><b><u>Calendar</u></b></p>");
        ri.writer.WriteLine("<p mode=\"nowrap\"><select name=\"aid\">");
      } else {
        ri.writer.WriteLine("<html><head><meta name=\"HandheldFriendly\" content=\"true\"></head><body>");
        ri.writer.WriteLine("<h1><font face=\"Arial\" size=\"5\"><b>Calendar</b></font></h1><p>");
        outMainMenu(ri,"calendar");
        ri.writer.WriteLine("<a href=\"/editappointment?v=" + htmlEncode(view) + "\">New Appointment</a> | ");
        ri.writer.WriteLine("<a href=\"/logoff\">Logoff</a></p><p>");
        ri.writer.WriteLine(menu);
        // Shows the date text from getRestriction; Day view prints only the start because start
        // and end are the same.
        ri.writer.WriteLine("</p><hr><p>" + rr.start);
        if (!view.Equals("Day"))
          ri.writer.WriteLine(" to " + rr.end);
        ri.writer.WriteLine("</p><p><a href=\"/calendar?b=" + (beginOffset-1) + "&v=" + htmlEncode(view) + "\">Previous</a> | ");
        ri.writer.WriteLine("<a href=\"/calendar?b=" + (beginOffset+1) + "&v=" + htmlEncode(view) + "\">Next</a></p>");

        ri.writer.WriteLine("<table border=\"0\" width=\"100%\">");
        ri.writer.WriteLine("<tr><td width=\"18%\" valign=\"top\"><font size=\"2\"><b><u>Start</b></u></font></td>");
        ri.writer.WriteLine("<td width=\"10%\" valign=\"top\"><font size=\"2\"><b><u>Duration</b></u></font></td>");
        ri.writer.WriteLine("<td width=\"72%\" valign=\"top\"><font size=\"2\"><b><u>Subject</b></u></font></td></tr>");
      }

      // In WML, p=1 with 10 items lists positions 8 through 10; HTML lists positions 1 through
      // itemCount.
      int beg = (ri.returnwml) ? wmlOffset*ITEMS_PER_WMLPAGE + 1 : 1;
      int end = (ri.returnwml) ? Math.Min(itemCount, (wmlOffset+1)*ITEMS_PER_WMLPAGE) : itemCount;
      
      // Runs while i is within the page or an invalid key has been flagged. Without
      // server.validKey, failsafe stops it after NO_KEY_ITEMS items, so an unlicensed session sees
      // at most 3 rows.
      for (int i = beg, failsafe = 0; (i <= end || invalidKey) && (ri.server.validKey || (failsafe < NO_KEY_ITEMS)); i++, failsafe++) {
        Outlook.AppointmentItem appItem = outitems.AppointmentItem(i);

        // A position that returns no underlying object sets invalidKey and ends the listing; WML
        // then shows a Home action instead of Next.
        if (appItem.itemObject == null) {
          invalidKey = true;
          break;
        }
        // Delete any matching appointments
        if (deleteID != null && deleteID.Equals(appItem.EntryID) ) {
          // After deleting, the items are re-restricted and i and end are both lowered by one, so
          // the item that moved into position i is shown next and the page does not read past the
          // new count.
          appItem.Delete();
          outitems = outitems.Restrict(rr.rString);
          i--;
          end--;
        } else { 
          if (ri.returnwml) {
            // Each WML option's value is the EntryID, which the accept action sends on as a.
            ri.writer.WriteLine("<option value=\"" + appItem.EntryID + "\">");
            ri.writer.WriteLine(appItem.Start.Month+"/"+appItem.Start.Day+" "+appItem.Start.ToShortTimeString());
            ri.writer.WriteLine(formatWMLText(appItem.Subject,false) + "</option>");
          } else {
            ri.writer.WriteLine("<tr><td width=\"22%\"><font size=\"2\">" + appItem.Start.ToString() + "</font></td>");
            ri.writer.WriteLine("<td width=\"8%\"><font size=\"2\">");
            ri.writer.WriteLine(((appItem.AllDayEvent) ? "All Day" : appItem.Duration.ToString()) + "</font></td>");
            ri.writer.WriteLine("<td width=\"70%\"><font size=\"2\">");
            // Only non-recurring items get a detail link, because detail, edit and delete work on
            // a single stored item; recurring entries appear as plain text.
            if (appItem.RecurrenceState == Outlook.OlRecurrenceState.olApptNotRecurring)  // No recurrence, so we can modify it
              ri.writer.WriteLine("<a href=\"/appointmentdetail?v=" + htmlEncode(view) + "&a=" + appItem.EntryID + "&b=" + beginOffset + "\">");
            ri.writer.WriteLine(htmlEncode(appItem.Subject));
            if (appItem.RecurrenceState == Outlook.OlRecurrenceState.olApptNotRecurring)
              ri.writer.WriteLine("</a>");
            ri.writer.WriteLine("</font></td></tr>");
          }
        }
      }
      
      if (ri.returnwml) {
        ri.writer.WriteLine("</select></p>");

        // Next appears only when more items remain past this WML page; for example, 10 items on
        // page 0 show Next because 7 < 10.
        if (!invalidKey && (wmlOffset+1)*ITEMS_PER_WMLPAGE < itemCount) {
          ri.writer.WriteLine("<do type=\"options\" label=\"Next\"><go href=\"/wml/calendar\" method=\"get\">");
          ri.writer.WriteLine("<postfield name=\"v\" value=\"" + formatWMLText(view,false) + "\"/>");
          ri.writer.WriteLine("<postfield name=\"b\" value=\"" + beginOffset + "\"/>");
          ri.writer.WriteLine("<postfield name=\"p\" value=\"" + (wmlOffset+1) + "\"/></go></do>");
        } else if (invalidKey) {
          ri.writer.WriteLine("<do type=\"options\" label=\"Home\"><go href=\"/wml/home\"/></do>");
        }
        ri.writer.WriteLine("</card></wml>");
      } else {
        ri.writer.WriteLine("</table>");
        ri.writer.WriteLine("</body></html>");
      }
    }

    /// <summary>
    /// Lists contacts whose FileAs starts in a letter range given by r. A WML request without r
    /// gets a card for picking a letter, and a later request with r gets the names as a select. An
    /// HTML request without r defaults to the letter A. Links to contact details carry the name
    /// hex-encoded by stringEncode and the range in r, so outContactDetail can rebuild the same
    /// filter.
    /// </summary>
    public static void outContacts(ResponseInfo ri) {
      string rStr = "";
      string range = getParameter("r", ri.parameters);

      String pageOffset = getParameter("p", ri.parameters);
      int wmlOffset = pageOffset == null ? 0 : int.Parse(pageOffset);

      Outlook.MAPIFolder contactsFolder;
      Outlook.Items contactsItems;
 
      contactsFolder = ri.server.namesp.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderContacts);
      contactsItems = contactsFolder.Items;

      // A WML request with no range only offers the 26 letters; the accept action resends the
      // chosen letter as r to this same page.
      if ( ri.returnwml && range == null) {
        ri.writer.WriteLine("<?xml version=\"1.0\"?>");
        ri.writer.WriteLine("<!DOCTYPE wml PUBLIC \"-//WAPFORUM//DTD WML 1.1//EN\" \"http://www.wapforum.org/DTD/wml_1.1.xml\">");
        ri.writer.WriteLine("<wml><head><meta http-equiv=\"Cache-Control\" content=\"max-age=0\" forua=\"true\"/></head><card>");
        ri.writer.WriteLine("<do type=\"accept\"><go href=\"/wml/contacts\" method=\"get\">");
        ri.writer.WriteLine("<postfield name=\"r\" value=\"$range\"/></go></do>");
        ri.writer.WriteLine("<do type=\"options\" label=\"Home\"><go href=\"/wml/home\"/></do>");
        ri.writer.WriteLine("<p><b><u>Contacts</u></b></p>");
        ri.writer.WriteLine("<p mode=\"nowrap\"><select name=\"range\">");
        for ( int i = 0; i < 26; i++ ) {
          ri.writer.WriteLine("<option value=\"" + (char)('A' + i) + "\">");
          ri.writer.WriteLine((char)('A' + i) + "</option>");
        }

      } else if (range != null) {
        // The range runs from r up to the next character after r's first letter: r="C" gives
        // [FileAs] >= 'C' And [FileAs] < 'D', and r="Mc" gives >= 'Mc' And < 'N'. Single quotes
        // are doubled so they stay inside the quoted literal.
        rStr = rStr + "[FileAs] >= '" + range.Replace("'", "''") + "' And [FileAs] < '" + (char)(range[0] + 1) + "'";
        contactsItems = contactsItems.Restrict(rStr);
      } else {
        // The HTML page with no range shows names under A.
        rStr = rStr + "[FileAs] >= 'A' and [FileAs] < 'B'";
        contactsItems = contactsItems.Restrict(rStr);
      }

      // Sorting happens in every branch, including the letter picker, whose items are never listed
      // because of the check below.
      contactsItems.Sort("[FileAs]", 0);
      if ( ri.returnwml && range != null) {
        ri.writer.WriteLine("<?xml version=\"1.0\"?>");
        ri.writer.WriteLine("<!DOCTYPE wml PUBLIC \"-//WAPFORUM//DTD WML 1.1//EN\" \"http://www.wapforum.org/DTD/wml_1.1.xml\">");
        ri.writer.WriteLine("<wml><head><meta http-equiv=\"Cache-Control\" content=\"max-age=0\" forua=\"true\"/></head><card>");
        ri.writer.WriteLine("<do type=\"accept\"><go href=\"/wml/contactdetail\" method=\"get\">");
        ri.writer.WriteLine("<postfield name=\"n\" value=\"$cname\"/>");
        ri.writer.WriteLine("<postfield name=\"r\" value=\"" + formatWMLText(range,false) + "\"/></go></do>");
        ri.writer.WriteLine("<p><b><u>Contacts</u></b></p>");
        ri.writer.WriteLine("<p mode=\"nowrap\"><select name=\"cname\">");
      } else if (!ri.returnwml) {
        ri.writer.WriteLine("<html><head><meta name=\"HandheldFriendly\" content=\"true\"></head><body>");
        ri.writer.WriteLine("<h1><font face=\"Arial\" size=\"5\"><b>Contacts</b></font></h1><p>");
        outMainMenu(ri,"contacts");
        ri.writer.WriteLine("<a href=\"/logoff\">Logoff</a></p>");
        ri.writer.WriteLine("<p>Range: ");
        for ( int i = 0; i < 26; i++ ) {
          ri.writer.WriteLine("<a href=\"/contacts?r=" + (char)('A' + i) + "\">" + (char)('A' + i) + "</a> | ");
        }
        ri.writer.WriteLine("<hr><font size=\"2\"><table border=\"0\" width=\"100%\">");
        ri.writer.WriteLine("<tr><td width=\"50%\"><b><u>Name</b></u></td>");
        ri.writer.WriteLine("<td width=\"25%\"><b><u>Company</b></u></td>");
        ri.writer.WriteLine("<td width=\"25%\"><b><u>Work Phone</b></u></td>");
      }

      int itemCount = contactsItems.Count;

      // Skips the listing for the WML letter picker, where no range has been chosen yet.
      if (!ri.returnwml || range != null) {
        int beg = (ri.returnwml) ? wmlOffset*ITEMS_PER_WMLPAGE + 1 : 1;
        int end = (ri.returnwml) ? Math.Min(itemCount, (wmlOffset+1)*ITEMS_PER_WMLPAGE) : itemCount;

        // Same paging as the calendar: WML shows positions p*7+1 onward, HTML shows all, and
        // without a valid key at most NO_KEY_ITEMS are listed.
        for (int i = beg, failsafe = 0; (i <= end) && (ri.server.validKey || (failsafe < NO_KEY_ITEMS)); i++, failsafe++) {
          Outlook.ContactItem contactItem = contactsItems.ContactItem(i);
          
          if (ri.returnwml) {
            // The name is hex-encoded so it travels in a query string using only the characters
            // 0-9 and A-F; outContactDetail reverses it with stringDecode.
            ri.writer.WriteLine("<option value=\"" + stringEncode(contactItem.FileAs) + "\">");
            ri.writer.WriteLine(formatWMLText(contactItem.FileAs,false) + "</option>");
          } else {
            ri.writer.WriteLine("<tr><td width=\"50%\" valign=\"top\"><a href=\"/contactdetail?n=");
            // With no r on the HTML page, htmlEncode(null) adds nothing, so the link carries an
            // empty r, which outContactDetail turns into A.
            ri.writer.WriteLine(stringEncode(contactItem.FileAs) + "&r=" + htmlEncode(range) + "\">");
            ri.writer.WriteLine(htmlEncode(contactItem.FileAs) + "</a></td>");
            ri.writer.WriteLine("<td width=\"25%\" valign=\"top\">" + htmlEncode(contactItem.CompanyName) + "</td>");
            ri.writer.WriteLine("<td width=\"25%\" valign=\"top\">" + htmlEncode(contactItem.BusinessTelephoneNumber) + "</td>");
          }
        }
      }
      if (ri.returnwml) {
        ri.writer.WriteLine("</select></p>");
        // Next is offered only when a range is set and items remain past this WML page; otherwise
        // Home is shown.
        if (range != null && (wmlOffset+1)*ITEMS_PER_WMLPAGE < itemCount) {
          ri.writer.WriteLine("<do type=\"options\" label=\"Next\"><go href=\"/wml/contacts\" method=\"get\">");
          ri.writer.WriteLine("<postfield name=\"r\" value=\"" + formatWMLText(range,false) + "\"/>");
          ri.writer.WriteLine("<postfield name=\"p\" value=\"" + (wmlOffset+1) + "\"/></go></do>");
        } else {
          ri.writer.WriteLine("<do type=\"options\" label=\"Home\"><go href=\"/wml/home\"/></do>");
        }
        ri.writer.WriteLine("</card></wml>");
      } else {
        ri.writer.WriteLine("</font></table>");
        ri.writer.WriteLine("</body></html>");
      }
    }

    /// <summary>
    /// Shows one contact. It rebuilds the letter-range filter from r, walks the restricted contacts
    /// until FileAs equals the hex-decoded n, and writes the fields as WML paragraphs or HTML rows.
    /// The email address and the HTML body are read through a Redemption SafeContactItem wrapped
    /// around the same item.
    /// </summary>
    public static void outContactDetail(ResponseInfo ri) {
      string fileAs;
      string range = getParameter("r", ri.parameters);
      
      // An empty r, as produced by the HTML list when no range was chosen, falls back to A.
      if (range == "") { range = "A"; }

      fileAs = stringDecode(getParameter("n", ri.parameters));
      
      Outlook.MAPIFolder contactsFolder;
      Outlook.Items contactsItems;

      contactsFolder = ri.server.namesp.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderContacts);
      contactsItems = contactsFolder.Items;

      // The filter is identical to the one outContacts builds, so the contact listed there is
      // inside this set.
      string dstr = "[FileAs] >= '" + range.Replace("'", "''") + "' And [FileAs] < '" + (char)(range[0] + 1) + "'";
      contactsItems = contactsItems.Restrict(dstr);
      
      Outlook.ContactItem contactItem = contactsItems.GetFirstContact();

      for (int i=1; i <= contactsItems.Count; i++) {
        // The loop makes at most Count comparisons, moving with GetNextContact after each miss and
        // stopping at the first exact FileAs match.
        if (contactItem.FileAs == fileAs) break;
        contactItem = contactsItems.GetNextContact();
      }
      // Email1Address and, on the HTML page, Body are read from this wrapper rather than from
      // contactItem; the other fields come from contactItem directly.
      Redemption.SafeContactItem rci = new Redemption.SafeContactItemClass();
      rci.Item = contactItem.itemObject;
      if (ri.returnwml) {
        ri.writer.WriteLine("<?xml version=\"1.0\"?>");
        ri.writer.WriteLine("<!DOCTYPE wml PUBLIC \"-//WAPFORUM//DTD WML 1.1//EN\" \"http://www.wapforum.org/DTD/wml_1.1.xml\">");
        ri.writer.WriteLine("<wml><head><meta http-equiv=\"Cache-Control\" content=\"max-age=0\" forua=\"true\"/></head><card>");
        if (contactItem.FullName != null)
          ri.writer.WriteLine("<p mode=\"nowrap\"><b><u>" + formatWMLText(contactItem.FullName,false) + "</u></b></p>");
        ri.writer.WriteLine("<p mode=\"nowrap\">Company: " + formatWMLText(contactItem.CompanyName,false) + "</p>");
        ri.writer.WriteLine("<p mode=\"nowrap\">Title: " + formatWMLText(contactItem.JobTitle,false) + "</p>");
        ri.writer.WriteLine("<p mode=\"nowrap\">Email: " + formatWMLText(rci.Email1Address,false) + "</p>");
        ri.writer.WriteLine("<p mode=\"nowrap\">BPhone: " + formatWMLText(contactItem.BusinessTelephoneNumber,false) + "</p>");
        ri.writer.WriteLine("<p mode=\"nowrap\">HPhone: " + formatWMLText(contactItem.HomeTelephoneNumber,false) + "</p>");
        ri.writer.WriteLine("<p mode=\"nowrap\">BAddr: " + formatWMLText(contactItem.BusinessAddress,false) + "</p>");
        string txt = contactItem.Body;
        if (txt != null) {
          // As with appointments, the body is cut to MAX_MSG_SIZE characters before WML escaping.
          ri.writer.WriteLine(formatWMLText(txt.Substring(0, Math.Min(MAX_MSG_SIZE,txt.Length)),true));
        }
        ri.writer.WriteLine("</card></wml>");
      } else {
        ri.writer.WriteLine("<html><head><meta name=\"HandheldFriendly\" content=\"true\"></head><body>");
        ri.writer.WriteLine("<h1><font face=\"Arial\" size=\"5\"><b>Contact Detail</b></font></p></h1>");
        ri.writer.WriteLine("<a href=\"/contacts?r=" + htmlEncode(range) + "\">Return to Address Book</a>");
        ri.writer.WriteLine("<hr><table border=\"0\" width=\"100%\">");
        if (contactItem.FullName != null)
          outDetailRow(ri.writer, "Full Name", htmlEncode(contactItem.FullName));
        outDetailRow(ri.writer, "Company", htmlEncode(contactItem.CompanyName));
        outDetailRow(ri.writer, "Title", htmlEncode(contactItem.JobTitle));
        outDetailRow(ri.writer, "Email", htmlEncode(rci.Email1Address));
        outDetailRow(ri.writer, "Business Phone", htmlEncode(contactItem.BusinessTelephoneNumber));
        outDetailRow(ri.writer, "Home Phone", htmlEncode(contactItem.HomeTelephoneNumber));
        outDetailRow(ri.writer, "Business Address", htmlEncode(contactItem.BusinessAddress));
        outDetailRow(ri.writer, "Body", formatHTMLText(rci.Body));
        ri.writer.WriteLine("</table>");
        ri.writer.WriteLine("</body></html>");
      }
    }

    /// <summary>
    /// Lists a mail folder, the Inbox unless f names another folder in the Inbox's store. When mf,
    /// s and m are all present it first moves message m from folder mf into the displayed folder.
    /// When d is present it deletes that message while listing. HTML pages show MSG_PER_PAGE
    /// messages per b page, newest positions first, and keep the cached folder counts in
    /// ri.server.folderList in step with moves and deletes.
    /// </summary>
    public static void outInbox(ResponseInfo ri) {
      string deleteID = getParameter("d", ri.parameters);
      string folderID = getParameter("f", ri.parameters);
      string moveFolderID = getParameter("mf", ri.parameters);
      string moveStoreID = getParameter("s", ri.parameters);
      string moveEntryID = getParameter("m", ri.parameters);

      string mStr = getParameter("b", ri.parameters);
      int beginOffset = mStr == null ? 0 : int.Parse(mStr);
      
      String pageOffset = getParameter("p", ri.parameters);
      int wmlOffset = pageOffset == null ? 0 : int.Parse(pageOffset);

      string storeID;
      MailFolder folderInfo = null;
      Outlook.MAPIFolder inboxFolder = ri.server.namesp.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderInbox);
      // Every folder ID is resolved against the Inbox's StoreID, so f must name a folder in that
      // same store.
      storeID = inboxFolder.StoreID;
      if (folderID == null) { folderID = inboxFolder.EntryID; }


      Outlook.MAPIFolder outFolder = ri.server.namesp.GetFolderFromID(folderID, storeID);
      Outlook.Items mailItems = outFolder.Items;
      int itemCount = mailItems.Count;

      // All three move parameters come from the Move form on the message page: mf is the folder
      // the message is in, m its EntryID and s its store, while f, the chosen destination, is the
      // folder shown here.
      if (moveFolderID != null && moveEntryID != null && moveStoreID != null) {
        Outlook.MAPIFolder moveFolder = ri.server.namesp.GetFolderFromID(moveFolderID, moveStoreID);
        Outlook.Items itemsMove = moveFolder.Items;
        int moveCount = itemsMove.Count;
        for (int i=1; i <= moveCount; i++) {
          Outlook.MailItem myMail = itemsMove.MailItem(i);
          if (myMail.EntryID == moveEntryID) {
            myMail.Move(outFolder);
            
            foreach (MailFolder mf in ri.server.folderList) {
              // The cached counts move with the message, one less in the source and one more in
              // the destination, so the folder select stays right without recounting.
              if (mf.entryID == moveFolderID) mf.count--;
              if (mf.entryID == folderID) mf.count++;
            }
            break;
          }
        }
        // The items are re-read after a move and the page resets to 0, since the destination
        // folder now has a different count.
        mailItems = outFolder.Items;
        itemCount = mailItems.Count;
        beginOffset = 0;
      }

      mailItems.Sort("[ReceivedTime]", 2);
      
      if (ri.returnwml) {
        ri.writer.WriteLine("<?xml version=\"1.0\"?>");
        ri.writer.WriteLine("<!DOCTYPE wml PUBLIC \"-//WAPFORUM//DTD WML 1.1//EN\" \"http://www.wapforum.org/DTD/wml_1.1.xml\">");
        ri.writer.WriteLine("<wml><head><meta http-equiv=\"Cache-Control\" content=\"max-age=0\" forua=\"true\"/></head><card>");
        ri.writer.WriteLine("<p><b><u>Inbox</u></b></p>");
        // An empty folder gets a No Messages paragraph and no select; the closing tag below is
        // skipped for the same reason.
        if (itemCount > 0) {
          ri.writer.WriteLine("<do type=\"accept\"><go href=\"/wml/messagedetail\" method=\"get\">");
          ri.writer.WriteLine("<postfield name=\"m\" value=\"$mnum\"/></go></do>");
          ri.writer.WriteLine("<p mode=\"nowrap\"><select name=\"mnum\">");
        } else {
          ri.writer.WriteLine("<p>No Messages</p>");
        }
      } else {
        ri.writer.WriteLine("<html><head><meta name=\"HandheldFriendly\" content=\"true\"></head><body>");
        ri.writer.WriteLine("<h1><font face=\"Arial\" size=\"5\"><b>");
        // The folder list is built once and cached on the server, so later requests reuse its
        // names and counts.
        if (ri.server.folderList == null) ri.server.folderList = ri.server.returnMailFolders();
        foreach(MailFolder mf in ri.server.folderList) {
          // folderInfo records the displayed folder's entry so its count can be updated after
          // deletes and a full listing.
          if (folderID.Equals(mf.entryID)) {
            ri.writer.Write(mf.name);
            folderInfo = mf;
            break;
          }
        }
        ri.writer.WriteLine("</b></font></h1>");
        ri.writer.WriteLine("<a href=\"/inbox\">Check for New Mail</a> | ");
        outMainMenu(ri,"inbox");
        ri.writer.WriteLine("<a href=\"/compose\">Compose</a> | ");
        ri.writer.WriteLine("<a href=\"/logoff\">Logoff</a><hr>");
        //Folder Change form
        ri.writer.WriteLine("<form method=\"GET\" action=\"/inbox\"><p>Mail Folder:&nbsp<select size=\"1\" name=\"f\">");
        foreach (MailFolder mf in ri.server.folderList) {      
          ri.writer.WriteLine("<option ");
          if (folderID.Equals(mf.entryID)) ri.writer.WriteLine(" selected ");
          ri.writer.Write("value=\"" + mf.entryID + "\">" + mf.name);
          if (mf.count > 0) {
            // if we deleted an item show the count one lower, the delete below lowers it for good
            ri.writer.Write(" (" + ((deleteID != null && folderID.Equals(mf.entryID)) ? mf.count - 1 : mf.count) + ")");
          }
          ri.writer.WriteLine("</option>");
        }
        ri.writer.WriteLine("</select>&nbsp<input type=\"submit\" value=\"Go\" name=\"Go\"></p></form>");
        // Next Prev Buttons
        if (itemCount - beginOffset*MSG_PER_PAGE > MSG_PER_PAGE || beginOffset > 0) {
          ri.writer.WriteLine("<p>");
          if (beginOffset > 0) {
            ri.writer.WriteLine("<a href=\"/inbox?b=" + (beginOffset-1) + "&f=" + folderID + "\">Previous</a> | ");
          }
          if (itemCount - beginOffset*MSG_PER_PAGE > MSG_PER_PAGE) {
            ri.writer.WriteLine("<a href=\"/inbox?b=" + (beginOffset+1) + "&f=" + folderID + "\">Next</a>");
          }
          ri.writer.WriteLine("</p>");
        }
        ri.writer.WriteLine("<table border=\"0\" width=\"100%\">");
        ri.writer.WriteLine("<tr><td width=\"29%\"><font size=\"2\"><b><u>From</b></u></font></td>");
        ri.writer.WriteLine("<td width=\"48%\"><font size=\"2\"><b><u>Subject</b></u></font></td>");
        ri.writer.WriteLine("<td width=\"23%\"><font size=\"2\"><b><u>Date</b></u></font></td></tr>");
      }

      bool deletedItem = false;
      int x, failsafe, beg, end;
      // WML uses p with seven per page, while HTML uses b with up to twenty, ending early on the
      // last page: 45 messages at b=2 give end = min(20, 5) = 5.
      beg = ri.returnwml ? wmlOffset*ITEMS_PER_WMLPAGE : 0;
      end = ri.returnwml ? Math.Min(itemCount, (wmlOffset+1)*ITEMS_PER_WMLPAGE) :
                           Math.Min(MSG_PER_PAGE, itemCount - beginOffset*MSG_PER_PAGE);
      for (x = beg, failsafe = 0; x < end && (ri.server.validKey || (failsafe < NO_KEY_ITEMS)); x++, failsafe++) {
        // Positions are read downward from itemCount: with 45 messages, b=0 reads 45 to 26 and b=1
        // reads 25 to 6. WML p pages continue within the b offset.
        Outlook.MailItem myMail = mailItems.MailItem(itemCount - (x + beginOffset*MSG_PER_PAGE));
        Redemption.SafeMailItem rmi = new Redemption.SafeMailItemClass();
        rmi.Item = myMail.itemObject;
        // Items that are not mail, such as meeting notices, are skipped but still use up a slot on
        // the page.
        if (myMail.Class == Outlook.OlObjectClass.olMail) {
          // The message named by d is deleted instead of being listed, and the cached count for
          // this folder drops by one.
          if (deleteID != null && deleteID.Equals(myMail.EntryID) ) {
            myMail.Delete();
            if (folderInfo != null) folderInfo.count--;
            deletedItem = true;
          } else if (ri.returnwml) {
            ri.writer.WriteLine("<option value=\"" + myMail.EntryID + "\">");
            ri.writer.WriteLine(formatWMLText(rmi.SenderName,false) + ":");
            ri.writer.WriteLine(formatWMLText(myMail.Subject,false) + "</option>");
          } else {
            ri.writer.WriteLine("<tr><td width=\"29%\" valign=\"top\"><font size=\"2\">");
            ri.writer.WriteLine("<a href=\"/messagedetail?m=" + myMail.EntryID + "&f=" + folderID + "&b=" + beginOffset + "\">");
            ri.writer.WriteLine(htmlEncode(rmi.SenderName) + "</a></font></td>");
            ri.writer.WriteLine("<td width=\"48%\" valign=\"top\"><font size=\"2\">");
            ri.writer.WriteLine(htmlEncode(myMail.Subject) + "</font></td>");
            ri.writer.WriteLine("<td width=\"23%\"><font size=\"2\">" + myMail.ReceivedTime + "</font></td></tr>");
          }
        }
      }
      // Note the number of messages only if we are not doing a WML response and we've got the complete number of messages.  Otherwise
      // We don't get an accurate count since we can only list the mail items that we have servered our fingers off.
      if (!ri.returnwml && x == itemCount) {
        // x equals itemCount only when the whole folder fit on page 0 in one pass, so only then is
        // the folder's count reset to what was seen, less one if a message was deleted.
        folderInfo.count = x;
        if (deletedItem) folderInfo.count--;
      }

      if (ri.returnwml) {
        if (itemCount > 0) {
          ri.writer.WriteLine("</select></p>");
        }
        // WML shows Next while messages remain past this page, keeping f and b and advancing p;
        // otherwise Home.
        if ( (wmlOffset+1)*ITEMS_PER_WMLPAGE < itemCount) {
          ri.writer.WriteLine("<do type=\"options\" label=\"Next\"><go href=\"/wml/inbox\" method=\"get\">");
          ri.writer.WriteLine("<postfield name=\"f\" value=\"" + folderID + "\"/>");
          ri.writer.WriteLine("<postfield name=\"b\" value=\"" + beginOffset + "\"/>");
          ri.writer.WriteLine("<postfield name=\"p\" value=\"" + (wmlOffset+1) + "\"/></go></do>");
        } else {
          ri.writer.WriteLine("<do type=\"options\" label=\"Home\"><go href=\"/wml/home\"/></do>");
        }
        ri.writer.WriteLine("</card></wml>");
      } else {
        ri.writer.WriteLine("</table>");
        ri.writer.WriteLine("</body></html>");
      }
    }
    
    /// <summary>
    /// Writes each character as two uppercase hex digits of its code: "Ab" gives 'A'=65 as 4,1 and
    /// 'b'=98 as 6,2, so "4162". Digits come from 0x30 for 0-9 and 0x41 for A-F, which suits
    /// character codes up to 255.
    /// </summary>
    public static string stringEncode(string s) {
      string retStr = "";
      
      for (int i=0; i < s.Length; i++) {
        int cur = s[i];

        // Do a nybble at once
        int a = cur / 16;

        if (a < 10)
          retStr = retStr + (char)(0x30 + a);
        else retStr = retStr + (char)(0x41 + a - 10);
        
        a = cur % 16;

        if (a < 10)
          retStr = retStr + (char)(0x30 + a);
        else retStr = retStr + (char)(0x41 + a - 10);
      }

      return retStr;
    }

    /// <summary>
    /// Escapes each character with htmlEncode and turns every line feed into &lt;br&gt;; null input
    /// returns null, like htmlEncode.
    /// </summary>
    public static string formatHTMLText(string source) {
      // HTML does not recognize newlines, so replace them with HTML tags
      string resultStr = "";
      if (source == null) {
        return null;
      }
      for (int i = 0; i < source.Length; i++) {
        if (source[i] == '\n') {
          resultStr += "<br>";
        } else {
          resultStr += htmlEncode(source[i].ToString());
        }
      }
      return resultStr;
    }

    private static string htmlEncode(string s) {
      if (s == null) {
        return null;
      }
      // SecurityElement.Escape replaces <, >, &, " and ' with XML entities, which also makes the
      // result usable inside quoted HTML attributes.
      return System.Security.SecurityElement.Escape(s);
    }

    /// <summary>
    /// Writes one label/value table row; name and content are written as given, which is why
    /// callers escape item text before passing it.
    /// </summary>
    public static void outDetailRow(StreamWriter writer, string name, string content) {
      writer.WriteLine("<tr><td align=\"right\" width=\"20%\" valign=\"top\"><font size=\"2\"><b>" + name + ":</b></font></td>");
      writer.WriteLine("<td width=\"80%\" valign=\"top\"><font size=\"2\">");
      writer.WriteLine(content + "</font></td></tr>");
    }

    /// <summary>
    /// Shows one message found by EntryID m within page b of folder f. It searches only the
    /// MSG_PER_PAGE positions of that page, so the page number from the inbox link must be passed
    /// along. The HTML page links to Delete, Forward, Reply and Reply All and offers a Move form
    /// that posts back to outInbox.
    /// </summary>
    public static void outMessage(ResponseInfo ri) {
      string entryID = getParameter("m", ri.parameters);
      string folderID = getParameter("f", ri.parameters);

      string mStr = getParameter("b", ri.parameters);
      int beginOffset = mStr == null ? 0 : int.Parse(mStr);
      
      string storeID;
      Outlook.MAPIFolder inboxFolder = ri.server.namesp.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderInbox);
      storeID = inboxFolder.StoreID;
      if (folderID == null) { folderID = inboxFolder.EntryID; }

      Outlook.MAPIFolder outFolder = ri.server.namesp.GetFolderFromID(folderID, storeID);
      Outlook.Items outitems;
 
      outitems = outFolder.Items;
      
      outitems.Sort("[ReceivedTime]", 1);
      
      Outlook.MailItem myMail;
      myMail = outitems.MailItem(1);
      // Searches positions b*20+1 through b*20+min(20, Count-b*20); with Count 45 and b=1 that is
      // positions 21 to 40, stopping at the first EntryID match.
      for (int i=1; i <= Math.Min(MSG_PER_PAGE,outitems.Count-(beginOffset*MSG_PER_PAGE)); i++) {
        myMail = outitems.MailItem(i + (beginOffset*MSG_PER_PAGE));
        if (myMail.EntryID.Equals(entryID))
          break;
      }
      // If no position matched, the wrapped object is cleared so the Redemption wrapper below is
      // not pointed at an unrelated message.
      if (!myMail.EntryID.Equals(entryID)) myMail.itemObject = null;

      Redemption.SafeMailItem rmi = new Redemption.SafeMailItemClass();
      rmi.Item = myMail.itemObject;
      if (ri.returnwml) {
        ri.writer.WriteLine("<?xml version=\"1.0\"?>");
        ri.writer.WriteLine("<!DOCTYPE wml PUBLIC \"-//WAPFORUM//DTD WML 1.1//EN\" \"http://www.wapforum.org/DTD/wml_1.1.xml\">");
        ri.writer.WriteLine("<wml><head><meta http-equiv=\"Cache-Control\" content=\"max-age=0\" forua=\"true\"/></head><card>");
        // WML has no delete page; Del sends d to the WML inbox, which deletes the message while
        // listing.
        ri.writer.WriteLine("<do type=\"options\" label=\"Del\"><go href=\"/wml/inbox?d=" + formatWMLText(entryID,false) + "\"/></do>");
        ri.writer.WriteLine("<p mode=\"nowrap\"><b><u>" + formatWMLText(myMail.Subject,false) + "</u></b></p>");
        ri.writer.WriteLine("<p mode=\"nowrap\">From: " + formatWMLText(rmi.SenderName,false) + "</p>");
        ri.writer.WriteLine("<p mode=\"nowrap\">Date: " + formatWMLText(myMail.ReceivedTime,false) + "</p>");
        string txt = myMail.Body;
        ri.writer.WriteLine(formatWMLText(txt.Substring(0, Math.Min(MAX_MSG_SIZE,txt.Length)),true));
      } else {
        ri.writer.WriteLine("<html><head><meta name=\"HandheldFriendly\" content=\"true\"></head><body>");
        ri.writer.WriteLine("<h1><font face=\"Arial\" size=\"5\"><b>Message Detail</b></font></p></h1>");
        ri.writer.WriteLine("<a href=\"/inbox?f=" + htmlEncode(folderID) + "&b=" + beginOffset + "\">Return to Mail Folder</a>");
        ri.writer.WriteLine(" | <a href=\"/inbox?d=" + htmlEncode(entryID) + "&f=" + htmlEncode(folderID) + "&b=" + beginOffset + "\">Delete</a>");
        ri.writer.WriteLine(" | <a href=\"/compose?fw=" + htmlEncode(entryID) + "&f=" + htmlEncode(folderID) + "&b=" + beginOffset + "\">Forward</a>");
        ri.writer.WriteLine(" | <a href=\"/compose?r=" + htmlEncode(entryID) + "&f=" + htmlEncode(folderID) + "&b=" + beginOffset + "\">Reply</a>");
        ri.writer.WriteLine(" | <a href=\"/compose?ra=" + htmlEncode(entryID) + "&f=" + htmlEncode(folderID) + "&b=" + beginOffset + "\">Reply All</a>");
        // The Move form sends the current folder as mf and the chosen destination as f, so
        // outInbox moves the message into f and then displays f.
        ri.writer.WriteLine("&nbsp<form method=\"GET\" action=\"/inbox\">");
        ri.writer.WriteLine("<input type=\"hidden\" name=\"mf\" value=\"" + htmlEncode(folderID) + "\">");
        ri.writer.WriteLine("<input type=\"hidden\" name=\"m\" value=\"" + htmlEncode(entryID) + "\">");
        ri.writer.WriteLine("<input type=\"hidden\" name=\"s\" value=\"" + storeID + "\">");
        ri.writer.WriteLine("<input type=\"hidden\" name=\"b\" value=\"" + beginOffset + "\">");
        ri.writer.WriteLine("Move to:&nbsp<select size=\"1\" name=\"f\">");
Console.WriteLine("3");
        if (ri.server.folderList == null) ri.server.folderList = ri.server.returnMailFolders();
        foreach (MailFolder mf in ri.server.folderList) {      
          // The current folder is left out of the Move list, since moving a message into its own
          // folder would change nothing.
          if (!folderID.Equals(mf.entryID)) {
            ri.writer.WriteLine("<option ");
            ri.writer.WriteLine("value=\"" + mf.entryID + "\">" + mf.name + " (" + mf.count + ")</option>");
          }
        }
        ri.writer.WriteLine("</select>&nbsp<input type=\"submit\" value=\"Move\" name=\"Move\"></p></form>");
        
        ri.writer.WriteLine("<hr><table border=\"0\" width=\"100%\">");
        outDetailRow(ri.writer, "From", htmlEncode(rmi.SenderName));
        outDetailRow(ri.writer, "Date", myMail.ReceivedTime);
        outDetailRow(ri.writer, "To", htmlEncode(rmi.To));
        outDetailRow(ri.writer, "Cc", htmlEncode(rmi.CC));
        outDetailRow(ri.writer, "Subject", htmlEncode(myMail.Subject));
        // Plain-text mail is converted line by line. HTML mail is escaped into the srcdoc
        // attribute of an iframe whose empty sandbox attribute applies every restriction, so its
        // markup renders inside the frame, separate from this page.
        string body = myMail.HTMLBody;
        if (body.Length == 0)
          body = formatHTMLText(myMail.Body);
        else body = "<iframe sandbox srcdoc=\"" + htmlEncode(body) + "\" width=\"100%\" height=\"400\"></iframe>";
        outDetailRow(ri.writer, "Body", body);
      }
      if (ri.returnwml) {
        ri.writer.WriteLine("</card></wml>");
      } else {
        ri.writer.WriteLine("</table>");
        ri.writer.WriteLine("</body></html>");
      }
    }

    /// <summary>
    /// Writes a labelled text input row; left and right are the two column widths in percent, and
    /// init, when given, is escaped into the value attribute.
    /// </summary>
    public static void outInputRow(StreamWriter writer, string label, string name, string init, int left, int right) {
      writer.WriteLine("<tr><td align=\"left\" width=\"" + left + "%\"><font size=\"2\"><b>" + label + ":</b></font></td>");
      writer.WriteLine("<td width=\"" + right + "%\"><font size=\"2\">");
      writer.WriteLine("<input type=\"text\" name=\"" + name + "\" size=\"60\"");
      if (init != null)
        writer.WriteLine("value=\"" + htmlEncode(init) + "\"");
      writer.WriteLine("></font></td></tr>");
    }

    /// <summary>
    /// Renders the compose form posted to /send. For fw, r or ra it finds the original message on
    /// page b of folder f, the same way outMessage does, and pre-fills recipients, subject and a
    /// quoted body. The body is escaped into the textarea, and send later reads it back with
    /// decode.
    /// </summary>
    public static void outCompose(ResponseInfo ri) {
      string forwardEntryID = getParameter("fw", ri.parameters);
      string replyEntryID = getParameter("r", ri.parameters);
      string replyAllEntryID = getParameter("ra", ri.parameters);
      string folderID = getParameter("f", ri.parameters);

      string mStr = getParameter("b", ri.parameters);
      int beginOffset = mStr == null ? 0 : int.Parse(mStr);
      
      string storeID;
      string to = null;
      string cc = null;
      string body = null;
      string subject = null;
      Outlook.MAPIFolder inboxFolder = ri.server.namesp.GetDefaultFolder(Outlook.OlDefaultFolders.olFolderInbox);
      storeID = inboxFolder.StoreID;
      if (folderID == null) { folderID = inboxFolder.EntryID; }
     
      Outlook.MailItem myMail;
      if (replyEntryID != null || forwardEntryID != null || replyAllEntryID != null) {
        Outlook.MAPIFolder outFolder = ri.server.namesp.GetFolderFromID(folderID, storeID);
        Outlook.Items outitems;
 
        outitems = outFolder.Items;
      
        outitems.Sort("[ReceivedTime]", 1);
      
        myMail = outitems.MailItem(1);
        // The search covers only the MSG_PER_PAGE positions of page b, matching whichever of the
        // three IDs was supplied.
        for (int i=1; i <= Math.Min(MSG_PER_PAGE,outitems.Count-(beginOffset*MSG_PER_PAGE)); i++) {
          myMail = outitems.MailItem(i + (beginOffset*MSG_PER_PAGE));
          if ((replyEntryID != null && myMail.EntryID.Equals(replyEntryID)) ||
              (replyAllEntryID != null && myMail.EntryID.Equals(replyAllEntryID)) ||
              (forwardEntryID != null && myMail.EntryID.Equals(forwardEntryID)))
            break;
        }
        // The ?? chain picks the first ID supplied, reply before reply-all before forward. That is
        // the one the loop was looking for, so a miss clears the wrapped object.
        if (!myMail.EntryID.Equals(replyEntryID ?? replyAllEntryID ?? forwardEntryID)) myMail.itemObject = null;
      
        Redemption.SafeMailItem rmi = new Redemption.SafeMailItemClass();
        rmi.Item = myMail.itemObject;
        if (replyAllEntryID != null) {
          // Reply All addresses the sender plus every recipient whose Name differs from the To
          // text, joined with "; ", and copies CC unchanged.
          to = rmi.Sender.Address;
          foreach(Redemption.SafeRecipient rcp in (Redemption.SafeRecipients) rmi.Recipients) {
            if (rcp.Name != rmi.To) {
              to = to + "; " + rcp.Address;
            }
          }
          cc = rmi.CC;
          // The subject is taken from the item Reply() returns, so its prefixing comes from
          // Outlook rather than from this code.
          subject = myMail.Reply().Subject;
          body = "\n\n-----Original Message-----\n";
          // The sender's address is appended only when it differs from the display name, to avoid
          // printing the same text twice.
          body +="From: " + rmi.SenderName + " " + ((rmi.Sender.Address != rmi.SenderName) ? rmi.Sender.Address : "") + "\n";
          body +="Sent: " + myMail.ReceivedTime + "\n";
          body +="Subject: " + myMail.Subject + "\n\n";
          body += rmi.Body;
        } else if (replyEntryID != null) {
          to = rmi.Sender.Address;
          subject = myMail.Reply().Subject;
          body = "\n\n-----Original Message-----\n";
          body +="From: " + rmi.SenderName + " " + ((rmi.Sender.Address != rmi.SenderName) ? rmi.Sender.Address : "") + "\n";
          body +="Sent: " + myMail.ReceivedTime + "\n";
          body +="Subject: " + myMail.Subject + "\n\n";
          body += rmi.Body;
        } else if (forwardEntryID != null) {
          // Forward fills only subject and body, leaving To and Cc empty for the user to fill in.
          subject = myMail.Forward().Subject;
          body = rmi.Body;
        }
      }
      ri.writer.WriteLine("<html><head><meta name=\"HandheldFriendly\" content=\"true\"></head><body>");
      ri.writer.WriteLine("<h1><font face=\"Arial\" size=\"5\"><b>Compose Message</b></font></p></h1>");
      ri.writer.WriteLine("<a href=\"/inbox?f=" + htmlEncode(folderID) + "&b=" + beginOffset + "\">Return to Mail Folder</a>");
      ri.writer.WriteLine("<hr><form method=\"POST\" action=\"/send\"><table border=\"0\" width=\"100%\">");
      outInputRow(ri.writer, "To", "TO", to, 12, 88);
      outInputRow(ri.writer, "Cc", "CC", cc, 12, 88);
      outInputRow(ri.writer, "Bcc", "BCC", null, 12, 88);
      outInputRow(ri.writer, "Subject", "SUBJECT", subject, 12, 88);

      ri.writer.WriteLine("<tr><td width=\"12%\" align=\"right\" valign=\"top\"><font size=\"2\"><b>Body:</b></font></td>");
      ri.writer.WriteLine("<td width=\"88%\"><font size=\"2\">");
      ri.writer.WriteLine("<textarea rows=\"25\" name=\"BODY\" cols=\"60\">");
        if (body != null)
          ri.writer.WriteLine(htmlEncode(body));
      ri.writer.WriteLine("</textarea></font></td></tr><tr><td width=\"100%\" colspan=\"2\" align=\"center\">");
      ri.writer.WriteLine("<input type=\"submit\" value=\"Send\" name=\"send\">");
      ri.writer.WriteLine("</td></tr></table></form>");
      ri.writer.WriteLine("</body></html>");
    }

    /// <summary>
    /// Reverses stringEncode two characters at a time: "4162" gives 4*16+1=65 'A' and 6*16+2=98
    /// 'b'. Input is expected to have even length and use 0-9 and A-F.
    /// </summary>
    public static string stringDecode(string s)
    {
      // This has to change if we are using two byte chars
      string retStr = "";
      int i = 0;
      while (i < s.Length) {
        char cur = s[i++];
        int upper;

        if (cur >= '0' && cur <= '9')
          upper = (cur - 0x30) * 16;
        else upper = (cur - 0x41 + 10)*16;
        
        int lower;
        cur = s[i++];
        if (cur >= '0' && cur <= '9')
          lower = cur - 0x30;
        else lower = cur - 0x41 + 10;
        
        retStr = retStr + (char)(upper + lower);
      }

      return retStr;
    }

    /// <summary>
    /// Decodes form-style values: '+' becomes a space, and %XY becomes the character with hex code
    /// XY. For example, "a+b%3D1" gives "a b=1". A digit counts as its value and any other hex
    /// character is treated as an uppercase A to F.
    /// </summary>
    public static string decode(string s)
    {
      string retStr = "";

      for (int i = 0; i < s.Length; i++) {
        char cur = s[i];

        // The '+' check comes first, so a '+' that was sent percent-encoded as %2B stays a plus
        // sign.
        if (cur == '+')
          cur = ' ';
        
        if (cur == '%') {
          char p1 = s[++i];
          int lower;
          int upper;

          // First char is top half of byte
          if (p1 >= '0' && p1 <= '9')
              upper = (p1 - 0x30) * 16;
            else upper = (p1 - 0x41 + 10)*16;
            
            // Second char is bottom half of byte

            char p2 = s[++i];
            if (p2 >= '0' && p2 <= '9')
              lower = p2 - 0x30;
            else lower = p2 - 0x41 + 10;
            
            // The two hex digits make one character code, at most 255, so only single-byte
            // characters are rebuilt.
            cur = (char) (upper + lower);
          }
          
          retStr = retStr + cur ;
        }
        
        return retStr;
      }

      /// <summary>
      /// Saves the posted appointment form and then redraws the calendar. A posted a reopens the
      /// existing item through the same restriction built from v and b; without it a new
      /// appointment item is created. Nothing is saved unless server.validKey is set, but the
      /// calendar is shown either way.
      /// </summary>
      public static void saveApt(ResponseInfo ri) {
        string entryID = getParameter("a", ri.parameters);
        string view = getParameter("v", ri.parameters);
        string boff = getParameter("b", ri.parameters);
        int beginOffset = boff == null ? 0 : int.Parse(boff);

        if (ri.server.validKey) {
          Outlook.AppointmentItem appItem = null;
          if (entryID != null) {
            Restriction rr = getRestriction(view, beginOffset);
            // The lookup by EntryID depends on the same view and offset that outEditAppointment
            // placed in hidden fields, so the item is inside the restricted set.
            appItem = new Outlook.AppointmentItem(ri.server.namesp, rr.rString, entryID);
          } else {
            appItem = (Outlook.AppointmentItem) ri.server.outapp.CreateItem(Outlook.OlItemType.olAppointmentItem);
          }
          appItem.Subject = decode(getParameter("SUBJECT",ri.parameters));
          appItem.Location = decode(getParameter("LOC",ri.parameters));
          
          string startTime = "";
          // The selects produce text such as "3/7/YYYY 2:05:00 PM", with the year filled in from
          // StartYear, which DateTime.Parse then reads.
          startTime = startTime + decode(getParameter("StartMonth",ri.parameters)) + "/";
          startTime = startTime + decode(getParameter("StartDay",ri.parameters)) + "/";
          startTime = startTime + decode(getParameter("StartYear",ri.parameters)) + " ";
          startTime = startTime + decode(getParameter("StartHour",ri.parameters)) + ":";
          startTime = startTime + decode(getParameter("StartMin",ri.parameters));
          startTime = startTime + ":00 " + decode(getParameter("StartAMPM",ri.parameters));
          // DateTime.Parse uses the current culture, so the month/day order built here has to
          // match the server's regional settings.
          appItem.Start = DateTime.Parse(startTime);

          string endTime = "";
          endTime = endTime + decode(getParameter("EndMonth",ri.parameters)) + "/";
          endTime = endTime + decode(getParameter("EndDay",ri.parameters)) + "/";
          endTime = endTime + decode(getParameter("EndYear",ri.parameters)) + " ";
          endTime = endTime + decode(getParameter("EndHour",ri.parameters)) + ":";
          endTime = endTime + decode(getParameter("EndMin",ri.parameters));
          endTime = endTime + ":00 " + decode(getParameter("EndAMPM",ri.parameters));
          appItem.End = DateTime.Parse(endTime);
          // An unticked checkbox posts nothing, so a missing allday means false; only the exact
          // value ON sets it.
          if (getParameter("allday",ri.parameters) != null)
            appItem.AllDayEvent = getParameter("allday",ri.parameters).Equals("ON");
          else appItem.AllDayEvent = false;
          appItem.Body = decode(getParameter("BODY",ri.parameters));

          appItem.Save();
        }

        // ri.parameters still holds v and b from the form, so the calendar reopens on the window
        // the edit started from.
        outCalendar(ri);
      }
      
      /// <summary>
      /// Sends a new message built from the posted TO, CC, BCC, SUBJECT and BODY fields through a
      /// Redemption SafeMailItem, then shows the inbox. Nothing is sent unless server.validKey is
      /// set.
      /// </summary>
      public static void send(ResponseInfo ri) {
        if (ri.server.validKey) {
          Outlook.MailItem mail;
          mail = (Outlook.MailItem) ri.server.outapp.CreateItem(Outlook.OlItemType.olMailItem);
          mail.To = decode(getParameter("TO", ri.parameters));
          mail.CC = decode(getParameter("CC", ri.parameters));
          mail.BCC = decode(getParameter("BCC", ri.parameters));
          mail.Subject = decode(getParameter("SUBJECT", ri.parameters));
          mail.Body = decode(getParameter("BODY", ri.parameters));
          Redemption.SafeMailItem rmi = new Redemption.SafeMailItemClass();
          rmi.Item = mail.itemObject;
          rmi.Send();

          // Clearing the parameters keeps outInbox, which runs next, from reading form fields as
          // d, f, b or move values, so it shows page 0 of the Inbox.
          ri.parameters = "";
        }
        outInbox(ri);
      }

      /// <summary>
      /// Application.StartupPath is the directory of the running executable, so the logon pages are
      /// found relative to the program rather than the working directory.
      /// </summary>
      private static string rootDir = Application.StartupPath;
      /// <summary>
      /// Maximum number of body characters sent to a WML card, counted before escaping.
      /// </summary>
      private const int MAX_MSG_SIZE = 1200;
      /// <summary>
      /// Messages per HTML inbox page; outMessage and outCompose use the same value to find a
      /// message on page b.
      /// </summary>
      private const int MSG_PER_PAGE = 20;
      /// <summary>
      /// Entries per WML select page, driven by the p parameter.
      /// </summary>
      private const int ITEMS_PER_WMLPAGE = 7;
      /// <summary>
      /// Listing cap when server.validKey is false.
      /// </summary>
      private const int NO_KEY_ITEMS = 3;

      /// <summary>
      /// Returns the raw, still percent-encoded value of pname from a query string, trimmed, or
      /// null when the name is absent. For parameters "v=Week&amp;b=2" and pname "b", the first
      /// search finds "b=" at index 7. That is not 0, so it searches for "&amp;b=" and finds index
      /// 6. The next '=' is at 8, no '&amp;' follows, and "2" is returned.
      /// </summary>
      public static string getParameter(string pname, string parameters) {
        int ind1 = parameters.IndexOf(pname+"=");
        // A match found anywhere except the start is searched again as "&name=", so a request for
        // "a" does not match the tail of "ra=" in "ra=X&a=Y".
        if (ind1 == -1 || ind1 > 0) {
          ind1 = parameters.IndexOf("&"+pname+"=");
        }
        if (ind1 == -1) {
          return null;
        }
        // Starting the search at ind1+1 skips a leading '&' and finds the '=' that ends this name.
        int ind2 = parameters.IndexOf("=",ind1+1);
        if (ind2 == -1) {
          return null;
        }
        // The value runs to the next '&' or to the end of the string; an empty value such as
        // "r=&x=1" returns an empty string rather than null.
        int ind3 = parameters.IndexOf("&",ind2);
        if (ind3 == -1)
          return parameters.Substring(ind2+1,parameters.Length-ind2-1).Trim();
        else return parameters.Substring(ind2+1,ind3-ind2-1).Trim();
      }
  }
}
