/*
 * Drives a web browser control to check login state, log in and out, and book and confirm a lesson
 * with a given teacher at a given time. Each public operation is marshalled onto the control's
 * thread with BeginInvoke and EndInvoke and takes browserSync. It then loads pages through
 * NavigateAndWait, which pumps messages until OnDocumentCompleted flags that the awaited page has
 * loaded. Pages are scraped through the HTML DOM by element id, class name and Japanese label
 * text, and most fetched pages are dumped through QuickBookerOperationLog. Integer codes report
 * outcomes, with negative values for failures. Static WinINet helpers read the cookies stored for
 * a URL.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace quickBooker
{
    class QuickBuilderWebBrowser : NonDispBrowser
    {
        /// <summary>
        /// Held for the whole run of each marshalled operation: student info, login, logout and
        /// booking.
        /// </summary>
        private object browserSync = new object();
        private const string topUrl = "http://eikaiwa.dmm.com/";
        public const string TEACHER_SEARCH_URL_PREFIX = "http://eikaiwa.dmm.com/list/";
        public const string TEACHER_SCHEDULE_URL_PREFIX = "http://eikaiwa.dmm.com/teacher/index/";
        /// <summary>
        /// The URL the current NavigateAndWait is waiting for. OnDocumentCompleted compares each
        /// loaded document against it, and waitForCompletion relies on it staying unchanged.
        /// </summary>
        private Uri NavigatingUrl;
        /// <summary>
        /// Set true by OnDocumentCompleted when the awaited page arrives. It is cleared and then
        /// polled by both wait loops.
        /// </summary>
        private bool finished;
        private CookieManager cookieMgr;

        public QuickBuilderWebBrowser(CookieManager cookiemgr) : base()
        {
            cookieMgr = cookiemgr;
        }

        private void writeLog(string msg)
        {
            QuickBookerOperationLog.write("bgBrowser: " + msg);
        }

        protected override void OnDocumentCompleted(WebBrowserDocumentCompletedEventArgs e)
        {
            base.OnDocumentCompleted(e);
            writeLog(e.Url.ToString());
            // More than one document can complete during a single navigation, so only a completion
            // matching the target ends the wait. Either the URL strings must match exactly, or, on
            // the account host, the loaded page's path= segment must equal the one in the
            // requested URL. For example, a request containing /path=XYZ/ is satisfied by a
            // redirect landing on any page of that host whose path also holds /path=XYZ/.
            if (e.Url.OriginalString.CompareTo(NavigatingUrl.OriginalString) == 0)
            {
                finished = true;
            }
            else if (e.Url.Host == "accounts.dmm.com")
            {
                string ssoStatus = "";
                foreach (string pathElement in e.Url.LocalPath.Split('/'))
                {
                    // The length check needs at least one character after "path=", so a bare
                    // "path=" segment is ignored.
                    if (pathElement.Length > 5 && pathElement.Substring(0, 5) == "path=")
                    {
                        ssoStatus = pathElement.Substring(5);
                        break;
                    }
                }
                // An account-host page without a path= segment leaves finished false, and the wait
                // goes on.
                if (ssoStatus.Length > 0)
                {
                    string reqSsoStatus = "";
                    foreach (string pathElement in NavigatingUrl.LocalPath.Split('/'))
                    {
                        if (pathElement.Length > 5 && pathElement.Substring(0, 5) == "path=")
                        {
                            reqSsoStatus = pathElement.Substring(5);
                            break;
                        }
                    }
                    // ssoStatus is non-empty here, so a requested URL with no path= segment (empty
                    // reqSsoStatus) never matches.
                    if (ssoStatus == reqSsoStatus)
                    {
                        finished = true;
                    }
                }
            }
        }

        /// <summary>
        /// Waits up to 10 seconds after a click-driven navigation. NavigatingUrl is not updated, so
        /// the wait only ends through a match against the last NavigateAndWait target or by
        /// timeout, which logs and returns false.
        /// </summary>
        private bool waitForCompletion()
        {
            TimeSpan ts = new TimeSpan(0, 0, 10);
            DateTime startTime = DateTime.Now;
            // finished is still true from the preceding NavigateAndWait. Without clearing it, the
            // loop would exit at once, before the click's page loads.
            finished = false;
            while (!finished)
            {
                if (DateTime.Now - startTime > ts)
                {
                    writeLog("Navigation Timeout " + NavigatingUrl.ToString());
                    return false;
                }
                // Pumps the message loop so the control can load the page and raise
                // DocumentCompleted on this same thread. Without it, finished could not change and
                // the loop would run until the timeout.
                Application.DoEvents();
            }
            return true;
        }

        /// <summary>
        /// Returns true once a matching completion arrives. It returns false after 20 seconds and,
        /// unlike waitForCompletion, logs nothing on timeout.
        /// </summary>
        private bool NavigateAndWait(string url)
        {
            writeLog("NavigateAndWait: " + url);
            // The flag is reset and the target stored before Navigate, so the completion handler
            // compares against this URL. A malformed url makes the Uri constructor throw before
            // any navigation.
            finished = false;
            NavigatingUrl = new Uri(url);
            // A diagnostic only: when called off the control's thread, it shows the caller's file
            // and line, then navigates anyway.
            if (InvokeRequired)
            {
                StackFrame sf = new StackFrame(1, true);
                MessageBox.Show(string.Format("{0} line{1} InvokeRequired", sf.GetFileName(), sf.GetFileLineNumber()));
            }
            Navigate(url);
            TimeSpan ts = new TimeSpan(0, 0, 20);
            DateTime startTime = DateTime.Now;
            while (!finished)
            {
                if (DateTime.Now - startTime > ts)
                {
                    return false;
                }
                Application.DoEvents();
            }
            writeLog("NavigateAndWait: fetched " + Url.ToString());
            return true;
        }

        public StudentInfo getStudentInfo()
        {
            // BeginInvoke queues the delegate on the control's thread, and EndInvoke blocks until
            // it returns, handing back its result as an object that is cast.
            IAsyncResult o = BeginInvoke(new Func<StudentInfo>(() =>
            {
                StudentInfo stuinfo;
                lock (browserSync)
                {
                    // Returns null when the top page fails to load. Otherwise it returns whatever
                    // parseTopPage filled in, which may be only partly set.
                    if (NavigateAndWait(topUrl))
                    {
                        // The raw page is saved under a fixed name, overwriting the previous dump
                        // of the same name.
                        QuickBookerOperationLog.writeDownloadFile(DocumentText, "topPage_forLoginCheck.html");
                        stuinfo = parseTopPage();
                    }
                    else
                    {
                        stuinfo = null;
                    }
                }
                return stuinfo;
            }));
            return (StudentInfo)EndInvoke(o);
        }

        public void browserTest()
        {
            lock (browserSync)
            {
                this.getStudentInfo();
            }
        }

        public bool isLogin()
        {
            // Logged in means the top page loaded and the parse result passes StudentInfo.isValid.
            StudentInfo stuinfo = this.getStudentInfo();
            if (stuinfo == null)
            {
                return false;
            }
            return stuinfo.isValid();
        }

        public const int INTERNET_COOKIE_THIRD_PARTY = 0x10;  // Legacy blocked cookie
        public const int INTERNET_COOKIE_HTTPONLY = 0x2000; // HTTP Only cookie

        /// <summary>
        /// Reads the document that is already loaded and navigates nowhere, so the caller must have
        /// just loaded the top page. Each missing section returns the partly filled result early,
        /// so the fields read after it keep their defaults.
        /// </summary>
        private StudentInfo parseTopPage()
        {
            writeLog("start parsing top page");
            StudentInfo stuinfo = new StudentInfo();
            HtmlDocument doc = this.Document;

            //decide login status
            HtmlElement topElement = doc.GetElementById("top");
            if (topElement == null)
            {
                writeLog("top not found in top page.");
                return stuinfo;
            }
            // The anchor text is not matched exactly, and there is no break, so the last link in
            // the top bar containing the logout label sets logoutUrl.
            foreach (HtmlElement a in topElement.GetElementsByTagName("a"))
            {
                if (a.InnerText.Trim().IndexOf("ログアウト") >= 0)
                {
                    stuinfo.logoutUrl = a.GetAttribute("href");
                }
            }

            HtmlElement sidenaviElement = doc.GetElementById("side-navi");
            if (sidenaviElement == null)
            {
                writeLog("side-navi not found in top page.");
                return stuinfo;
            }
            HtmlElementCollection divElements = sidenaviElement.GetElementsByTagName("div");
            if (divElements.Count == 0)
            {
                writeLog("No item found in side-navi.");
                return stuinfo;
            }
            else  //ログイン済みの場合
            {
                // Only the first div in the side navigation is inspected. Its direct children hold
                // the name block and the course blocks.
                foreach (HtmlElement el in divElements[0].Children)
                {
                    if (el.GetAttribute("className") == "name")
                    {
                        const string nickNameSuffix = "さま";
                        // The honorific suffix is removed and the text trimmed, so "X さま" gives
                        // "X".
                        stuinfo.nickName = el.InnerText.Replace(nickNameSuffix, "").Trim();
                    }
                    else if (el.GetAttribute("className") == "side-current-course")
                    {

                        // IndexOf(...) == 0 requires the trimmed text to start with the
                        // current-plan label, not merely contain it.
                        if (el.InnerText.Trim().IndexOf("現在ご利用中のプラン") == 0)
                        {
                            if (el.Children.Count > 0)
                            {
                                if (el.Children[0].Children.Count > 1)
                                {
                                    string[] lines = el.Children[0].Children[1].InnerText.Split('\n');
                                    if (lines.Count() >= 2)
                                    {
                                        stuinfo.currentCourse = lines[0].Trim();
                                        Regex re = new Regex("毎日([0-9]+)レッスン", RegexOptions.IgnoreCase);
                                        Match match = re.Match(lines[1].Trim());
                                        if (match.Success)
                                        {
                                            stuinfo.lessonCountPerDay = int.Parse(match.Groups[1].Value);
                                        }
                                    }
                                }
                            }
                            // The third child lists one status count per line.
                            if (el.Children.Count > 2)
                            {
                                string[] lines = el.Children[2].InnerText.Split('\n');
                                foreach (string li in lines)
                                {

                                    // Group 1 is everything before the first digit run, and group
                                    // 2 is that digit run. For example, "現在予約済1レッスン" gives status
                                    // "現在予約済" and count 1, so bookedLessonCount becomes 1. The
                                    // label must match exactly, so a space between label and
                                    // number matches none of the three branches, and that line is
                                    // skipped.
                                    Regex re = new Regex("([^0-9]*)([0-9]+).*レッスン", RegexOptions.IgnoreCase);
                                    Match match = re.Match(li.Trim());
                                    if (match.Success)
                                    {
                                        string status = match.Groups[1].Value;
                                        int lessonCount = int.Parse(match.Groups[2].Value);
                                        if (status == "本日受講済")
                                        {
                                            stuinfo.finishedLessonCount = lessonCount;
                                        }
                                        else if (status == "現在予約済")
                                        {
                                            stuinfo.bookedLessonCount = lessonCount;
                                        }
                                        else if (status == "現在予約可")
                                        {
                                            stuinfo.bookableLessonCount = lessonCount;
                                        }
                                    }
                                }
                            }

                        }
                        else if (el.InnerText.Trim().IndexOf("プラスレッスンチケット") == 0)
                        {
                            if (el.Children.Count > 1)
                            {
                                string[] lines = el.Children[1].InnerText.Split('\n');
                                if (lines.Count() > 0)
                                {
                                    // Takes the first digit run before the sheet counter on the
                                    // first line. For example, "残り3枚" sets plusLessonTicketCount
                                    // to 3.
                                    Regex re = new Regex("([0-9]+).*枚", RegexOptions.IgnoreCase);
                                    Match match = re.Match(lines[0].Trim());
                                    if (match.Success)
                                    {
                                        stuinfo.plusLessonTicketCount = int.Parse(match.Groups[1].Value);
                                    }
                                }
                            }
                        }
                    }
                }
            }

            HtmlElement memberTopElement = doc.GetElementById("member_top");
            if (memberTopElement == null)
            {
                writeLog("member_top not found in top page.");
                return stuinfo;
            }
            foreach (HtmlElement elem in memberTopElement.GetElementsByTagName("ul"))
            {
                // Each list item's first child is a link, and its trailing digits are stored as a
                // lesson id, so an href ending "/12345" adds "12345". The pattern allows zero
                // digits and so always matches, which means a link with no trailing digits adds an
                // empty id.
                if (elem.GetAttribute("className") == "book_teachers")
                {
                    foreach (HtmlElement li in elem.GetElementsByTagName("li"))
                    {
                        HtmlElement a_tag = li.Children[0];
                        string url = a_tag.GetAttribute("href").Trim();
                        Regex re = new Regex("([0-9]*)$", RegexOptions.IgnoreCase);
                        Match match = re.Match(url);
                        if (match.Success)
                        {
                            stuinfo.lessonIds.Add(match.Groups[1].Value);
                        }
                    }
                }
            }

            writeLog("parse result of top page: nick name=" + stuinfo.nickName
                         + ", current course=" + stuinfo.currentCourse
                         + ", lessons/day=" + stuinfo.lessonCountPerDay
                         + ", finished lesson=" + stuinfo.finishedLessonCount
                         + ", booked lesson=" + stuinfo.bookedLessonCount
                         + ", bookable lesson=" + stuinfo.bookableLessonCount
                         + ", Plus Lesson ticket=" + stuinfo.plusLessonTicketCount);
            return stuinfo;
        }

        public int logout()
        {
            // 0 when logged out, or when no login was found to end.
            int result = 0;
            // result is written inside the delegate and read only after EndInvoke has waited for
            // it. It is -1 when the top page fails to load and -2 when the logout page fails.
            IAsyncResult invokeResult = BeginInvoke(new Action(() =>
            {
                lock (browserSync)
                {
                    // isLogin has already loaded and parsed the top page. The page is loaded again
                    // below so that parseTopPage reads the current document for the logout link.
                    if (isLogin())
                    {
                        if (!NavigateAndWait(topUrl))
                        {
                            writeLog("navigation fail: http://eikaiwa.dmm.com/");
                            result = -1;
                            return;
                        }
                        StudentInfo stuinfo = parseTopPage();
                        // A missing or empty logout link skips navigation and leaves result at 0.
                        if (stuinfo.logoutUrl != null && stuinfo.logoutUrl.Length > 0)
                        {
                            if (!NavigateAndWait(stuinfo.logoutUrl))
                            {
                                result = -2;
                            }
                        }
                    }
                }
                return;
            }));
            EndInvoke(invokeResult);
            return result;
        }


        public int login(string id, string pw)
        {
            // Codes from doLogin: 0 means logged in now and 1 means already logged in. -1 means
            // empty credentials, a failed top page or no login link. -2 means no form. -3 means a
            // failed login page or no submit input. -4 means the page reached after submitting
            // does not parse as logged in.
            int result = -1;
            IAsyncResult invokeResult = BeginInvoke(new Action(() =>
            {
                lock (browserSync)
                {
                    result = doLogin(id, pw);
                }
                return;
            }));
            EndInvoke(invokeResult);
            return result;
        }
        private int doLogin(string id, string pw)
        {
            // Empty credentials are rejected before any navigation.
            if (id.Length == 0 || pw.Length == 0)
            {
                return -1;
            }
            writeLog("start to login");
            if (isLogin())
            {
                writeLog("already logged in. login process not needed.");
                return 1;
            }

            if (!NavigateAndWait(topUrl))
            {
                writeLog("navigation fail: http://eikaiwa.dmm.com/");
                return -1;
            }
            QuickBookerOperationLog.writeDownloadFile(DocumentText, "topPage_forLogin.html");
            HtmlDocument document = Document;
            string loginUrl = "";
            // Searches every anchor for one whose text, with CRLF pairs removed, equals the login
            // label exactly. The first match wins, and anchors with an empty href or text are
            // skipped.
            foreach (HtmlElement a in document.GetElementsByTagName("A"))
            {
                string href = a.GetAttribute("href");
                string text = a.InnerText;
                if (!string.IsNullOrEmpty(href) && !string.IsNullOrEmpty(text))
                {
                    text = text.Replace("\r\n", "");
                    if (text == "ログイン")
                    {
                        loginUrl = href;
                        break;
                    }
                }
            }
            if (loginUrl.Length == 0)
            {
                writeLog("login URL not found.");
                return -1;
            }
            writeLog("login URL: " + loginUrl);
            if (!NavigateAndWait(loginUrl))
            {
                return -3;
            }
            QuickBookerOperationLog.writeDownloadFile(DocumentText, "loginPage.html");

            // The login page's own document, not the top page's read above.
            HtmlElementCollection forms = Document.GetElementsByTagName("FORM");
            if (forms.Count == 0)
            {
                writeLog("login Form not found.");
                return -2;
            }
            // Only the first form on the login page is filled in.
            HtmlElement loginForm = forms[0];
            HtmlElement submitButton = null;
            foreach (HtmlElement input in loginForm.GetElementsByTagName("input"))
            {
                // Inputs are matched by their name attribute. The id and password get the given
                // values, and the three save and auto-login options are set to "1".
                switch (input.GetAttribute("name"))
                {
                    case "login_id":
                        input.SetAttribute("value", id);
                        break;
                    case "password":
                        input.SetAttribute("value", pw);
                        break;
                    case "save_login_id":
                        input.SetAttribute("value", "1");
                        break;
                    case "save_password":
                        input.SetAttribute("value", "1");
                        break;
                    case "use_auto_login":
                        input.SetAttribute("value", "1");
                        break;
                }
                // There is no break, so the last submit-type input in the form is the one clicked.
                if (input.GetAttribute("type") == "submit")
                {
                    submitButton = input;
                }
            }
            if (submitButton == null)
            {
                writeLog("submit button in login Form not found.");
                return -3;
            }
            // The click starts a navigation outside NavigateAndWait, so waitForCompletion waits
            // for it. Parsing then runs on whatever document is loaded at that point.
            submitButton.InvokeMember("click");
            waitForCompletion();
            QuickBookerOperationLog.writeDownloadFile(DocumentText, "redirectPage_afterLogin.html");

            // Success is judged by parsing the page the click led to as if it were the top page.
            if (!parseTopPage().isValid())
            {
                writeLog("fail to login. (fail to parse redirected top page)");
                return -4;
            }

            writeLog("Success to login");
            return 0;
        }

        public int book(int teacherId, DateTime lessonTime)
        {
            // Codes from doBook: 1 means booked and confirmed. 0 means the slot was not found or
            // the confirmation page was unclear. -1 means not logged in, a slot that is not
            // bookable, a missing confirm button, or an error message. -2 means the teacher page
            // failed to load.
            IAsyncResult o = BeginInvoke(new Func<int>(() =>
            {
                int res = -1;
                lock (browserSync)
                {
                    res = doBook(teacherId, lessonTime);
                }
                return res;
            }));
            return (int)EndInvoke(o);
        }

        private int doBook(int teacherId, DateTime lessonTime)
        {
            writeLog("start to book: teacher ID=" + teacherId.ToString()
                      + ", lesson time=" + lessonTime.ToString("MM/dd HH:mm"));
            // The login check loads the top page before the schedule page is requested.
            if (!isLogin())
            {
                writeLog("login needed for booking lesson");
                return -1;
            }
            // The day headings are parsed as dates with Japanese culture rules.
            System.Globalization.CultureInfo jpCulture = new System.Globalization.CultureInfo("ja-JP");
            DateTime lessonDate = DateTime.MinValue;
            string url = TEACHER_SCHEDULE_URL_PREFIX + teacherId.ToString() + "/";
            if (!NavigateAndWait(url))
            {
                return -2;
            }

            QuickBookerOperationLog.writeDownloadFile(DocumentText, "teacherPage_forBook.html");

            // The schedule grid is a div of class "schedules-list". Its "oneday" children each
            // hold a "date" cell and slot cells, and the "time" row and any other class are
            // skipped.
            foreach (HtmlElement elem in Document.GetElementsByTagName("DIV"))
            {
                if (elem.GetAttribute("className") == "schedules-list")
                {
                    foreach (HtmlElement el in elem.Children)
                    {
                        if (el.GetAttribute("className") == "time")
                        {
                            continue;  //skip row of schedule-time
                        }
                        if (el.GetAttribute("className") != "oneday")
                        {
                            continue;
                        }
                        foreach (HtmlElement el2 in el.Children)
                        {
                            if (el2.GetAttribute("className") == "date")
                            {
                                // lessonDate carries over to the slot cells that follow it. A slot
                                // seen before any date cell is combined with DateTime.MinValue.
                                lessonDate = DateTime.Parse(el2.InnerText, jpCulture, System.Globalization.DateTimeStyles.AssumeLocal);
                            }
                            else
                            {
                                // Splitting a slot's class name on '-' gives the hour and minute
                                // in parts 1 and 2. For example, "x-18-30" yields 18:30, added to
                                // the day's date. A name with fewer than three parts, or
                                // non-numeric parts, is skipped.
                                string[] classID = el2.GetAttribute("className").Split('-');
                                int hour, min;
                                if (classID.Count() > 2
                                    && int.TryParse(classID[1], out hour)
                                    && int.TryParse(classID[2], out min))
                                {
                                    TimeSpan ts = new TimeSpan(hour, min, 0);
                                    // This is exact DateTime equality, so lessonTime must have the
                                    // same date, hour and minute and zero seconds to match.
                                    if (lessonTime == lessonDate + ts)
                                    {
                                        // The cell text must equal the bookable label exactly. Any
                                        // other state ends the whole search with -1.
                                        if (el2.InnerText != "予約可")
                                        {
                                            writeLog("target less is not bookable");
                                            return -1;
                                        }
                                        writeLog("try to book target lesson");
                                        // The slot cell's first child is clicked to open the
                                        // booking page, and confirmBooking then handles that page.
                                        el2.Children[0].InvokeMember("click");
                                        waitForCompletion();
                                        QuickBookerOperationLog.writeDownloadFile(DocumentText, "bookingPage.html");
                                        return confirmBooking();
                                    }
                                }
                            }
                        }
                    }
                }
            }
            // Reaching this point means no slot cell matched lessonTime.
            return 0;
        }

        /// <summary>
        /// Clicks the first button whose type is "submit", compared case-insensitively, and then
        /// reads the result page. It returns 1 when the first H1 under "content" is the completion
        /// title and some div holds the completion message. It returns -1 when there is no such
        /// button, or when the body holds the error text. The error text is only checked when an H1
        /// exists and is not the completion title. Every other outcome returns 0.
        /// </summary>
        int confirmBooking()
        {
            HtmlElement confirmButton = null;
            foreach (HtmlElement elem in Document.GetElementsByTagName("button"))
            {
                if (string.Compare(elem.GetAttribute("type"), "submit", true) == 0)
                {
                    confirmButton = elem;
                    break;
                }
            }
            if (confirmButton == null)
            {
                writeLog("Confirm button in confirm page not found.");
                return -1;
            }


            writeLog("try to confirm target lesson");
            confirmButton.InvokeMember("click");
            waitForCompletion();
            QuickBookerOperationLog.writeDownloadFile(DocumentText, "bookingConfirmPage.html");

            // The result is read from the "content" element of the page the confirm click led to.
            HtmlElement docBody = Document.GetElementById("content");
            HtmlElementCollection h1Elements = docBody.GetElementsByTagName("H1");
            if (h1Elements.Count > 0)
            {
                if (h1Elements[0].InnerText.Trim().CompareTo("レッスン予約完了") == 0)
                {
                    foreach (HtmlElement div in docBody.GetElementsByTagName("DIV"))
                    {
                        if (div.InnerText.IndexOf("英会話レッスン予約が完了しました") != -1)
                        {
                            writeLog("Success  to book and confirm target lesson");
                            return 1;
                        }
                    }
                }
                else if (docBody.InnerText.IndexOf("予約時にエラーが発生しました") != -1)
                {
                    writeLog("Fail to book and confirm target lesson");
                    return -1;
                }
            }

            writeLog("unknown status to book and confirm target lesson");
            return 0;
        }

        public string cookieTest(string cookie)
        {
            cookie = "";
            this.NavigateAndWait("http://cookie-test.example/test.php");
            return cookie;
        }

        /// <summary>
        /// Imports from WinINet, whose cookie store is the one the browser control uses.
        /// </summary>
        [System.Runtime.InteropServices.DllImport("wininet.dll", SetLastError = true, CharSet = System.Runtime.InteropServices.CharSet.Auto)]
        public static extern bool InternetSetCookie(string lpszUrlName, string lpszCookieName, string lpszCookieData);

        [System.Runtime.InteropServices.DllImport("wininet.dll", SetLastError = true)]
        public static extern bool InternetGetCookie(string lpszUrl, string lpszCookieName, System.Text.StringBuilder lpszCookieData, ref int lpdwSize);

        [System.Runtime.InteropServices.DllImport("wininet.dll", SetLastError = true)]
        public static extern bool InternetGetCookieEx(string url, string cookieName, System.Text.StringBuilder cookieData, ref int size, Int32 flags, IntPtr pReserved);

        /// <summary>
        /// Each query is called twice: first with a null buffer so datasize receives the required
        /// size, then with a buffer of that capacity. The result holds the cookies from the plain
        /// query that are missing from the third-party-flagged query, trimmed and joined with "; ".
        /// For example, plain "a=1; b=2" and flagged "b=2" give "a=1".
        /// </summary>
        public static string RetrieveIECookies(string url)
        {
            int datasize = 0;
            InternetGetCookie(url, null, null, ref datasize);
            StringBuilder cookieData = new StringBuilder(datasize);
            InternetGetCookie(url, null, cookieData, ref datasize);

            string[] cookies1 = cookieData.ToString().Split(';');
            for (int i = 0; i < cookies1.Length; ++i)
            {
                cookies1[i] = cookies1[i].Trim();
            }

            InternetGetCookieEx(url, null, null, ref datasize, QuickBuilderWebBrowser.INTERNET_COOKIE_THIRD_PARTY, IntPtr.Zero);
            StringBuilder cookieData2 = new StringBuilder(datasize);
            InternetGetCookieEx(url, null, cookieData2, ref datasize, QuickBuilderWebBrowser.INTERNET_COOKIE_THIRD_PARTY, IntPtr.Zero);

            string[] cookies2 = cookieData2.ToString().Split(';');
            for (int i = 0; i < cookies2.Length; ++i)
            {
                cookies2[i] = cookies2[i].Trim();
            }

            List<string> cookies3 = new List<string>();
            foreach (string a in cookies1)
            {
                bool fIncluded = false;
                foreach (string b in cookies2)
                {
                    if (a == b)
                    {
                        fIncluded = true;
                        break;
                    }
                }
                if (!fIncluded)
                {
                    cookies3.Add(a);
                }
            }

            return string.Join("; ", cookies3);
        }
    }
}
