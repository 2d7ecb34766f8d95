// Stand-in for the page. This machine's WebBrowser has no engine, so no page can call the
// program; this console program does the page's part and no more. It implements BrowserForm,
// creates the real ScriptProcessor on a UI thread with a Windows Forms message loop and calls
// init() as FormBooking_Load does. Then each line of standard input is one call, made on the UI
// thread as the page makes it:
//     func=NAME field=value ...    window.external.call({func: NAME, field: value, ...})
//                                  (parameter=a,b gives the array return_to_caller reads)
//     send MSG                     the form's own calls: debug, showBrowser, hideBrowser
// It prints what each call gives back, and every call the program makes to the page and form.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using quickBooker;

namespace PageStub
{
    class ConsolePage : BrowserForm
    {
        public static void Print(string text)
        {
            lock (typeof(ConsolePage))
            {
                Console.WriteLine(text);
            }
        }

        public static string Format(object value)
        {
            if (value == null)
            {
                return "null";
            }
            return value is string ? "\"" + value + "\"" : value.ToString();
        }

        public void Navigate(string path) { Print("Navigate " + path); }
        public void NewBrowser(string path, string callback) { Print("NewBrowser " + path + " " + callback); }
        public void CloseTopBrowser() { Print("CloseTopBrowser"); }
        public void AddBrowser(WebBrowser subBrowser) { Print("AddBrowser " + subBrowser.GetType().Name); }
        public void sendMessage(int msgType, string message) { Print("sendMessage " + msgType + " " + message); }

        public object InvokeScript(string scriptName, params object[] args)
        {
            Print("InvokeScript " + scriptName + "(" + string.Join(", ", (args ?? new object[0]).Select(Format)) + ")");
            return null;
        }

        public void openForm(Form form)
        {
            Print("openForm " + form.Text);
            form.ShowDialog();
        }
    }

    static class Program
    {
        static object ParseCall(string line)
        {
            List<object> fields = new List<object>();
            foreach (string word in line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries))
            {
                int eq = word.IndexOf('=');
                string name = eq < 0 ? word : word.Substring(0, eq);
                string value = eq < 0 ? "" : word.Substring(eq + 1);
                fields.Add(name);
                fields.Add(name == "parameter" ? JsObject.Array(value.Split(',')) : (object)value);
            }
            return JsObject.Make(fields.ToArray());
        }

        [STAThread]
        static void Main()
        {
            QuickBookerOperationLog.rotate();
            QuickBookerOperationLog.logInit();
            UiThread ui = new UiThread();
            ConsolePage page = new ConsolePage();
            ScriptProcessor processor = ui.Run(() => new ScriptProcessor(page));
            ui.Run(() => processor.init());

            string line;
            while ((line = Console.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0)
                {
                    continue;
                }
                try
                {
                    if (line.StartsWith("send "))
                    {
                        string msg = line.Substring(5).Trim();
                        ConsolePage.Print("=> " + ConsolePage.Format(ui.Run(() => processor.send(msg))));
                        continue;
                    }
                    object jsObject = ParseCall(line);
                    object result = ui.Run(() => processor.call(jsObject));
                    Task<object> task = result as Task<object>;
                    ConsolePage.Print("=> " + (task != null ? "(done later)" : ConsolePage.Format(result)));
                }
                catch (Exception e)
                {
                    ConsolePage.Print("!! " + (e.InnerException ?? e).Message);
                }
            }
        }
    }
}
