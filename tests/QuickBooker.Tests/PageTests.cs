/*
 * Tests the page calls that open sub-browsers and keep settings, the rules on check interval and
 * sound files, and the handling of the unlicensed state and the license key dialog. Most tests run
 * through Harness and check what reached the recording form. One builds a real FormBooking on the
 * UI thread to see how stacked sub-browsers hide one another.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using PageStub;
using quickBooker;
using Xunit;

namespace QuickBooker.Tests
{
    public class PageTests
    {
        [Fact]
        public void TeacherIsChosenInASubBrowserAndItsInfoComesBack()
        {
            Harness h = new Harness();
            // The quote in the name and the backslashes in the path test how the info survives the
            // eval and the path conversion.
            h.context.setTeacher(new Teacher { teacher_id = 7, name = "Ben \"B\"", name_ja = "ベン", image_path = @"C:\dl\teacher\7.jpg" });

            // A sub-browser is opened and closed twice. return_to_caller closes it and calls the
            // named callback with the parameter, while restore_caller only closes it, so
            // teacherSelected is called once.
            h.Call("func", "select_teacher", "callback", "teacherSelected");
            h.Call("func", "return_to_caller", "callback", "teacherSelected", "parameter", JsObject.Array("7"));
            h.Call("func", "select_teacher", "callback", "teacherSelected");
            h.Call("func", "restore_caller");
            Assert.Equal(new List<string> { "new teacher.html teacherSelected", "close", "new teacher.html teacherSelected", "close" }, h.form.browsers);
            Assert.Equal(new object[] { "7" }, h.form.Calls("teacherSelected").Single());

            h.Call("func", "get_teacher_info", "teacher_id", "7");
            JToken info = h.form.LastTable();
            Assert.Equal("Ben \"B\"", (string)info["teacher_name"]);
            Assert.Equal("ベン", (string)info["teacher_kana_name"]);
            // The image path comes back with forward slashes.
            Assert.Equal("C:/dl/teacher/7.jpg", (string)info["teacher_image_path"]);
        }

        [Fact]
        public void ASubBrowserOpenedOverAnotherHidesItUntilItCloses()
        {
            // No Harness sets a data folder here, so a fresh one is set before FormBooking is
            // built.
            System.Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Ui.NewDataDir());
            // The form is created and used only on the UI thread, as its controls require.
            FormBooking form = Ui.Run(() => { FormBooking f = new FormBooking(); f.Show(); return f; });
            Ui.Run(() =>
            {
                form.NewBrowser("teacher.html", "teacherSelected");
                // The newest WebBrowser is last in Controls. Opening another over it hides it, and
                // closing the top one shows it again.
                WebBrowser first = form.Controls.OfType<WebBrowser>().Last();
                form.NewBrowser("teacher.html", "teacherSelected");
                Assert.False(first.Visible);
                form.CloseTopBrowser();
                Assert.True(first.Visible);
                form.Dispose();
            });
        }

        [Fact]
        public void SettingsAreKeptByKey()
        {
            Harness h = new Harness();
            h.Call("func", "set_config", "key", "mail_to", "value", "user@example.org");
            Assert.Equal("user@example.org", h.Call("func", "get_config", "key", "mail_to"));
            // An unset key reads as an empty string.
            Assert.Equal("", h.Call("func", "get_config", "key", "smtp_server"));
        }

        [Fact]
        public void CheckIntervalNeverGoesBelowTheMinimum()
        {
            Harness h = new Harness();
            // The value is given in minutes and stored in seconds, with a floor. 1 minute is
            // raised to the unlicensed minimum of 5, giving 300, while 10 gives 600.
            h.Call("func", "set_config", "key", "check_interval", "value", "1");
            Assert.Equal(300, h.context.getCheckInterval());
            h.Call("func", "set_config", "key", "check_interval", "value", "10");
            Assert.Equal(600, h.context.getCheckInterval());
        }

        [Fact]
        public void PlayingAMissingSoundFileIsRefused()
        {
            Harness h = new Harness();
            Assert.Equal(new List<string> { "音声ファイルの指定が正しくありません" },
                h.CallClosingBoxes("func", "play_audio", "audio_file", Path.Combine(h.dataDir, "none.wav")));
        }

        [Fact]
        public void UnlicensedStateAsksForAKeyAndShowsAds()
        {
            Harness h = new Harness();
            // Without a license, get_user_info returns null and sends message type 2 with "on".
            // The ticker text then asks the user to get a license.
            Assert.Null(h.Call("func", "get_user_info"));
            Assert.Contains("2:on", h.form.messages);
            h.Call("func", "update_ticker_message");
            Assert.Contains("ライセンスを取得", (string)h.form.Calls("setTickerMessage").Last()[0]);
            Assert.Equal("5", h.context.currentLicenseMinCheckInterval(false).ToString());
        }

        [Theory]
        [InlineData("not a key")]
        // 署名が合わないキー
        [InlineData("eyJsaWNlbnNlX3R5cGUiOiJQcm8iLCJ2YWxpZF91bnRpbCI6IjIwOTktMTItMzEiLCJhdXRvX2Jvb2tpbmciOnRydWV9.AAAA")]
        public void AnEnteredKeyThatDoesNotVerifyIsRefused(string key)
        {
            Harness h = new Harness();
            // onOpenForm runs in place of showing the key dialog: it fills the dialog's only
            // TextBox and closes it with OK.
            h.form.onOpenForm = form =>
            {
                form.Controls.OfType<TextBox>().Single().Text = key;
                form.DialogResult = DialogResult.OK;
            };
            Assert.Null(h.Call("func", "open_license_key_dialog"));
            // The entered key is stored even though it does not verify, and the license stays
            // invalid with no auto-booking.
            Assert.Equal(key, h.context.getConfig("license_key"));
            Assert.False(h.context.currentLicenseIsValid());
            Assert.False(h.context.currentLicenseIsAutoBookingAvailable());
        }

        [Fact]
        public void ACancelledKeyDialogChangesNothing()
        {
            Harness h = new Harness();
            h.form.onOpenForm = form =>
            {
                form.Controls.OfType<TextBox>().Single().Text = "abc";
                form.DialogResult = DialogResult.Cancel;
            };
            Assert.Null(h.Call("func", "open_license_key_dialog"));
            // After Cancel the key stays empty, as it is in a new data folder.
            Assert.Equal("", h.context.getConfig("license_key"));
        }
    }
}
