/*
 * Tests what happens when a teacher's slot statuses are stored: change history, the lesson
 * schedule table, user notices for rules that fire, and sound and mail failures while notifying.
 * It also covers the page parser and the database's lesson table. Slots are fixed at 10:00 and
 * 10:30 tomorrow for one teacher, and EveryDayRule builds a rule for that teacher that matches
 * every day and every weekday. Schedules are pushed with setTeacherScheduleStatusList on the
 * harness context, and results are read from recorded messages, eval tables and the context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using quickBooker;
using Xunit;

namespace QuickBooker.Tests
{
    public class ScheduleTests
    {
        private const int TEACHER = 5;
        private static readonly DateTime tomorrow = DateTime.Today.AddDays(1);
        /// <summary>
        /// slotA and slotB are half an hour apart, at 10:00 and 10:30 on the day after the class
        /// was first used.
        /// </summary>
        private static readonly DateTime slotA = tomorrow.AddHours(10);
        private static readonly DateTime slotB = tomorrow.AddHours(10.5);

        private static List<Schedule> Slots(Schedule.STATUS a, Schedule.STATUS b)
        {
            return new List<Schedule> { new Schedule(TEACHER, slotA, a), new Schedule(TEACHER, slotB, b) };
        }

        private static object[] EveryDayRule(string flag)
        {
            // Relative days 256 is the every-day bit. The dates are left empty, and the loop sets
            // every weekday flag to true, Sunday and Saturday included.
            object[] fields = BookingRuleTests.RuleFields(TEACHER, relativeDays: "256", fromDate: "", toDate: "", flag: flag);
            for (int i = 0; i < fields.Length; i++)
            {
                if (fields[i] is bool) fields[i] = true;
            }
            return fields;
        }

        private static List<string> History(Harness h)
        {
            h.Call("func", "get_schedule_update_history", "teacher_id", TEACHER.ToString());
            // Joins each history row's second and third columns, the slot time and the action
            // text, for comparison.
            return h.form.LastTable().Select(row => (string)row[1] + " " + (string)row[2]).ToList();
        }

        [Fact]
        public void ChangesAreStoredAndLoggedAndShownInTheHistory()
        {
            Harness h = new Harness();
            // The history shows slots as month/day and time.
            string a = slotA.ToString("MM/dd HH:mm"), b = slotB.ToString("MM/dd HH:mm");

            h.context.setTeacherScheduleStatusList(TEACHER, Slots(Schedule.STATUS.Available, Schedule.STATUS.Booked));
            // On the first store, only the available slot is logged as registered by the teacher;
            // the already booked one gives no entry.
            Assert.Equal(new List<string> { a + " 講師による登録" }, History(h));

            // Each later store is compared with the one before. A going from available to booked
            // logs a booking by the user, and B going from booked to available logs a cancellation
            // by the user. B going from available to no-lecture logs a cancellation by the
            // teacher, and the repeated last store logs nothing.
            h.context.setTeacherScheduleStatusList(TEACHER, Slots(Schedule.STATUS.Booked, Schedule.STATUS.Available));
            h.context.setTeacherScheduleStatusList(TEACHER, Slots(Schedule.STATUS.Booked, Schedule.STATUS.NoLecture));
            h.context.setTeacherScheduleStatusList(TEACHER, Slots(Schedule.STATUS.Booked, Schedule.STATUS.NoLecture));
            Assert.Equal(new List<string> { a + " 講師による登録", a + " ユーザによる予約", b + " ユーザによるキャンセル", b + " 講師によるキャンセル" },
                History(h));

            // The stored statuses are those of the last store.
            Assert.Equal(new[] { Schedule.STATUS.Booked, Schedule.STATUS.NoLecture },
                h.context.getScheduleList(TEACHER).Select(s => s.schedule_status).ToArray());
        }

        [Fact]
        public void HistoryEndsWithTheWholeLastDay()
        {
            Harness h = new Harness();
            h.context.setTeacherScheduleStatusList(TEACHER, Slots(Schedule.STATUS.Available, Schedule.STATUS.Booked));
            string today = DateTime.Today.ToString("yyyy/MM/dd");
            // A to_time of today must take in the whole day for today's change to appear, while a
            // range covering only yesterday finds none.
            h.Call("func", "get_schedule_update_history", "teacher_id", TEACHER.ToString(), "from_time", today, "to_time", today);
            Assert.Single(h.form.LastTable());
            string yesterday = DateTime.Today.AddDays(-1).ToString("yyyy/MM/dd");
            h.Call("func", "get_schedule_update_history", "teacher_id", TEACHER.ToString(), "from_time", yesterday, "to_time", yesterday);
            Assert.Empty(h.form.LastTable());
        }

        [Fact]
        public void LessonScheduleTableShowsBookableAndBookedSlotsAndMarksWhereTheRuleFires()
        {
            Harness h = new Harness();
            // A flag 1 rule, so the available slot is marked as one the rule fires on.
            h.CallClosingBoxes(EveryDayRule("1"));
            int bookingId = h.context.getBookingList().Single().booking_id;
            h.context.setTeacherScheduleStatusList(TEACHER, new List<Schedule> {
                new Schedule(TEACHER, slotA, Schedule.STATUS.Available),
                new Schedule(TEACHER, slotB, Schedule.STATUS.Booked),
                new Schedule(TEACHER, tomorrow.AddHours(11), Schedule.STATUS.Finished) });

            h.Call("func", "get_lesson_schedule", "teacher_id", TEACHER.ToString(), "booking_id", bookingId.ToString());
            JToken table = h.form.LastTable();
            // One header row and two slot rows; the finished slot at 11:00 is left out.
            Assert.Equal(3, table.Count());
            // The header's first cell is empty. The second gives the date and the first three
            // letters of the English day name, split by <br>.
            Assert.Equal(new[] { "", tomorrow.ToString("MM/dd") + "<br>" + tomorrow.DayOfWeek.ToString().Substring(0, 3) },
                table[0].Select(c => (string)c));
            Assert.Equal("10:00", (string)table[1][0]);
            Assert.Contains("予約可", (string)table[1][1]);
            // The available slot under the rule is coloured orange; the booked one is only
            // labelled.
            Assert.StartsWith("<div style='background-color:orange", (string)table[1][1]);
            Assert.Equal("10:30", (string)table[2][0]);
            Assert.Contains("予約済", (string)table[2][1]);
        }

        [Fact]
        public void EmptyScheduleGivesAnEmptyTable()
        {
            Harness h = new Harness();
            h.Call("func", "get_lesson_schedule", "teacher_id", TEACHER.ToString(), "booking_id", "0");
            // With no slots at all the table is empty, without even a header row.
            Assert.Empty(h.form.LastTable());
        }

        [Fact]
        public void ANewlyBookableSlotThatARuleFiresOnIsToldToTheUserOnce()
        {
            Harness h = new Harness();
            h.context.setTeacher(new Teacher { teacher_id = TEACHER, name = "Anna" });
            h.CallClosingBoxes(EveryDayRule("1"));

            // Storing an available slot under a flag 1 rule sends one type 1 message naming the
            // teacher and the slot's date and time, as LessonTime formats them.
            h.context.setTeacherScheduleStatusList(TEACHER, Slots(Schedule.STATUS.Available, Schedule.STATUS.Booked));
            LessonTime lesson = new LessonTime(slotA);
            Assert.Equal(new List<string> { "1:Anna " + lesson.getDateString() + " " + lesson.getTimeString() + " のレッスンが予約可能になりました" },
                h.form.messages.Where(m => m.StartsWith("1:")).ToList());

            h.form.Clear();
            // The same statuses again count as no change, so nothing is sent.
            h.context.setTeacherScheduleStatusList(TEACHER, Slots(Schedule.STATUS.Available, Schedule.STATUS.Booked));
            Assert.Empty(h.form.messages);
        }

        [Fact]
        public void UnlicensedAutoBookingRuleOnlyNotifies()
        {
            // processor.init runs first here. A flag 2 rule with no license still sends only the
            // one notice.
            Harness h = new Harness(init: true);
            h.CallClosingBoxes(EveryDayRule("2"));
            h.form.Clear();
            h.context.setTeacherScheduleStatusList(TEACHER, Slots(Schedule.STATUS.Available, Schedule.STATUS.Booked));
            Assert.Single(h.form.messages, m => m.EndsWith("のレッスンが予約可能になりました"));
        }

        [Fact]
        public void InactiveRulesAndOtherTeachersRulesDoNotFire()
        {
            Harness h = new Harness();
            // The flag 0 rule is for this teacher and the flag 1 rule is for teacher 6, so neither
            // may fire on this teacher's two available slots.
            h.CallClosingBoxes(EveryDayRule("0"));
            object[] other = EveryDayRule("1");
            other[Array.IndexOf(other, "teacher_id") + 1] = "6";
            h.CallClosingBoxes(other);
            h.context.setTeacherScheduleStatusList(TEACHER, Slots(Schedule.STATUS.Available, Schedule.STATUS.Available));
            Assert.DoesNotContain(h.form.messages, m => m.StartsWith("1:"));
        }

        [Fact]
        public void PageParserUnwrapsTagsOfEveryShapeAndStopsAtBrokenOnes()
        {
            // 属性が 2 つ以上あるタグも外せる
            WebScraper page = new WebScraper("<ul class=\"oneday\" id=\"d1\"><li class=\"date\">x</li></ul>");
            // The tag name is returned, and the content becomes what was inside the tag, even with
            // two attributes.
            Assert.Equal("ul", page.removeTopLevelTag());
            Assert.Equal("<li class=\"date\">x</li>", page.getContent());
            // 自己終了タグは前の文字ごと取り除かれる
            page = new WebScraper("text <br />rest");
            page.removeTopLevelTag();
            Assert.Equal("rest", page.getContent());
            // 値のない属性でも止まらず、途中で切れたタグは要素にならない
            System.Threading.Tasks.Task<int> count = System.Threading.Tasks.Task.Run(
                () => new WebScraper("<li class=>a</li><li class=\"b").topLevelToArray().Count);
            // Running the parse on a task bounds it. If the attribute with no value made the
            // parser loop, Wait would give up after 5 seconds and fail the test instead of
            // hanging. The cut-off second li is not counted.
            Assert.True(count.Wait(5000));
            Assert.Equal(1, count.Result);

            // 読み込んだファイルは閉じられている
            string file = Path.Combine(Ui.NewDataDir(), "page.html");
            File.WriteAllText(file, "<p>a</p>");
            // The second write would throw if load had left the file open in a way that blocks
            // writing.
            new WebScraper().load(file);
            File.WriteAllText(file, "<p>b</p>");
        }

        [Fact]
        public void ABookedLessonIsStoredWithOrWithoutItsRule()
        {
            // Uses the database class directly on a new file; openDatabase and initDatabase give 0
            // on success.
            QucickBookerDatabase db = new QucickBookerDatabase(Path.Combine(Ui.NewDataDir(), "quickbooker.db"));
            Assert.Equal(0, db.openDatabase());
            Assert.Equal(0, db.initDatabase());
            // registerLesson gives 1 both without a rule id and with rule id 3, and deleteLesson
            // gives 1 for the stored slot.
            Assert.Equal(1, db.registerLesson(TEACHER, slotA));
            Assert.Equal(1, db.registerLesson(TEACHER, slotB, 3));
            Assert.Equal(1, db.deleteLesson(TEACHER, slotA));
            db.closeDatabase();
        }

        [Fact]
        public void AMissingSoundFileIsSkippedAndMailThatCannotBeSentIsToldToTheUser()
        {
            Harness h = new Harness();
            h.CallClosingBoxes(EveryDayRule("1"));
            // The sound file does not exist and SMTP points at port 1 on the local machine, so
            // both side effects fail while notifying.
            h.context.setConfig("audio_file", Path.Combine(h.dataDir, "gone.wav"));
            h.context.setConfig("mail_to", "user@example.org");
            h.context.setConfig("mail_from", "booker@example.org");
            h.context.setConfig("smtp_server", "127.0.0.1");
            h.context.setConfig("smtp_port", "1");
            h.context.setTeacherScheduleStatusList(TEACHER, Slots(Schedule.STATUS.Available, Schedule.STATUS.Booked));
            // The notice still arrives once, and the mail failure is reported as its own type 1
            // message.
            Assert.Single(h.form.messages, m => m.EndsWith("のレッスンが予約可能になりました"));
            Assert.Single(h.form.messages, m => m.StartsWith("1:メールを送信できませんでした"));
        }
    }
}
