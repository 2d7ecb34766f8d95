/*
 * Runs the program's script side the way FormBooking hosts it, but against a recording page and a
 * private data folder, so tests can send page calls and inspect the results. Ui owns one UI thread
 * with a message loop, and every program call is marshalled onto it. ClosingMessageBoxes adds a
 * timer on that thread which reads and closes message boxes, so modal calls return. Harness points
 * XDG_CONFIG_HOME at a new folder before building its ScriptProcessor, then takes the processor's
 * inner context by reflection for direct setup and checks. RecordingForm takes the page's place
 * and keeps every navigation, script, message and browser change under a lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Newtonsoft.Json.Linq;
using PageStub;
using quickBooker;

namespace QuickBooker.Tests
{
    /// <summary>
    /// The UI thread the program's calls run on, with a message loop as under FormBooking.
    /// </summary>
    static class Ui
    {
        private static UiThread thread;

        /// <summary>
        /// Runs once, before the first use of Ui. The log is set up under a fresh data folder
        /// before any Harness sets its own, and the UI thread is started for all later Run calls.
        /// </summary>
        static Ui()
        {
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", NewDataDir());
            QuickBookerOperationLog.logInit();
            thread = new UiThread();
        }

        public static string NewDataDir()
        {
            // A new GUID for each call means every folder starts empty, so tests never see one
            // another's data.
            string dir = Path.Combine(Path.GetTempPath(), "qbtest-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        public static T Run<T>(Func<T> func)
        {
            return thread.Run(func);
        }

        public static void Run(Action action)
        {
            thread.Run(action);
        }

        /// <summary>
        /// Runs the action on the UI thread, closing each message box it shows; gives their texts.
        /// </summary>
        public static List<string> ClosingMessageBoxes(Action action)
        {
            // Filled by timer ticks on the UI thread and read only after Run returns.
            List<string> texts = new List<string>();
            Run(() =>
            {
                // A Windows Forms timer made on the UI thread ticks through the message loop,
                // including the nested loop that a modal message box runs. It can therefore close
                // the box while action is still blocked inside it.
                System.Windows.Forms.Timer timer = new System.Windows.Forms.Timer();
                timer.Interval = 100;
                timer.Tick += (s, e) =>
                {
                    // ToList copies the open forms first, because closing one while enumerating
                    // Application.OpenForms would change the collection.
                    foreach (Form f in Application.OpenForms.Cast<Form>().ToList())
                    {
                        // Message boxes are picked out by type name. The text comes from the
                        // private field msgbox_text when that type has it, otherwise from the
                        // form's caption.
                        if (f.GetType().Name.Contains("MessageBox"))
                        {
                            FieldInfo field = f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance);
                            texts.Add(field != null ? (string)field.GetValue(f) : f.Text);
                            f.Close();
                        }
                    }
                };
                timer.Start();
                try
                {
                    action();
                }
                finally
                {
                    // Disposing in finally stops the timer even when action throws, so it cannot
                    // close boxes during a later call.
                    timer.Dispose();
                }
            });
            return texts;
        }
    }

    /// <summary>
    /// Stands where the page is: records what the program sends to it.
    /// </summary>
    class RecordingForm : BrowserForm
    {
        /// <summary>
        /// Each InvokeScript call, kept with its script name and arguments in call order.
        /// </summary>
        public readonly List<KeyValuePair<string, object[]>> scripts = new List<KeyValuePair<string, object[]>>();
        public readonly List<string> navigations = new List<string>();
        public readonly List<string> messages = new List<string>();
        public readonly List<string> browsers = new List<string>();
        /// <summary>
        /// Called instead of showing a dialog; tests set it to fill in and close the form they are
        /// given.
        /// </summary>
        public Action<Form> onOpenForm = f => { };

        /// <summary>
        /// Every recorder locks the form, because calls may arrive from tasks the program starts
        /// while the test thread reads the lists.
        /// </summary>
        public void Navigate(string path) { lock (this) navigations.Add(path); }
        public void NewBrowser(string path, string callback) { lock (this) browsers.Add("new " + path + " " + callback); }
        public void CloseTopBrowser() { lock (this) browsers.Add("close"); }
        public void AddBrowser(WebBrowser subBrowser) { lock (this) browsers.Add("add " + subBrowser.GetType().Name); }
        public void sendMessage(int msgType, string message) { lock (this) messages.Add(msgType + ":" + message); }
        public void openForm(Form form) { onOpenForm(form); }

        public object InvokeScript(string scriptName, params object[] args)
        {
            lock (this) scripts.Add(new KeyValuePair<string, object[]>(scriptName, args));
            return null;
        }

        public List<object[]> Calls(string name)
        {
            // A call recorded with null arguments is given as an empty array, so callers can index
            // or compare it.
            lock (this) return scripts.Where(s => s.Key == name).Select(s => s.Value ?? new object[0]).ToList();
        }

        /// <summary>The value the last eval gave __tmp.</summary>
        public JToken LastTable()
        {
            // Takes the argument of the last eval call, which has the form __tmp=<json>;, strips
            // the prefix and any trailing semicolons, and parses the rest. It throws if no eval
            // was recorded.
            string script = (string)Calls("eval").Last()[0];
            return JToken.Parse(script.Substring("__tmp=".Length).TrimEnd(';'));
        }

        public void Clear()
        {
            lock (this) { scripts.Clear(); navigations.Clear(); messages.Clear(); browsers.Clear(); }
        }
    }

    /// <summary>
    /// The program as FormBooking joins it, on a data folder of its own, with the page recorded.
    /// </summary>
    class Harness
    {
        public readonly RecordingForm form = new RecordingForm();
        public readonly string dataDir = Ui.NewDataDir();
        public ScriptProcessor processor;
        public QuickBookerContext context;

        public Harness(bool init = false)
        {
            // Must be set before ScriptProcessor is built, so that the program opens its data
            // under this harness's folder.
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dataDir);
            Ui.Run(() =>
            {
                // Built on the UI thread, where its calls later run; init runs only when the test
                // asks for it.
                processor = new ScriptProcessor(form);
                if (init)
                {
                    processor.init();
                }
            });
            // The context is private inside the processor's dummyScriptProcessor field. Reading it
            // lets tests set teachers, schedules and config directly.
            object script = Field(processor, "dummyScriptProcessor");
            context = (QuickBookerContext)Field(script, "context");
        }

        public static object Field(object o, string name)
        {
            // Finds private instance fields only; a wrong name gives null and so a
            // NullReferenceException.
            return o.GetType().GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(o);
        }

        public object Call(params object[] fields)
        {
            // The fields alternate names and values, in the same shape RuleFields builds.
            object jsObject = JsObject.Make(fields);
            return Ui.Run(() => processor.call(jsObject));
        }

        public List<string> CallClosingBoxes(params object[] fields)
        {
            object jsObject = JsObject.Make(fields);
            return Ui.ClosingMessageBoxes(() => processor.call(jsObject));
        }

        /// <summary>The program's current log, read without getting in the way of its writes.</summary>
        public static string ReadLog(string path = null)
        {
            // Defaults to the private static logFile that the program writes its log to.
            path = path ?? (string)typeof(QuickBookerOperationLog).GetField("logFile", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            // FileShare.ReadWrite lets the file open while the program still holds it for writing.
            using (StreamReader reader = new StreamReader(new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite)))
            {
                return reader.ReadToEnd();
            }
        }

        public static void WaitFor(Func<bool> condition, int seconds = 20)
        {
            // Polls every 100 ms until the condition holds, and throws TimeoutException once the
            // deadline has passed (20 seconds by default).
            DateTime end = DateTime.Now.AddSeconds(seconds);
            while (!condition())
            {
                if (DateTime.Now > end)
                {
                    throw new TimeoutException();
                }
                Thread.Sleep(100);
            }
        }
    }
}
