/*
 * Unit tests of Response's static helpers, called directly with no server: query parsing, URL
 * decoding, the hex name coding, calendar restrictions and WML escaping. Expected dates come from
 * Date, which writes month/day/year without leading zeros.
 */
using System;
using Xunit;

namespace PIMWeb.Tests
{
    public class ResponseRules
    {
        [Fact]
        public void GetParameterFindsWholeNamesOnly()
        {
            string query = "mf=11&m=22&s=33&b=0&f=44 &Move=Move";
            // m must not match the start of mf.
            Assert.Equal("11", Response.getParameter("mf", query));
            Assert.Equal("22", Response.getParameter("m", query));
            // The space before &Move is not part of the returned value.
            Assert.Equal("44", Response.getParameter("f", query));
            Assert.Equal("Move", Response.getParameter("Move", query));
            Assert.Null(Response.getParameter("d", query));
            // d must not match the end of send.
            Assert.Null(Response.getParameter("d", "TO=a&send=Send"));
        }

        [Fact]
        public void DecodeAndTheHexNameCodingUndoWhatBrowsersSend()
        {
            // A + becomes a space, and each %XX becomes the character it codes.
            Assert.Equal("Tom & Jerry <tj@example.com>/1", Response.decode("Tom+%26+Jerry+%3Ctj%40example.com%3E%2F1"));
            Assert.Equal("4164616D732C20416E6E", Response.stringEncode("Adams, Ann"));
            // The round trip keeps the apostrophe and the comma.
            Assert.Equal("O'Neil, Sean", Response.stringDecode(Response.stringEncode("O'Neil, Sean")));
        }

        [Fact]
        public void GetRestrictionCoversDayWeekAndMonth()
        {
            DateTime today = DateTime.Today;
            // For Day with offset 2, start and end are both the date two days ahead, and the
            // filter begins that day at 12:00 AM.
            Restriction day = Response.getRestriction("Day", 2);
            Assert.Equal(Date(today.AddDays(2)), day.start);
            Assert.Equal(day.start, day.end);
            Assert.Contains("[Start] = '" + day.start + " 12:00 AM'", day.rString);
            // A null view gives a week: offset 1 spans today+7 to today+13, counted from today and
            // not from a weekday.
            Restriction week = Response.getRestriction(null, 1);
            Assert.Equal(Date(today.AddDays(7)), week.start);
            Assert.Equal(Date(today.AddDays(13)), week.end);
            Assert.Contains("[End] <= '" + week.end + " 11:59 PM'", week.rString);
            // The week filter also names [IsRecurring] = TRUE.
            Assert.Contains("[IsRecurring] = TRUE", week.rString);
            // For Month with offset -1, the range runs from the same day last month to yesterday.
            Restriction month = Response.getRestriction("Month", -1);
            Assert.Equal(Date(today.AddMonths(-1)), month.start);
            Assert.Equal(Date(today.AddDays(-1)), month.end);
        }

        [Fact]
        public void FormatWMLTextEscapesForWap()
        {
            // Markup characters become entities and $ is doubled, because WML reads a single $ as
            // a variable reference.
            Assert.Equal("&lt;a href=&quot;x&quot;&gt; &amp; &apos;$$5&apos;", Response.formatWMLText("<a href=\"x\"> & '$5'", false));
            // With wrapping on, each line becomes a paragraph, and the non-ASCII é is dropped,
            // leaving "two".
            Assert.Equal("<p mode=\"wrap\">one</p><p mode=\"wrap\">two</p>", Response.formatWMLText("one\r\ntw\u00e9o", true));
            // A null input gives a null result.
            Assert.Null(Response.formatWMLText(null, false));
        }

        private static string Date(DateTime d)
        {
            return d.Month + "/" + d.Day + "/" + d.Year;
        }
    }
}
