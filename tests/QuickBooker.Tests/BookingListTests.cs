/*
 * Tests how saved booking rules are listed, reordered, deleted and opened through the page's
 * script calls, and how many rules an unlicensed user may add. Each test builds a fresh Harness
 * and adds rules by sending the register_booking_config fields from BookingRuleTests.RuleFields.
 * It then drives the program with further func calls and checks both the context's booking list
 * and what reached the recorded page.
 */
using System.Collections.Generic;
using System.Linq;
using quickBooker;
using Xunit;

namespace QuickBooker.Tests
{
    public class BookingListTests
    {
        /// <summary>
        /// Reduces the booking list to its teacher ids in list order, so a whole ordering can be
        /// checked with one equality.
        /// </summary>
        private static List<int> Order(Harness h)
        {
            return h.context.getBookingList().Select(b => b.teacher_id).ToList();
        }

        [Fact]
        public void ListShowsRulesInPriorityOrderAndFollowsMovesAndDeletes()
        {
            Harness h = new Harness();
            h.context.setTeacher(new Teacher { teacher_id = 1, name = "Anna", image_path = @"C:\dl\a.jpg" });
            foreach (int teacher in new[] { 1, 2, 3 })
            {
                h.CallClosingBoxes(BookingRuleTests.RuleFields(teacher));
            }
            // 新規の設定は先頭に入る
            Assert.Equal(new List<int> { 3, 2, 1 }, Order(h));

            // Clearing the recording first means the calls checked below come only from
            // update_booking_list.
            h.form.Clear();
            h.Call("func", "update_booking_list");
            Assert.Single(h.form.Calls("clearBookingList"));
            List<object[]> rows = h.form.Calls("addBookingList");
            Assert.Equal(3, rows.Count);
            // The last row belongs to teacher 1, the only one with a stored teacher, so its name
            // and image path appear. The path's backslashes come back as forward slashes, and the
            // weekday column sums up the Monday-to-Friday flags.
            Booking anna = h.context.getBookingList().Last();
            Assert.Equal(new object[] { anna.booking_id, "Anna", "C:/dl/a.jpg", "翌日翌々日", "月～金",
                "2026/12/20", "10:00", "2026/12/31", "12:30", 1 }, rows.Last());

            // Moving teacher 1's rule from index 2 to index 0 shifts the other two down, so 3,2,1
            // becomes 1,3,2. Moving teacher 3's rule from index 1 to index 2 then gives 1,2,3.
            h.Call("func", "set_booking_priority", "booking_id", anna.booking_id.ToString(), "index", "0");
            Assert.Equal(new List<int> { 1, 3, 2 }, Order(h));
            int three = h.context.getBookingList()[1].booking_id;
            h.Call("func", "set_booking_priority", "booking_id", three.ToString(), "index", "2");
            Assert.Equal(new List<int> { 1, 2, 3 }, Order(h));
            Assert.Equal("default.html", h.form.navigations.Last());

            // Deleting teacher 1's rule from the front of 1,2,3 leaves 2,3. Each list change ends
            // by navigating back to default.html.
            h.Call("func", "delete_booking_config", "booking_id", anna.booking_id.ToString());
            Assert.Equal(new List<int> { 2, 3 }, Order(h));
            Assert.Equal("default.html", h.form.navigations.Last());
            // 削除の後も先頭の設定を下へ移せる
            h.Call("func", "set_booking_priority", "booking_id", h.context.getBookingList()[0].booking_id.ToString(), "index", "1");
            Assert.Equal(new List<int> { 3, 2 }, Order(h));

            // Opening a rule for editing navigates to config.html with the rule's id in the query.
            h.Call("func", "booking_config", "booking_id", three.ToString());
            Assert.Equal("config.html?booking_id=" + three, h.form.navigations.Last());
        }

        [Fact]
        public void DeleteWithoutAnIdRemovesNothing()
        {
            Harness h = new Harness();
            h.CallClosingBoxes(BookingRuleTests.RuleFields(1));
            // A non-numeric id must delete nothing, yet the call still returns to the list page.
            h.Call("func", "delete_booking_config", "booking_id", "x");
            Assert.Single(h.context.getBookingList());
            Assert.Equal("default.html", h.form.navigations.Last());
        }

        [Fact]
        public void UnlicensedAddStopsAtTheRuleLimit()
        {
            Harness h = new Harness();
            h.CallClosingBoxes(BookingRuleTests.RuleFields(1));
            h.CallClosingBoxes(BookingRuleTests.RuleFields(2));
            // With two rules the add still opens config.html and shows no message. After a third
            // rule, the same call shows only the refusal box and navigates nowhere, so the
            // unlicensed limit is three rules.
            Assert.Empty(h.CallClosingBoxes("func", "add_new_config"));
            Assert.Equal("config.html", h.form.navigations.Last());

            h.CallClosingBoxes(BookingRuleTests.RuleFields(3));
            h.form.Clear();
            Assert.Equal(new List<string> { "現在のライセンスではこれ以上設定を追加できません。" }, h.CallClosingBoxes("func", "add_new_config"));
            Assert.Empty(h.form.navigations);
        }
    }
}
