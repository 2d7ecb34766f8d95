/*
 * Tests that a booking rule sent from the config page is checked, stored and read back. The saved
 * flags and fields are compared, each validation message is forced one at a time, and editing an
 * existing id is shown to update the rule in place. RuleFields builds the alternating key/value
 * array that Harness turns into the page's call object, with defaults that pass every check.
 */
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using quickBooker;
using Xunit;

namespace QuickBooker.Tests
{
    public class BookingRuleTests
    {
        /// <summary>The fields config.html sends with register_booking_config.</summary>
        internal static object[] RuleFields(int teacherId, string relativeDays = "6", string fromDate = "2026/12/20",
            string toDate = "2026/12/31", bool weekdays = true, string flag = "1", string bookingId = "0")
        {
            // Names and values alternate. The weekday flags are real booleans, while every other
            // value is sent as a string.
            return new object[] {
                "func", "register_booking_config", "booking_id", bookingId, "teacher_id", teacherId.ToString(),
                "relative_days", relativeDays, "from_date", fromDate, "to_date", toDate,
                "from_time", "10:00", "to_time", "12:30", "booking_flag", flag,
                "sunday", false, "monday", weekdays, "tuesday", weekdays, "wednesday", weekdays,
                "thursday", weekdays, "friday", weekdays, "saturday", false };
        }

        [Fact]
        public void SavedRuleReadsBackAsSaved()
        {
            Harness h = new Harness();
            Assert.Empty(h.CallClosingBoxes(RuleFields(101)));
            Assert.Equal("default.html", h.form.navigations.Last());

            Booking saved = h.context.getBookingList().Single();
            // Relative days 6 is 2 | 4, which reads back as TOMORROW | DAY3. The five weekday
            // flags give 0x3E: bits 1 to 5 set, bit 0 and bit 6 clear.
            Assert.Equal(Booking.RELATIVE_DAYS.TOMORROW | Booking.RELATIVE_DAYS.DAY3, saved.relative_days);
            Assert.Equal(0x3E, saved.weekday_flag);

            h.Call("func", "get_booking_info", "booking_id", saved.booking_id.ToString());
            // get_booking_info answers with an eval that assigns the rule to __tmp, so the form's
            // last table holds it. Checked days read back as "checked" and unchecked ones as an
            // empty string.
            JToken info = h.form.LastTable();
            Assert.Equal("101", (string)info["teacher_id"]);
            Assert.Equal("6", (string)info["relative_days"]);
            Assert.Equal("2026/12/20", (string)info["from_date"]);
            Assert.Equal("10:00", (string)info["from_time"]);
            Assert.Equal("2026/12/31", (string)info["to_date"]);
            Assert.Equal("12:30", (string)info["to_time"]);
            Assert.Equal("1", (string)info["booking_flag"]);
            Assert.Equal("checked", (string)info["monday"]);
            Assert.Equal("", (string)info["sunday"]);
        }

        [Theory]
        [InlineData("teacher_id", "", "講師を選択してください")]
        [InlineData("relative_days", "0", "相対日時を指定してください")]
        [InlineData("from_date", "2026/13/45", "日付を正しく入力してください")]
        [InlineData("to_date", "2026/12/01", "日付指定が正しくありません\n開始日付が終了日付より前になっています")]
        [InlineData("weekdays", "", "曜日が選択されていません。有効にする曜日をチェックしてください")]
        public void EachCheckRefusesTheRuleAndSavesNothing(string field, string value, string message)
        {
            Harness h = new Harness();
            // For the "weekdays" case there is no such key, so IndexOf gives -1 and nothing is
            // replaced. Instead, every weekday flag is passed as false.
            object[] fields = RuleFields(101, weekdays: field != "weekdays");
            int index = System.Array.IndexOf(fields, field);
            if (index >= 0)
            {
                // Each value sits right after its key, so index + 1 replaces it. For to_date, the
                // new end falls before the default from date.
                fields[index + 1] = value;
            }
            // Exactly one message box and an empty rule list show that a failed check stops the
            // save.
            Assert.Equal(new List<string> { message }, h.CallClosingBoxes(fields));
            Assert.Empty(h.context.getBookingList());
        }

        [Fact]
        public void EveryDayReplacesTheOtherRelativeDays()
        {
            Harness h = new Harness();
            // 258 sets both the every-day bit 256 and TOMORROW's bit 2. The stored value is
            // EVERY_DAY_ALL_TIME alone, so the every-day bit displaces the others.
            h.CallClosingBoxes(RuleFields(101, relativeDays: (256 | 2).ToString()));
            Assert.Equal(Booking.RELATIVE_DAYS.EVERY_DAY_ALL_TIME, h.context.getBookingList().Single().relative_days);
        }

        [Fact]
        public void EditingARuleKeepsItsIdAndPlace()
        {
            Harness h = new Harness();
            h.CallClosingBoxes(RuleFields(101));
            h.CallClosingBoxes(RuleFields(102));
            // New rules go to the front, so the first one saved is last in the list.
            int first = h.context.getBookingList().Last().booking_id;
            // A non-zero booking_id edits that rule. The count stays at two, and the edited rule
            // keeps its id and its last place while taking the new teacher and TODAY (relative
            // days 1).
            h.CallClosingBoxes(RuleFields(103, relativeDays: "1", bookingId: first.ToString()));

            List<Booking> list = h.context.getBookingList();
            Assert.Equal(2, list.Count);
            Assert.Equal(first, list.Last().booking_id);
            Assert.Equal(103, list.Last().teacher_id);
            Assert.Equal(Booking.RELATIVE_DAYS.TODAY, list.Last().relative_days);
        }
    }
}
