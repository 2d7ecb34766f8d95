/*
 * Tests the jobs that need network services: fetching a watched teacher's schedule from the lesson
 * site, teacher search and photo download, sending test mail, and loading the ad banner. WriteSite
 * rewrites the JSON file named by QB_SITE_DATA, which the site service reads, so each test sets
 * the slots it wants before acting. Fetches run in the background, so results are awaited with
 * Harness.WaitFor rather than read at once.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using quickBooker;
using Xunit;

namespace QuickBooker.Tests
{
    /// <summary>
    /// Jobs that reach the lesson site, the ad service and the mail server: tests/run.sh starts
    /// their stand-ins (stubs/site.py, stubs/smtp.py) and points the program at them.
    /// </summary>
    public class StandInTests
    {
        private static readonly string siteData = Environment.GetEnvironmentVariable("QB_SITE_DATA");

        /// <summary>
        /// Writes two teachers: 1001 with two slots and 1002 with none. The first slot's date is
        /// "+1", which the test below reads back as tomorrow, and the second slot's date can be
        /// replaced.
        /// </summary>
        private static void WriteSite(string anna10, string anna1030, string anna1030Date = "+1")
        {
            File.WriteAllText(siteData, @"{ ""teachers"": [
                { ""id"": 1001, ""name_en"": ""Anna"", ""name_ja"": ""アンナ"", ""slots"": [
                    { ""date"": ""+1"", ""time"": ""10:00"", ""status"": """ + anna10 + @""" },
                    { ""date"": """ + anna1030Date + @""", ""time"": ""10:30"", ""status"": """ + anna1030 + @""" } ] },
                { ""id"": 1002, ""name_en"": ""Ben"", ""name_ja"": ""ベン"", ""slots"": [] } ] }");
        }

        [Fact]
        public void WatchedTeachersScheduleIsFetchedStoredAndItsChangesLogged()
        {
            WriteSite("予約可", "予約済");
            Harness h = new Harness();
            // Saving a rule for 1001 makes the program start fetching that teacher, after which
            // both slots are stored.
            h.CallClosingBoxes(BookingRuleTests.RuleFields(1001));
            Harness.WaitFor(() => h.context.getScheduleList(1001).Count == 2);
            DateTime slot = DateTime.Today.AddDays(1).AddHours(10);
            Assert.Equal(Schedule.STATUS.Available, h.context.getScheduleList(1001).Single(s => s.start_time == slot).schedule_status);

            WriteSite("予約済", "予約済");
            // The checker is private inside the processor's dummyScriptProcessor;
            // doScheduleUpdateOnce fetches one teacher right away.
            BookingStatusChecker checker = (BookingStatusChecker)Harness.Field(Harness.Field(h.processor, "dummyScriptProcessor"), "statusChecker");
            checker.doScheduleUpdateOnce(1001);
            // The 10:00 slot went from available to booked, so a Booked change for it must be
            // logged.
            Harness.WaitFor(() => h.context.getScheduleChangeLog(1001, DateTime.Today, DateTime.MaxValue)
                .Any(l => l.action == ScheduleChangeLog.CHANGE_ACTION.Booked && l.start_time == slot));

            // 存在しない講師のページは取得エラーとして記録される
            checker.doScheduleUpdateOnce(1999);
            Harness.WaitFor(() => Harness.ReadLog().Contains("fetch error: http://eikaiwa.dmm.com/teacher/index/1999/"));

            // 2月29日の列があっても、その講師のスケジュールは保存される
            WriteSite("予約可", "予約可", "2月29日");
            checker.doScheduleUpdateOnce(1001);
            // A stored 10:30 slot in February shows that the February 29 column did not stop the
            // teacher's update.
            Harness.WaitFor(() => h.context.getScheduleList(1001).Any(s => s.start_time.Month == 2 && s.start_time.TimeOfDay == TimeSpan.FromHours(10.5)));
        }

        [Fact]
        public void TeacherSearchGivesTheMatchingTeachersAndTheChosenOnesPhotoIsDownloaded()
        {
            WriteSite("予約可", "予約済");
            Harness h = new Harness();
            ((Task)h.Call("func", "search_teacher", "search_word", "ann")).Wait();
            // search_teacher returns a Task. Once it finishes, the single match for "ann" has been
            // inserted with its id, both names and its photo URL.
            object[] anna = h.form.Calls("insertTeacher").Single();
            Assert.Equal(new object[] { "1001", "Anna", "アンナ", "http://eikaiwa.dmm.com/photo/teacher/1001.jpg" }, anna);
            Assert.Single(h.form.Calls("hideLoadingImage"));

            h.form.Clear();
            ((Task)h.Call("func", "search_teacher", "search_word", "nobody")).Wait();
            Assert.Empty(h.form.Calls("insertTeacher"));
            // Even with no match, the loading image is hidden once.
            Assert.Single(h.form.Calls("hideLoadingImage"));

            // Registering stores the teacher at once; the photo is downloaded in the background
            // into DEBooker under the data folder.
            h.Call("func", "register_teacher", "teacher_id", "1001", "teacher_name_en", "Anna", "teacher_name_ja", "アンナ", "teacher_photo", anna[3]);
            Teacher teacher = h.context.getTeacherInfo(1001);
            Assert.Equal("Anna", teacher.name);
            Harness.WaitFor(() => File.Exists(teacher.image_path) && new FileInfo(teacher.image_path).Length > 0);
            Assert.StartsWith(Path.Combine(h.dataDir, "DEBooker"), teacher.image_path);
        }

        [Fact]
        public void TestMailArrivesAtTheMailServer()
        {
            Harness h = new Harness();
            // The SMTP settings go through set_config as the page would send them, with the mail
            // service's port taken from QB_SMTP_PORT.
            foreach (string[] kv in new[] {
                new[] { "smtp_server", "127.0.0.1" }, new[] { "smtp_port", Environment.GetEnvironmentVariable("QB_SMTP_PORT") },
                new[] { "smtp_user", "booker" }, new[] { "smtp_password", "secret" },
                new[] { "mail_to", "user@example.org" }, new[] { "mail_from", "booker@example.org" } })
            {
                h.Call("func", "set_config", "key", kv[0], "value", kv[1]);
            }
            h.Call("func", "send_test_mail");
            // No type 1 message means sending raised no error. The mail service's log then shows
            // the envelope and the subject.
            Assert.DoesNotContain(h.form.messages, m => m.StartsWith("1:"));
            string log = File.ReadAllText(Environment.GetEnvironmentVariable("QB_SMTP_LOG"));
            Assert.Contains("smtp: from booker@example.org to user@example.org", log);
            Assert.Contains("smtp: Subject: [DE Booker] 設定確認メール", log);
        }

        [Fact]
        public void AdBannerAndItsLinkComeFromTheAdService()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Ui.NewDataDir());
            // Builds a real FormBooking on the UI thread with its own data folder; updateAd is
            // private and is called by reflection.
            Ui.Run(() =>
            {
                using (FormBooking form = new FormBooking())
                {
                    typeof(FormBooking).GetMethod("updateAd", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance)
                        .Invoke(form, null);
                    // The banner's image location and the link kept in adUrl both come from the ad
                    // service's answer.
                    Assert.Equal("http://www.booking-ads.example/banner.bmp", ((PictureBox)Harness.Field(form, "pictureBoxAd")).ImageLocation);
                    Assert.Equal("http://www.booking-ads.example/", Harness.Field(form, "adUrl"));
                }
            });
        }
    }
}
