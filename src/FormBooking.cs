/*
 * Shows local HTML pages in a WebBrowser and links their script to a ScriptProcessor. Pages call
 * into the processor through window.external (javaScriptCommunicator), and the processor calls
 * back through InvokeScript, NewBrowser, AddBrowser, CloseTopBrowser and sendMessage. Sub-browsers
 * are kept on a stack whose top is the visible page, and InvokeScript targets that top, or the
 * main browser when the stack is empty. Closing the window only hides it to the notification area.
 * An advertisement picture can be refreshed on a timer, and a typed key sequence reveals a hidden
 * backend toggle button.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Net.Http;
using Newtonsoft.Json;
using System.Collections.Generic;

namespace quickBooker
{
    public partial class FormBooking : Form, BrowserForm
    {
        private static string defaultAdUrl = "https://m.hapitas.jp/register?i=REFERRAL_ID&route=text";
        private static string defaultAdImageLocation = "http://img.hapitas.jp/img/images/friend/bnr/234x60_01.gif";
        /// <summary>
        /// The top of this stack is the page the user sees; every page below it, and webBrowserMain
        /// while the stack is non-empty, is hidden.
        /// </summary>
        private Stack<WebBrowser> subBrowserStack = new Stack<WebBrowser>();
        private string getUiUrl(string htmlFile)
        {
            string uiDir = Util.GetProgramDirPath() + @"\fg\";
            return "file://" + System.IO.Path.GetFullPath(uiDir + htmlFile);
        }

        /// <summary>
        /// ComVisible is required for an object assigned to WebBrowser.ObjectForScripting; its
        /// public call method is what page script reaches as window.external.call.
        /// </summary>
        [ComVisible(true)]
        public class javaScriptCommunicator
        {
            private ScriptProcessor scProc;
            public javaScriptCommunicator(ScriptProcessor sc)
            {
                scProc = sc;
            }
            public object call(object jsObject)
            {
                // Passes the script object to the shared ScriptProcessor unchanged and returns its
                // result to the page.
                return scProc.call(jsObject);
            }
        }

        private javaScriptCommunicator jsCom;
        private ScriptProcessor processor;

        private Timer timer;
        private bool advertisementFlag = false;
        private string adUrl = defaultAdUrl;
        private string adImageLocation = defaultAdImageLocation;

        private DateTime adLastChangeTime = DateTime.MinValue;
        /// <summary>
        /// Timer period in seconds; FormBooking_Load multiplies it by 1000, so 600 gives a 600000
        /// ms Tick interval.
        /// </summary>
        private const int adChangeInterval = 600; // sec

        private bool isComBrowserShowed = false;
        
        /// <summary>
        /// Set only by the tray Close item, so that FormBooking_FormClosing lets that close go
        /// through.
        /// </summary>
        private bool notificationAreaMenuUsedFlag = false;
        public const int MESSAGE_TYPE_NOTIFY = 1;
        public const int MESSAGE_TYPE_SET_ADVERTISE_MODE = 2;

        private HiddenCommand hc = new HiddenCommand();

        private class HiddenCommand
        {
            private Keys[] keyword = { Keys.W, Keys.W, Keys.W, Keys.OemPeriod, Keys.F, Keys.C, Keys.L, Keys.OemPeriod, Keys.J, Keys.P };
            private int index = 0;
            public bool check(Keys key)
            {
                bool keyMatch = false;
                // A matching key advances the position; a wrong key that equals the first key
                // restarts at position 1 instead of 0, so a fresh attempt can begin on that key.
                if (key == keyword[index])
                {
                    ++index;
                }
                else if (key == keyword[0])
                {
                    index = 1;
                }
                else
                {
                    index = 0;
                }
                // After the last key matches, the position is reset to 0, so the sequence can be
                // typed again.
                if (index >= keyword.Length)
                {
                    keyMatch = true;
                    index = 0;
                }
                return keyMatch;
            }
        }

        public FormBooking()
        {
            processor = new ScriptProcessor(this);
            jsCom = new javaScriptCommunicator(processor);

            // Runs before InitializeComponent, which is where webBrowserMain is created.
            NonDispBrowser.DisableClickSounds(true);
            setBrowserEmulationMode();

            InitializeComponent();
        }

        private void setBrowserEmulationMode()
        {
            string exeName = System.IO.Path.GetFileName(Process.GetCurrentProcess().MainModule.FileName);
            // CreateSubKey opens the key, or creates it if it is missing, under the current user;
            // the value is stored under this process's exe file name.
            var p = Microsoft.Win32.Registry.CurrentUser.CreateSubKey(@"SOFTWARE\Microsoft\Internet Explorer\Main\FeatureControl\FEATURE_BROWSER_EMULATION");
            p.SetValue(exeName, 11001);
            p.Close();
        }

        public void Navigate(string path)
        {
            string url = getUiUrl("") + path;
            webBrowserMain.Navigate(url);
        }
        // BrowserForm interface implementation
        public object InvokeScript(string scriptName, params object[] args)
        {
            // With a sub-browser open, the call goes to the top page. Invoke runs the delegate on
            // the UI thread and blocks the caller until it returns.
            if (subBrowserStack.Count > 0)
            {
                return Invoke(new Func<object>(() => {
                    // The stack is checked again because it may have changed between Invoke and
                    // the delegate running.
                    if (subBrowserStack.Count == 0)
                    {
                        return null;
                    }
                    var doc = subBrowserStack.Peek().Document;
                    if (doc == null)
                    {
                        return null;
                    }
                    {
                        // An eval of a typeof test is used, so a missing function returns false
                        // here instead of being invoked on the page; no document returns null.
                        var o = doc.InvokeScript("eval", new object[] { "typeof " + scriptName + " =='function'" });
                        if (o == null || (bool)o == false) // スクリプトが存在しない
                        {
                            return false;
                        }
                    }
                    return doc.InvokeScript(scriptName, args);
                }));
            }
            if (webBrowserMain == null)
            {
                return null;
            }
            return Invoke(new Func<object>(() =>
            {
                // The main-browser path has no existence check and calls the script directly.
                return webBrowserMain.Document.InvokeScript(scriptName, args);
            }));
        }
        public void NewBrowser(string path, string callback)
        {
            WebBrowser subBrowser = new WebBrowser();
            subBrowser.Dock = DockStyle.Fill;
            subBrowser.ObjectForScripting = jsCom;
            Controls.Add(subBrowser);
            string url = getUiUrl("") + path;
            subBrowser.Navigate(url);
            // The page's setCallBack can run only once the document has loaded, so the callback
            // name is passed here; the main browser is hidden only at this point.
            subBrowser.DocumentCompleted += (sender, e) =>
            {
                subBrowser.Document.InvokeScript("setCallBack", new object[] { callback });
                webBrowserMain.Visible = false;
            };
            if (subBrowserStack.Count > 0)
            {
                //一個前のサブブラウザを隠す
                subBrowserStack.Peek().Visible = false;
            }
            subBrowserStack.Push(subBrowser);
            
        }
        public void CloseTopBrowser()
        {
            // The stack must be non-empty; Stack.Pop throws InvalidOperationException otherwise.
            WebBrowser subBrowser = subBrowserStack.Pop();
            Controls.Remove(subBrowser);

            if (subBrowserStack.Count > 0)
            {
                //古いサブブラウザに移行
                subBrowserStack.Peek().Visible = true;
            }
            else
            {
                //メインブラウザに移行
                webBrowserMain.Visible = true;
            }
        }
        /// <summary>
        /// Unlike NewBrowser, this takes a browser built by the caller, does not set
        /// ObjectForScripting or navigate, and hides the previous view at once.
        /// </summary>
        public void AddBrowser(WebBrowser subBrowser)
        {
            subBrowser.Dock = DockStyle.Fill;
            Controls.Add(subBrowser);
            if (subBrowserStack.Count > 0)
            {
                //一個前のサブブラウザを隠す
                subBrowserStack.Peek().Visible = false;
            }
            else {
                //メインブラウザを隠す
                webBrowserMain.Visible = false;
            }
            
            subBrowserStack.Push(subBrowser);
        }

        private void updateAd()
        {
            var http = new HttpClient();
            http.Timeout = TimeSpan.FromSeconds(10);

            string url = "http://www.booking-ads.example/api/ft/ad/";
            var adInfo = new Dictionary<string, string>();


            try
            {
                // Wait blocks the calling thread, which for the timer Tick is the UI thread, for
                // up to the 10-second timeout.
                var task = http.GetStringAsync(url);
                task.Wait();
                // デシリアライズ
                adInfo = JsonConvert.DeserializeObject<Dictionary<string, string>>(task.Result);
            }catch(Exception)
            {
                //ネットワーク接続ができないこともままある
            }
            http.Dispose();

            // If the request or parsing failed, adInfo stays empty and both values fall back to
            // "", which selects the defaults below.
            string img = adInfo.ContainsKey("image") ? adInfo["image"] : "";
            string _adUrl = adInfo.ContainsKey("url") ? adInfo["url"] : "";
            

            // The click target must be an absolute http or https URL, because pictureBoxAd_Click
            // passes it to Process.Start; the image location gets no such check.
            if(_adUrl.Length > 0 && isWebUrl(_adUrl))
            {
                adUrl = _adUrl;
            }
            else
            {
                adUrl = defaultAdUrl;
            }

            if (img.Length > 0)
            {
                pictureBoxAd.ImageLocation = img;
            }
            else
            {
                pictureBoxAd.ImageLocation = defaultAdImageLocation;
            }
        }

        private static bool isWebUrl(string s)
        {
            Uri u;
            return Uri.TryCreate(s, UriKind.Absolute, out u)
                && (u.Scheme == Uri.UriSchemeHttp || u.Scheme == Uri.UriSchemeHttps);
        }

        private void updateAdvertisement(object sender, EventArgs e)
        {
            // Refreshes only while the form is shown and not minimized, so the hidden tray state
            // makes no requests.
            if (WindowState != FormWindowState.Minimized) {
                if (this.Visible)
                {
                    updateAd();
                    adLastChangeTime = DateTime.Now;
                }
            }            
        }

        private void FormBooking_Load(object sender, EventArgs e)
        {
            // The flag is read only here, so setAdMode changes whether the advertisement and timer
            // start only if it runs before Load.
            if (advertisementFlag)
            {
                pictureBoxAd.Visible = true;
                pictureBoxAd.ImageLocation = adImageLocation;
                pictureBoxAd.SizeMode = PictureBoxSizeMode.AutoSize;

                timer = new Timer();
                timer.Interval = adChangeInterval * 1000;
                timer.Tick += updateAdvertisement;
                timer.Start();
            }
            else
            {
                pictureBoxAd.Visible = false;
            }



            // BeginInvoke posts processor.init to the message queue, so it runs after Load returns
            // rather than inside it.
            BeginInvoke(new Action(() => {
                this.processor.init();
            }));
            // The scripting object is set before navigation, so default.html can reach
            // window.external.call.
            webBrowserMain.ObjectForScripting = jsCom;
            webBrowserMain.Navigate(getUiUrl("default.html"));
        }

        private void pictureBoxAd_Click(object sender, EventArgs e)
        {
            Process.Start(adUrl);
        }

        private void buttonDebug_Click(object sender, EventArgs e)
        {
            this.processor.send("debug");
        }

        private void buttonComBrowser_Click(object sender, EventArgs e)
        {
            // The button text names the view that the next click switches to, and the flag tracks
            // which command was last sent.
            if (this.isComBrowserShowed)
            {
                this.processor.send("hideBrowser");
                isComBrowserShowed = false;
                buttonComBrowser.Text = "Backend";
            }
            else
            {
                this.processor.send("showBrowser");
                isComBrowserShowed = true;
                buttonComBrowser.Text = "Frontend";
            }
        }

        private void FormBooking_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Every close except a Windows shutdown, or one started from the tray Close item, is
            // cancelled and the form is hidden instead.
            if (e.CloseReason != CloseReason.WindowsShutDown && notificationAreaMenuUsedFlag == false)
            {
                e.Cancel = true;
                this.Hide();
            }
        }

        private void ToolStripMenuItemClose_Click(object sender, EventArgs e)
        {
            notificationAreaMenuUsedFlag = true;
            Close();
        }

        private void ToolStripMenuItemShow_Click(object sender, EventArgs e)
        {
            Show();
            this.Activate();
        }

        private void NotifyMessage(string message)
        {
            this.notifyIconQb.BalloonTipTitle = "DE Booker";
            this.notifyIconQb.BalloonTipText = message;
            this.notifyIconQb.BalloonTipIcon = ToolTipIcon.Info;
            // The balloon is shown with a timeout of 10000 ms.
            this.notifyIconQb.ShowBalloonTip(10000);
        }

        /// <summary>
        /// msgType selects the action; any value other than the two constants is ignored.
        /// </summary>
        public void sendMessage(int msgType, string message)
        {
            if (msgType == MESSAGE_TYPE_NOTIFY)
            {
                NotifyMessage(message);
            }
            else if (msgType == MESSAGE_TYPE_SET_ADVERTISE_MODE)
            {
                setAdMode(message);
            }
        }

        private void setAdMode(string mode)
        {
            // Any string other than "off" or "on" leaves the flag unchanged.
            if (mode == "off")
            {
                advertisementFlag = false;
            }
            else if (mode == "on")
            {
                advertisementFlag = true;
            }
        }

        public void openForm(Form form)
        {
            // ShowDialog is modal with this form as owner and blocks until the given form closes.
            form.ShowDialog(this);
        }

        private bool _skipOnce = false;

        private void webBrowserMain_PreviewKeyDown(object sender, PreviewKeyDownEventArgs e)
        {
            // The handler toggles _skipOnce on every event, so only the first, third, fifth and
            // later odd events reach hc.check.
            if (_skipOnce) { _skipOnce = false; return; }
            _skipOnce = true;
            
            if (hc.check(e.KeyCode))
            {
                // The designer creates buttonComBrowser hidden; this is the only place shown that
                // makes it visible.
                buttonComBrowser.Visible = true;
            }
        }

        private void notifyIconQb_Click(object sender, EventArgs e)
        {
            // A click on the tray icon does the same as the Show menu item: show the form and
            // bring it to the front.
            this.ToolStripMenuItemShow_Click(sender, e);
        }
    }
}
