/*
 * Starts the booking program the way a user would and checks its window behaviour from a test
 * thread. Reflection reaches its non-public entry point and private event handlers. The first test
 * runs Main on its own thread, waits for the form, and checks the log rotation, the refusal of a
 * second start, and hiding to and leaving from the tray. The second test builds the form without
 * Main, replays a key sequence to reveal the backend button, and toggles the background browser
 * with it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using quickBooker;
using Xunit;

namespace QuickBooker.Tests
{
    public class StartTests
    {
        /// <summary>
        /// Main returns only when the program ends, so a caller that must keep testing runs it on
        /// another thread.
        /// </summary>
        private static void RunMain()
        {
            typeof(FormBooking).Assembly.GetType("quickBooker.Program")
                .GetMethod("Main", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, null);
        }

        /// <summary>
        /// Handlers take (sender, EventArgs); this passes a null sender and runs the handler on the
        /// form's thread through Invoke.
        /// </summary>
        private static void Click(FormBooking form, string handler)
        {
            form.Invoke(new Action(() => typeof(FormBooking).GetMethod(handler, BindingFlags.NonPublic | BindingFlags.Instance)
                .Invoke(form, new object[] { null, EventArgs.Empty })));
        }

        [Fact]
        public void ProgramStartsOnceWithItsWindowAndTrayIconAndEndsFromTheTray()
        {
            string dataDir = Ui.NewDataDir();
            // The program's log folder lives under this variable, so each test gets its own fresh
            // data directory.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dataDir);
            string logDir = Path.Combine(dataDir, "DEBooker", "log");
            Directory.CreateDirectory(logDir);
            // Seeds an earlier log so the test can check that startup moves it to fvrtchr1.log
            // before writing a new one.
            File.WriteAllText(Path.Combine(logDir, "fvrtchr.log"), "previous run\n");

            Thread main = new Thread(RunMain);
            // A failing test leaves the window running; it must not keep the test run alive.
            main.IsBackground = true;
            // Windows Forms needs a single-threaded apartment for its message loop.
            main.SetApartmentState(ApartmentState.STA);
            main.Start();
            FormBooking form = null;
            // Visible and Created turn true while the window is still being made on the program's
            // thread. Until that ends, Mono's Invoke runs a call on the caller's thread, where
            // Close does nothing.
            Harness.WaitFor(() => (form = Application.OpenForms.OfType<FormBooking>().FirstOrDefault()) != null && form.InvokeRequired);
            Assert.True(form.Visible);

            Assert.Equal("previous run\n", File.ReadAllText(Path.Combine(logDir, "fvrtchr1.log")));
            Assert.Contains("System start.", Harness.ReadLog(Path.Combine(logDir, "fvrtchr.log")));
            Assert.True(((NotifyIcon)Harness.Field(form, "notifyIconQb")).Visible);

            // 二重起動
            Assert.Equal(new List<string> { "すでに起動されています。" }, Ui.ClosingMessageBoxes(RunMain));

            // 閉じるとタスクトレイに隠れる
            form.Invoke(new Action(form.Close));
            // Closing only hides the form to the tray, so Main's thread keeps running.
            Assert.False(form.Visible);
            Assert.True(main.IsAlive);
            Click(form, "ToolStripMenuItemShow_Click");
            Assert.True(form.Visible);

            Click(form, "ToolStripMenuItemClose_Click");
            // Close from the tray menu ends Main; the 10-second bound keeps a hang from stalling
            // the run.
            Assert.True(main.Join(10000));
        }

        [Fact]
        public void HiddenKeySequenceShowsTheBackendButtonWhichShowsAndHidesTheBackgroundBrowser()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Ui.NewDataDir());
            // Here the form is made without Main, so there is no tray icon or single-start check
            // to test.
            FormBooking form = Ui.Run(() => { FormBooking f = new FormBooking(); f.Show(); return f; });
            Button backend = (Button)Harness.Field(form, "buttonComBrowser");
            MethodInfo keyDown = typeof(FormBooking).GetMethod("webBrowserMain_PreviewKeyDown", BindingFlags.NonPublic | BindingFlags.Instance);
            Ui.Run(() =>
            {
                Assert.False(backend.Visible);
                // 1 回の押下で PreviewKeyDown は 2 回届く
                foreach (Keys key in new[] { Keys.W, Keys.W, Keys.W, Keys.OemPeriod, Keys.F, Keys.C, Keys.L, Keys.OemPeriod, Keys.J, Keys.P })
                {
                    keyDown.Invoke(form, new object[] { null, new PreviewKeyDownEventArgs(key) });
                    keyDown.Invoke(form, new object[] { null, new PreviewKeyDownEventArgs(key) });
                }
                Assert.True(backend.Visible);
            });

            // The first click adds the background browser and relabels the button Frontend; the
            // second removes it and restores Backend.
            Click(form, "buttonComBrowser_Click");
            Ui.Run(() => Assert.Single(form.Controls.OfType<WebBrowser>(), b => b.GetType().Name == "DmmEikaiwaWebBrowser"));
            Assert.Equal("Frontend", backend.Text);
            Click(form, "buttonComBrowser_Click");
            Ui.Run(() => Assert.DoesNotContain(form.Controls.OfType<WebBrowser>(), b => b.GetType().Name == "DmmEikaiwaWebBrowser"));
            Assert.Equal("Backend", backend.Text);
            // The form was not started through Main, so the test disposes it itself.
            Ui.Run(() => form.Dispose());
        }
    }
}
