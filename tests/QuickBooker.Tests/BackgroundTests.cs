using System.Linq;
using quickBooker;
using Xunit;

namespace QuickBooker.Tests
{
    public class BackgroundTests
    {
        private static string LastStatus(Harness h)
        {
            return (string)h.form.Calls("setUpdateStatus").Last()[0];
        }

        [Fact]
        public void UpdateProcessRunsAndIsSuspendedAndResumedByTheToggle()
        {
            Harness h = new Harness(init: true);
            Assert.Equal("ready", (string)h.form.Calls("setUpdateStatus").First()[0]);
            Harness.WaitFor(() => LastStatus(h) == "running");
            // 初回の確認が終わると更新時刻と設定一覧が届く
            Harness.WaitFor(() => h.form.Calls("setUpdateTime").Any() && h.form.Calls("clearBookingList").Any());

            h.Call("func", "toggle_update_process");
            Assert.Equal("suspending", LastStatus(h));
            Harness.WaitFor(() => LastStatus(h) == "suspended");
            Assert.Equal("suspended", h.Call("func", "get_update_status"));

            h.Call("func", "toggle_update_process");
            Assert.Equal("ready", LastStatus(h));
            Harness.WaitFor(() => LastStatus(h) == "running");
            Assert.Equal("running", h.Call("func", "get_update_status"));
        }

        [Fact]
        public void LoginAccountIsCheckedAndThePasswordCanBeRemoved()
        {
            Harness h = new Harness(init: true);
            // 更新処理の初回の生徒情報更新 (アカウント未保存で失敗する) が終わってから確認を始める
            object checker = Harness.Field(Harness.Field(h.processor, "dummyScriptProcessor"), "statusChecker");
            Harness.WaitFor(() => (long)Harness.Field(checker, "lastStudentInfoCheckTickSecond") != 0);
            h.Call("func", "check_login_account", "login_id", "me@example.org", "login_password", "secret");
            Assert.Equal("me@example.org", h.context.getConfig("login_id"));
            Assert.Equal("secret", h.context.getConfig("login_password"));
            // このマシンのブラウザは何も読み込まないので、確認は時間切れで失敗する
            Harness.WaitFor(() => h.form.Calls("setLoginCheckResult").Any(), 30);
            Assert.Equal(-1, (int)h.form.Calls("setLoginCheckResult").Single()[0]);

            h.Call("func", "remove_login_account");
            Assert.Equal("", h.context.getConfig("login_password"));
            Assert.Equal("me@example.org", h.context.getConfig("login_id"));
        }

        [Fact]
        public void RestartWaitsForTheRunningUpdateSoOnlyOneLoopRuns()
        {
            Harness h = new Harness();
            h.context.setConfig("login_id", "me@example.org");
            h.context.setConfig("login_password", "secret");
            Ui.Run(() => h.processor.init());
            BookingStatusChecker checker = (BookingStatusChecker)Harness.Field(Harness.Field(h.processor, "dummyScriptProcessor"), "statusChecker");
            // 初回の生徒情報更新はブラウザの応答を待っている (このマシンでは時間切れで失敗する)
            Harness.WaitFor(() => LastStatus(h) == "running");
            checker.restart();
            System.Collections.ICollection requests = (System.Collections.ICollection)Harness.Field(Harness.Field(h.context, "communicateBrowser"), "naviReqStack");
            Harness.WaitFor(() => requests.Count == 0 && (long)Harness.Field(checker, "lastStudentInfoCheckTickSecond") != 0, 30);
            System.Threading.Thread.Sleep(1000);
            // 新しいループは前の更新と重ならず、失敗はその 1 回だけ
            Assert.Equal(1, (int)Harness.Field(checker, "studentStatusCheckFailCount"));
            checker.stop();
        }

        [Fact]
        public void StudentInfoUpdateWithoutAnAccountFailsAtOnce()
        {
            Harness h = new Harness(init: true);
            Assert.False(h.context.updateStudentInfo().Result);
            Assert.Equal(h.context.getNextBookableDate(), new LessonTime(System.DateTime.Now).getDate());
        }
    }
}
