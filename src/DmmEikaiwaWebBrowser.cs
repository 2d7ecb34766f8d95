/*
 * Drives a hidden WinForms web browser through a lesson site's pages to log in, log out, read the
 * student's status from the top page and book a lesson for a given teacher and time. Public
 * methods push NaviRequest objects onto a stack and call proceed. proceed either parses the page
 * already shown, when its URL equals the top request's nextUrl, or navigates there.
 * OnDocumentCompleted accepts a loaded page and calls parse, which acts on the top request's
 * naviStat: it moves to the next state and URL, clicks a form button, or ends with finish or
 * abort. A step may push a login request over the current one; finish pops the top request and
 * resumes the one below, while abort fails and clears them all. New operations are refused while
 * the stack is non-empty, and each navigation is watched by a timeout task.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Windows.Forms;
using System.Threading.Tasks;
using System.Threading;
using System.Globalization;
using System.Data.SQLite;

namespace quickBooker
{
    /// <summary>
    /// Holds the login account, the last parsed student info and the stack of pending navigation
    /// requests, so one instance serves one account and one operation at a time.
    /// </summary>
    class DmmEikaiwaWebBrowser : NonDispBrowser
    {
        /// <summary>
        /// Start page for the login, logout and status flows, and the page OnDocumentCompleted
        /// compares exactly to spot a redirect back after a login or logout form.
        /// </summary>
        private const string topUrl = "http://eikaiwa.dmm.com/";
        const string TEACHER_SEARCH_URL_PREFIX = @"http://eikaiwa.dmm.com/list/";
        /// <summary>
        /// A BookLesson request appends the teacher id and a slash to this prefix to get the
        /// teacher's schedule page.
        /// </summary>
        const string TEACHER_SCHEDULE_URL_PREFIX = @"http://eikaiwa.dmm.com/teacher/index/";
        /// <summary>
        /// parseTeacherPage joins this prefix with a digit pattern and the teacher id; the result
        /// is only ever used as a regex, never navigated to directly.
        /// </summary>
        const string TEACHER_BOOK_URL_PREFIX = @"http://eikaiwa.dmm.com/book/index/";
        /// <summary>
        /// Used as a regex by OnDocumentCompleted, and IsMatch finds it anywhere in the URL, so any
        /// booked page under this prefix completes the BookConfirm step.
        /// </summary>
        const string TEACHER_BOOKED_URL_PREFIX = @"http://eikaiwa.dmm.com/book/book/";
        /// <summary>
        /// Loaded first so the later request for the top page is a real fetch; otherwise proceed
        /// would see the top page already shown and parse it without reloading.
        /// </summary>
        const string CLEAR_CURRENT_DOCUMENT_URL = @"about:blank";
        /// <summary>
        /// Limit used both by the per-navigation watcher in prepareNavigate and by the wait for
        /// script activity on the login page.
        /// </summary>
        const int NAVIGATION_TIMEOUT_SECOND = 10;
        /// <summary>
        /// Serialises parse calls that are marshalled onto the UI thread from proceed and from the
        /// login-page wait task.
        /// </summary>
        object browserSync = new object();
        private string loginId;
        private string password;
        /// <summary>
        /// Replaced by every parseTopPage call, including failed ones, so it may hold an invalid
        /// StudentInfo after a failed parse; it is null until the first parse.
        /// </summary>
        private StudentInfo studentInfo;
        /// <summary>
        /// Set only when a parsed top page proves valid.
        /// </summary>
        private DateTime studentInfoUpdateTime;
        /// <summary>
        /// The top entry is the active request. A login needed on the way is pushed above the
        /// caller's request, and finish resumes the caller once the login pops.
        /// </summary>
        private Stack<NaviRequest> naviReqStack;
        /// <summary>
        /// Event for the navigation now in flight; OnDocumentCompleted sets it and its watcher task
        /// clears the field back to null.
        /// </summary>
        private ManualResetEvent documentCompleteEvent;

        /// <summary>
        /// Only stores the account and creates an empty stack; nothing is fetched until update,
        /// logout, checkAccount or book is called.
        /// </summary>
        public DmmEikaiwaWebBrowser(string id, string pw)
        {
            this.loginId = id;
            this.password = pw;
            this.studentInfo = null;
            this.naviReqStack = new Stack<NaviRequest>();
        }

        /// <summary>
        /// One step-by-step browser operation: its kind, its arguments, the URL (or URL pattern)
        /// expected next and where the step machine stands.
        /// </summary>
        private class NaviRequest
        {
            public enum RequestType
            {
                Login,
                UpdateUserStatus,
                BookLesson,
                CancelLesson,
                Logout,
                CheckAccount,
                MakeSureToLogin
            }
            /// <summary>
            /// parse switches on this value. Ready is the default, and CancelLesson and
            /// CheckAccount requests stay in it, so parse does nothing for them.
            /// </summary>
            public enum NaviStatus
            {
                Ready = 0,
                Invalid = -1,
                LoginGetUrl = 1,
                LoginOpenForm,
                LoginSendForm,
                LogoutGetUrl,
                LogoutRequest,
                MakeSureToLoginPrepare,
                MakeSureToLoginCheck,
                StatusUpdateClearDocument,
                StatusUpdateGetPage,
                BookOpenTeacherPage,
                BookRequest,
                BookConfirm,
            }

            public RequestType type;
            /// <summary>
            /// Only BookLesson reads it: index 0 must be the teacher id as a boxed int and index 1
            /// the lesson time as a DateTime.
            /// </summary>
            public object[] parameter;
            /// <summary>
            /// Compared exactly with the browser's URL in proceed, and used as a case-insensitive
            /// regex pattern in OnDocumentCompleted, so an unescaped fragment such as a digit class
            /// is read as a pattern.
            /// </summary>
            public string nextUrl;
            public NaviStatus naviStat;
            /// <summary>
            /// Called with 0 by finish or with -1 by abort, on the UI thread.
            /// </summary>
            public QuickBookerContext.onBrowserOperationComplete callback;

            /// <summary>
            /// Leaves every field at its default: no type, no URL and status Ready.
            /// </summary>
            public NaviRequest()
            {

            }
            public NaviRequest(RequestType t)
            {
                this.parameter = null;
                init(t);
            }
            public NaviRequest(RequestType t, object[] p)
            {
                this.parameter = p;
                init(t);
            }
            public NaviRequest(RequestType t, object[] p, QuickBookerContext.onBrowserOperationComplete cb)
            {
                this.parameter = p;
                this.callback = cb;
                init(t);
            }
            /// <summary>
            /// Sets the first state and the first URL for each request kind; kinds with an empty
            /// case keep a null nextUrl.
            /// </summary>
            private void init(RequestType t)
            {
                this.type = t;
                switch (t)
                {
                    case RequestType.Login:
                        this.naviStat = NaviStatus.LoginGetUrl;
                        this.nextUrl = DmmEikaiwaWebBrowser.topUrl;
                        break;

                    case RequestType.Logout:
                        this.naviStat = NaviStatus.LogoutGetUrl;
                        this.nextUrl = DmmEikaiwaWebBrowser.topUrl;
                        break;

                    case RequestType.UpdateUserStatus:
                        this.naviStat = NaviStatus.StatusUpdateClearDocument;
                        this.nextUrl = DmmEikaiwaWebBrowser.CLEAR_CURRENT_DOCUMENT_URL;
                        break;
                    case RequestType.BookLesson:
                        this.naviStat = NaviStatus.BookOpenTeacherPage;
                        // Casts the boxed id, so a BookLesson request built without parameters, or
                        // with a non-int first parameter, throws here.
                        int teacherId = (int)this.parameter[0];
                        this.nextUrl = DmmEikaiwaWebBrowser.TEACHER_SCHEDULE_URL_PREFIX + teacherId.ToString() + "/";
                        break;

                    case RequestType.CancelLesson:
                        break;

                    case RequestType.CheckAccount:
                        break;

                    case RequestType.MakeSureToLogin:
                        this.naviStat = NaviStatus.MakeSureToLoginPrepare;
                        this.nextUrl = DmmEikaiwaWebBrowser.CLEAR_CURRENT_DOCUMENT_URL;
                        break;

                    default:
                        break;
                }
            }
            /// <summary>
            /// Builds a single log line with the type, each parameter's ToString, nextUrl, state
            /// and callback, writing "null" for an absent parameter array or URL.
            /// </summary>
            public string getRequestInfo()
            {
                var info = "NaviRequest: ";
                info += this.type.ToString();
                if (this.parameter != null)
                {
                    info += ", parameter (";
                    foreach (var p in this.parameter)
                    {
                        info += p.ToString() + "; ";
                    }
                    info += "), ";
                }
                else
                {
                    info += ", parameter=null";
                }
                info += ", nextUrl=" + (this.nextUrl != null ? this.nextUrl : "null");
                info += ", ";
                info += this.naviStat.ToString();
                info += ", ";
                info += "callback=" + (this.callback != null ? this.callback.ToString() : null);
                return info;
            }
        };
        /// <summary>
        /// Returns the top request without removing it, or null when no operation is running.
        /// </summary>
        private NaviRequest getCurrentRequest()
        {
            if (naviReqStack.Count == 0)
                return null;
            return naviReqStack.Peek();
        }
        /// <summary>
        /// Prefixes each message so these entries can be told apart in the shared operation log.
        /// </summary>
        private void writeLog(string msg)
        {
            QuickBookerOperationLog.write("bgBrowser: " + msg);
        }
        /// <summary>
        /// Written on the UI thread by OnNavigating and polled by the login-page wait task on a
        /// pool thread.
        /// </summary>
        private DateTime lastJavascriptLoadTime;

        /// <summary>
        /// Decides whether a finished page is the one the top request waits for; pages that fit
        /// none of the three branches are ignored, and the watcher's timeout then aborts the
        /// request.
        /// </summary>
        protected override void OnDocumentCompleted(WebBrowserDocumentCompletedEventArgs e)
        {
            base.OnDocumentCompleted(e);
            NaviRequest req = getCurrentRequest();
            if (req == null)
                return;

            // Built before matching so the logout and login patterns below can test the expected
            // URL.
            var nextUri = new Uri(req.nextUrl);

            // Regex match, not equality: nextUrl may carry a pattern fragment, and a match
            // anywhere in the loaded URL is enough.
            if (Regex.IsMatch(e.Url.OriginalString, req.nextUrl, RegexOptions.IgnoreCase))
            {
                writeLog("requested document fetched: " + (e.Url.ToString()));
                this.documentCompleteEvent.Set();
                // parse runs here on the UI thread without taking browserSync, unlike the
                // marshalled calls.
                this.parse();
            }

            else if (e.Url.OriginalString.CompareTo(DmmEikaiwaWebBrowser.topUrl) == 0)
            {
                if (Regex.IsMatch(nextUri.OriginalString, @"https\:\/\/www\.dmm\.com\/.*\/logout\/.*", RegexOptions.IgnoreCase) ||
                    Regex.IsMatch(nextUri.OriginalString, @"https\:\/\/www\.dmm\.com\/.*\/login\/.*", RegexOptions.IgnoreCase))
                {
                    writeLog("requested document fetched: " + (e.Url.ToString()));
                    this.documentCompleteEvent.Set();
                    this.parse();
                }
            }

            else if (e.Url.Host == "accounts.dmm.com")
            {
                // A non-login request was redirected to log in: a Login request starting at
                // LoginOpenForm is pushed over it, so parse fills the form now and finish later
                // resumes the interrupted request.
                if (req.type != NaviRequest.RequestType.Login)
                {
                    writeLog("redirected to login page: " + e.Url.ToString());
                    writeLog("login sequence started");
                    var loginRequest = new NaviRequest(NaviRequest.RequestType.Login);
                    loginRequest.naviStat = NaviRequest.NaviStatus.LoginOpenForm;
                    naviReqStack.Push(loginRequest);
                }

                writeLog("login page fetched: " + (e.Url.ToString()));
                // Ends the watcher for this navigation, because the rest of the wait is timed by
                // the task below.
                this.documentCompleteEvent.Set();

                // MinValue marks that no navigation has been seen yet. OnNavigating overwrites it.
                // The task below waits for the first navigation, then for 3 quiet seconds with no
                // further navigation, before the form is filled in. When no navigation comes
                // within NAVIGATION_TIMEOUT_SECOND seconds, the request stack is aborted.
                lastJavascriptLoadTime = DateTime.MinValue;

                // Runs on a pool thread so the UI thread keeps handling the script-driven
                // navigations being waited for.
                var javascriptLoadAwaitTask = Task.Run(() =>
                {
                    writeLog("Wait for stating javascript execution : " + e.Url.ToString());
                    DateTime waitStartTime = DateTime.Now;
                    while (lastJavascriptLoadTime == DateTime.MinValue
                        && DateTime.Now - waitStartTime < TimeSpan.FromSeconds(NAVIGATION_TIMEOUT_SECOND)) Thread.Sleep(1);
                    if (lastJavascriptLoadTime == DateTime.MinValue)
                    {
                        writeLog("Navigation Timeout");
                        this.abort();
                        return;
                    }

                    writeLog("Javascript execution started : " + e.Url.ToString());
                    while (DateTime.Now - lastJavascriptLoadTime < TimeSpan.FromSeconds(3)) Thread.Sleep(1);

                    writeLog("After javascript execution, login process will proceed : " + e.Url.ToString());
                    // Invoke blocks this task until parse has run on the UI thread.
                    this.Invoke(new MethodInvoker(
                        delegate()
                        {
                            lock (browserSync)
                            {
                                this.parse();
                            }
                        }
                    ));
                });
            }
        }

        /// <summary>
        /// Every navigation, including the ones page scripts start, moves the quiet period forward,
        /// so the login form is only touched 3 seconds after the last one.
        /// </summary>
        protected override void OnNavigating(WebBrowserNavigatingEventArgs e)
        {
            base.OnNavigating(e);
            lastJavascriptLoadTime = DateTime.Now;
            writeLog("lastJavascriptLoadTime updated to " + lastJavascriptLoadTime.ToString());
        }
        /// <summary>
        /// Must be called before each navigation or form click whose result OnDocumentCompleted is
        /// to accept, because that handler sets the event this creates.
        /// </summary>
        private void prepareNavigate()
        {
            DateTime navigationStartTime = DateTime.Now;
            // The watcher keeps its own event, so a later navigation's event is neither waited on
            // nor cleared by it.
            ManualResetEvent completeEvent = new ManualResetEvent(false);
            this.documentCompleteEvent = completeEvent;

            // Watches the current navigation. It checks once a second and aborts the whole request
            // stack once more than NAVIGATION_TIMEOUT_SECOND seconds pass without
            // documentCompleteEvent being set, so the abort lands between about 10 and 11 seconds.
            Task.Run(() =>
            {
                TimeSpan span = new TimeSpan(/*hour*/0, /*minute*/0,/*second*/DmmEikaiwaWebBrowser.NAVIGATION_TIMEOUT_SECOND);
                while (completeEvent.WaitOne(1000) == false)
                {
                    // Example: a navigation starting at 0 s is checked at about 1, 2, ... 10 and
                    // 11 s; at 11 s the elapsed time exceeds 10 s and abort runs.
                    if ((DateTime.Now - navigationStartTime) > span)
                    {
                        writeLog("Navigation Timeout");
                        this.abort();
                        break;
                    }
                }
                // Clears the field only while it still holds this watcher's event, so a newer
                // navigation's event is left in place.
                Interlocked.CompareExchange(ref documentCompleteEvent, null, completeEvent);
                return true;
            });
        }
        /// <summary>
        /// Starts the watcher, then issues Navigate on the UI thread under browserSync; EndInvoke
        /// waits until that delegate has run.
        /// </summary>
        private void navigate(string targetUrl)
        {
            this.prepareNavigate();
            var asyncResult = this.BeginInvoke(new MethodInvoker(
                delegate ()
                {
                    lock (this.browserSync)
                    {
                        writeLog("Navigate to: " + targetUrl);
                        this.Navigate(targetUrl);
                    }
                }
            ));
            this.EndInvoke(asyncResult);

        }
        /// <summary>
        /// A non-empty stack means an operation is running, even when it only waits for a page.
        /// </summary>
        private bool isRequestProcessing()
        {
            return naviReqStack.Count > 0;
        }

        /// <summary>
        /// Returns -1 and changes nothing while another operation runs; otherwise pushes the
        /// request, starts it and returns 0. Completion is reported only through the callback.
        /// </summary>
        private int initiate(NaviRequest.RequestType type, Object[] param = null, QuickBookerContext.onBrowserOperationComplete callback = null)
        {
            if (this.isRequestProcessing())
            {
                writeLog("now the other request processing, fail to initiate new reuest: " + type.ToString());
                return -1;
            }

            NaviRequest r = new NaviRequest(type, param, callback);
            writeLog("request initiate: " + r.getRequestInfo());
            naviReqStack.Push(r);
            this.proceed();

            return 0;
        }
        /// <summary>
        /// Moves the top request forward. When the browser already shows nextUrl exactly, parse
        /// runs at once, since no DocumentCompleted would come for a page that is not reloaded.
        /// </summary>
        private void proceed()
        {
            // Assumes a non-empty stack; every caller pushes or checks first.
            NaviRequest req = this.getCurrentRequest();
            writeLog("request proceed: " + req.getRequestInfo());
            /* if document already fetched*/
            if (this.Url != null && this.Url.ToString() == req.nextUrl)
            {
                writeLog("Document already fetched going to parse");
                this.Invoke(new MethodInvoker(
                    delegate()
                    {
                        lock (browserSync)
                        {
                            this.parse();
                        }
                    }
                ));
                return;
            }
            /* else, get document first */
            writeLog("going to fetch document");
            this.navigate(req.nextUrl);
        }
        /// <summary>
        /// Reports failure to every request on the stack and clears it, so the browser is free for
        /// a new operation. Peek needs at least one request on the stack.
        /// </summary>
        private void abort()
        {
            NaviRequest req = this.naviReqStack.Peek();
            writeLog("request abort: " + req.getRequestInfo());

            /* do callback */
            // Every request on the stack hears of the failure, so when a login pushed above a
            // caller's request fails, that caller's callback is called too.
            foreach (NaviRequest r in this.naviReqStack.ToArray())
            {
                if (r.callback != null)
                {
                    IAsyncResult aresult = this.BeginInvoke(new Action(() => r.callback(-1)));
                    this.EndInvoke(aresult);
                }
            }

            // Cleared only after the callbacks have run, because each callback is awaited through
            // EndInvoke.
            this.naviReqStack.Clear();
        }
        /// <summary>
        /// Pops the completed request, reports success to it, then continues with the request below
        /// it. For example, after a pushed login completes, an interrupted UpdateUserStatus request
        /// resumes.
        /// </summary>
        private void finish()
        {
            NaviRequest req = this.naviReqStack.Pop();
            writeLog("request finished: " + req.getRequestInfo());

            /* do callback */
            if (req.callback != null)
            {
                IAsyncResult aresult = this.BeginInvoke(new Action(() => req.callback(0)));
                this.EndInvoke(aresult);
            }
            if (this.naviReqStack.Count > 0)
            {
                /* check next request */
                this.proceed();
            }
        }
        /// <summary>
        /// Step machine for the top request: each case reads the shown page, then sets the next
        /// state and URL and calls proceed, clicks a button after prepareNavigate, or ends with
        /// finish or abort.
        /// </summary>
        private void parse()
        {
            NaviRequest req = this.getCurrentRequest();
            writeLog("parsing for request: " + req.getRequestInfo());
            switch (req.naviStat)
            {
                // After the blank page, the top page is requested, so the status is read from a
                // fresh fetch.
                case NaviRequest.NaviStatus.StatusUpdateClearDocument:
                    req.naviStat = NaviRequest.NaviStatus.StatusUpdateGetPage;
                    req.nextUrl = DmmEikaiwaWebBrowser.topUrl;
                    proceed();
                    break;

                case NaviRequest.NaviStatus.StatusUpdateGetPage:
                    this.studentInfo = this.parseTopPage();
                    // A page without valid data is taken as signed out: a Login request is pushed,
                    // and when it finishes, finish pops it and proceed resumes this request at
                    // StatusUpdateGetPage.
                    if (this.studentInfo.isValid())
                    {
                        writeLog("Successfully parse top page");
                        this.studentInfoUpdateTime = DateTime.Now;
                        this.finish();
                    }
                    else
                    {
                        writeLog("fail to parse top page. So retry after login");
                        var loginReq = new NaviRequest(NaviRequest.RequestType.Login);
                        this.naviReqStack.Push(loginReq);
                        this.proceed();
                    }
                    break;

                // Login starts from the top page: its login link gives the next URL, and the form
                // is handled at LoginOpenForm.
                case NaviRequest.NaviStatus.LoginGetUrl:
                    var loginUrl = this.getLoginUrl();
                    if (loginUrl.Length == 0)
                    {
                        writeLog("fail to get login URL");
                        this.abort();
                    }
                    else
                    {
                        req.naviStat = NaviRequest.NaviStatus.LoginOpenForm;
                        req.nextUrl = loginUrl;
                        writeLog("success to get login URL, and proceed to login");
                        this.proceed();
                    }
                    break;

                case NaviRequest.NaviStatus.LoginOpenForm:
                    // login sets the state to LoginSendForm and clicks submit itself, so on
                    // success nothing more happens here until the next page arrives.
                    var loginResult = login();
                    if (loginResult != 0)
                    {
                        writeLog("fail to subbmit login form");
                        this.abort();
                    }
                    break;

                // The page after the form is submitted must parse as a valid top page, or the
                // login counts as failed.
                case NaviRequest.NaviStatus.LoginSendForm:
                    this.studentInfo = parseTopPage();
                    if (this.studentInfo.isValid())
                    {
                        writeLog("succss to parse top page and finished to get student info");
                        this.studentInfoUpdateTime = DateTime.Now;
                        this.finish();
                    }
                    else
                    {
                        writeLog("fail to parse top page, could not get student info");
                        this.abort();
                    }

                    break;

                case NaviRequest.NaviStatus.LogoutGetUrl:
                    this.studentInfo = parseTopPage();
                    // No logout link on the top page counts as already logged out, and finish runs
                    // at once.
                    if (this.studentInfo.logoutUrl == null || this.studentInfo.logoutUrl.Length == 0)
                    {
                        writeLog("already logged out");
                        this.finish();
                    }
                    else
                    {
                        req.naviStat = NaviRequest.NaviStatus.LogoutRequest;
                        req.nextUrl = this.studentInfo.logoutUrl;
                        writeLog("success to get logout url, and proceed to logout");
                        this.proceed();
                    }

                    break;

                case NaviRequest.NaviStatus.LogoutRequest:
                    this.studentInfo = parseTopPage();
                    // Logout succeeds when the page loaded afterwards no longer parses as a
                    // signed-in top page.
                    if (!this.studentInfo.isValid())
                    {
                        writeLog("success to logout");
                        this.finish();
                    }
                    else
                    {
                        writeLog("fail to logout");
                        this.abort();
                    }

                    break;

                // On success parseTeacherPage has already clicked the slot and set BookRequest, so
                // this case only logs.
                case NaviRequest.NaviStatus.BookOpenTeacherPage:
                    var bookResult = parseTeacherPage();
                    if (bookResult != 0)
                    {
                        writeLog("fail to parse teacher page to get book");
                        this.abort();
                    }
                    else
                    {
                        writeLog("success to parse teacher page, and proceed to book");
                    }
                    break;

                case NaviRequest.NaviStatus.BookRequest:
                    var confirmResult = parseBookForm();
                    if (confirmResult != 0)
                    {
                        writeLog("fail to parse book form, abort to book");
                        this.abort();
                    }
                    break;

                // Only a page that parseBookConfirm recognises as a completed booking finishes the
                // request; both its error code and its unknown code abort.
                case NaviRequest.NaviStatus.BookConfirm:
                    var finishResult = this.parseBookConfirm();
                    if(finishResult != 0)
                    {
                        writeLog("fail to parse book confirmation page");
                        this.abort();
                    }
                    else
                    {
                        writeLog("successfully finished to book");
                        this.finish();
                    }
                    break;

                // Like the status update, loads the top page fresh after the blank page.
                case NaviRequest.NaviStatus.MakeSureToLoginPrepare:
                    req.naviStat = NaviRequest.NaviStatus.MakeSureToLoginCheck;
                    req.nextUrl = DmmEikaiwaWebBrowser.topUrl;
                    this.proceed();
                    break;

                // Signed in: finish pops this request and the BookLesson request beneath it
                // starts.
                case NaviRequest.NaviStatus.MakeSureToLoginCheck:
                    req.naviStat = NaviRequest.NaviStatus.MakeSureToLoginCheck;
                    this.studentInfo = parseTopPage();
                    if (this.studentInfo.isValid())
                    {
                        this.finish();
                    }
                    else
                    {
                        // Not signed in: this request becomes a Login in place. nextUrl still
                        // equals the shown top page, so proceed parses it at once to find the
                        // login link.
                        req.type = NaviRequest.RequestType.Login;
                        req.naviStat = NaviRequest.NaviStatus.LoginGetUrl;
                        this.proceed();
                    }
                    break;

                default:
                    break;
            }

        }

        /// <summary>
        /// Returns the href of the first anchor whose text, with CRLF removed, equals the login
        /// label exactly, or an empty string when there is none.
        /// </summary>
        string getLoginUrl()
        {
            /* for debug */
            QuickBookerOperationLog.writeDownloadFile(this.DocumentText, "topPage_forLogin.html");
            HtmlDocument doc = this.Document;
            string loginUrl = "";
            foreach (HtmlElement link in doc.GetElementsByTagName("A"))
            {
                string uri = link.GetAttribute("href");
                string text = link.InnerText;
                if (!string.IsNullOrEmpty(uri) && !string.IsNullOrEmpty(text))
                {
                    text = text.Replace("\r\n", "");
                    if (text == "ログイン")
                    {
                        loginUrl = uri;
                        break;
                    }
                }
            }
            if (loginUrl.Length == 0)
            {
                writeLog("login URL not found.");
                return "";
            }
            writeLog("login URL: " + loginUrl);
            return loginUrl;
        }

        /// <summary>
        /// Fills the first form on the page with the account and the keep-signed-in fields, then
        /// clicks its submit input. Returns 0 once clicked, -1 for an empty id or password, -2 when
        /// there is no form, -3 when there is no submit input.
        /// </summary>
        int login()
        {
            writeLog("start sending login form");
            QuickBookerOperationLog.writeDownloadFile(this.DocumentText, "loginPage.html");
            HtmlDocument doc = this.Document;

            // Tested before any form field is touched, so an empty account leaves the page as it
            // was.
            if (this.loginId.Length == 0 || this.password.Length == 0)
                return -1;

            HtmlElementCollection forms = doc.GetElementsByTagName("FORM");
            if (forms.Count == 0)
            {
                writeLog("login Form not found.");
                return -2;
            }

            HtmlElement loginForm = forms[0];
            QuickBookerOperationLog.writeDownloadFile(loginForm.OuterHtml, "loginForm.html");

            HtmlElement submitButton = null;

            // Fields are matched by name; every other input is left unchanged. When several submit
            // inputs exist, the last one found is kept.
            foreach (HtmlElement input in loginForm.GetElementsByTagName("input"))
            {
                switch (input.GetAttribute("name"))
                {
                    case "login_id":
                        input.SetAttribute("value", this.loginId);
                        break;
                    case "password":
                        input.SetAttribute("value", this.password);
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
                    default:
                        break;
                }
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
            writeLog("send login form");
            // The state changes before the click so the page the click produces is handled as
            // LoginSendForm.
            this.getCurrentRequest().naviStat = NaviRequest.NaviStatus.LoginSendForm;
            prepareNavigate();
            submitButton.InvokeMember("click");
            writeLog("login form was sent");
            return 0;
        }
        /// <summary>
        /// Reads the signed-in status from the shown page into a new StudentInfo. It returns what
        /// it has gathered so far as soon as an expected element is missing, so a page without the
        /// "top" element gives empty info, which the callers treat as signed out.
        /// </summary>
        StudentInfo parseTopPage()
        {
            writeLog("start parsing top page");
            var info = new StudentInfo();
            HtmlDocument doc = this.Document;
            HtmlElement topElement = doc.GetElementById("top");
            if (topElement == null)
            {
                writeLog("top not found in top page.");
                return info;
            }

            foreach (HtmlElement a in topElement.GetElementsByTagName("a"))
            {
                // Collects the href of any link whose text contains the logout label; with several
                // such links the last one wins.
                if (a.InnerText.Trim().IndexOf("ログアウト") >= 0)
                {
                    info.logoutUrl = a.GetAttribute("href");
                }
            }

            HtmlElement sideNaviElement = doc.GetElementById("side-navi");
            if (sideNaviElement == null)
            {
                writeLog("side-navi not found in top page.");
                return info;
            }

            var elements = sideNaviElement.GetElementsByTagName("div");
            if (elements.Count == 0)
            {
                writeLog("No item found in side-navi.");
                return info;
            }

            // Only the children of the first div in side-navi are read; each is matched by exact
            // class name.
            foreach (HtmlElement itemElement in elements[0].Children)
            {
                if (itemElement.GetAttribute("className") == "name")
                {
                    // The name with the honorific suffix removed and the whitespace trimmed.
                    info.nickName = itemElement.InnerText.Replace("さま", "").Trim();
                }
                else if (itemElement.GetAttribute("className") == "side-current-course")
                {
                    /* 現在ご利用中のプラン */
                    if (itemElement.InnerText.Trim().IndexOf("現在ご利用中のプラン") == 0)
                    {
                        /* HtmlElement.Child[0] */
                        if (itemElement.Children.Count > 0)
                        {
                            var courseElement = itemElement.Children[0];
                            /* HtmlElement.Child[0].Child[1] */
                            if (courseElement.Children.Count > 1)
                            {
                                // Expected as two lines: the course name, then the daily lesson
                                // count. For example, a second line holding the per-day label with
                                // 3 gives lessonCountPerDay 3; with fewer than two lines neither
                                // field is set.
                                var s = courseElement.Children[1].InnerText.Split('\n');
                                if (s.Count() >= 2)
                                {
                                    info.currentCourse = s[0].Trim();
                                    Regex reg = new Regex("毎日([0-9]+)レッスン", RegexOptions.IgnoreCase);
                                    Match match = reg.Match(s[1].Trim());
                                    if (match.Success)
                                    {
                                        info.lessonCountPerDay = int.Parse(match.Groups[1].Value);
                                    }
                                }
                            }
                        }


                        if (itemElement.Children.Count > 2)
                        {
                            var ss = itemElement.Children[2];
                            foreach (string s in ss.InnerText.Split('\n'))
                            {
                                // Group 1 is everything before the first digit and must equal a
                                // label exactly. For example, the booked label directly followed
                                // by 4 sets bookedLessonCount to 4, while a space before the digit
                                // becomes part of group 1 and no label matches.
                                Regex reg = new Regex("([^0-9]*)([0-9]+).*レッスン", RegexOptions.IgnoreCase);
                                Match match = reg.Match(s.Trim());
                                if (match.Success)
                                {
                                    var tag = match.Groups[1].Value;
                                    var value = int.Parse(match.Groups[2].Value);
                                    if (tag == "本日受講済")
                                    {
                                        info.finishedLessonCount = value;
                                    }
                                    else if (tag == "現在予約済")
                                    {
                                        info.bookedLessonCount = value;
                                    }
                                    else if (tag == "現在予約可")
                                    {
                                        info.bookableLessonCount = value;
                                    }
                                }
                            }
                        }
                    }
                    /* プラスレッスンチケット */
                    else if (itemElement.InnerText.Trim().IndexOf("プラスレッスンチケット") == 0)
                    {

                        if (itemElement.Children.Count > 1)
                        {
                            var ss = itemElement.Children[1];
                            var s = ss.InnerText.Split('\n');
                            if (s.Count() > 0)
                            {
                                // Takes the leading digits of the first line before the ticket
                                // unit; for example, 5 followed by the unit gives
                                // plusLessonTicketCount 5.
                                Regex reg = new Regex("([0-9]+).*枚", RegexOptions.IgnoreCase);
                                Match match = reg.Match(s[0].Trim());
                                if (match.Success)
                                {
                                    info.plusLessonTicketCount = int.Parse(match.Groups[1].Value);
                                }
                            }
                        }
                    }
                }
            }

            HtmlElement myTopElement = doc.GetElementById("member_top");
            if (myTopElement == null)
            {
                writeLog("member_top not found in top page.");
                return info;
            }
            foreach (HtmlElement elm in myTopElement.GetElementsByTagName("ul"))
            {
                if (elm.GetAttribute("className") == "book_teachers")
                {
                    foreach (HtmlElement li in elm.GetElementsByTagName("li"))
                    {
                        HtmlElement content = li.Children[0];
                        // The pattern can match an empty string, so it always succeeds; an href
                        // not ending in digits adds an empty id.
                        Regex reg = new Regex("([0-9]*)$", RegexOptions.IgnoreCase);
                        Match match = reg.Match(content.GetAttribute("href").Trim());
                        if (match.Success)
                        {
                            info.lessonIds.Add(match.Groups[1].Value);
                        }
                    }
                }
            }

            writeLog("parse result of top page: nick name=" + info.nickName
                + ", current course=" + info.currentCourse
                + ", lessons/day=" + info.lessonCountPerDay.ToString()
                + ", finished lesson=" + info.finishedLessonCount.ToString()
                + ", booked lesson=" + info.bookedLessonCount.ToString()
                + ", bookable lesson=" + info.bookableLessonCount.ToString()
                + ", Plus Lesson ticket=" + info.plusLessonTicketCount.ToString());
            return info;
        }

        /// <summary>
        /// Finds the slot matching the requested time in the teacher's schedule and, when it shows
        /// the bookable label, clicks it and moves to BookRequest (returns 0). Returns -1 when the
        /// slot is not bookable or not found.
        /// </summary>
        private int parseTeacherPage()
        {
            NaviRequest r = this.getCurrentRequest();
            int teacherId = (int)r.parameter[0];
            DateTime lessonTime = (DateTime)r.parameter[1];
            CultureInfo jp = new CultureInfo("ja-JP");
            DateTime date = DateTime.MinValue;

            QuickBookerOperationLog.writeDownloadFile(this.DocumentText, "teacherPage_forBook.html");

            foreach (HtmlElement elm in this.Document.GetElementsByTagName("DIV"))
            {
                if (elm.GetAttribute("className") != "schedules-list")
                    continue;
                foreach (HtmlElement oneday in elm.Children)
                {
                    if (oneday.GetAttribute("className") == "time")
                        continue;

                    if (oneday.GetAttribute("className") != "oneday")
                        continue;

                    foreach (HtmlElement hours in oneday.Children)
                    {
                        // The date cell comes before the hour cells of the same day, so date holds
                        // that day's date when the hours are read.
                        if (hours.GetAttribute("className") == "date")
                        {
                            /* date*/
                            date = DateTime.Parse(hours.InnerText, jp, DateTimeStyles.AssumeLocal);
                            continue;
                        }
                        // Hour cells carry the time in the class name. For example, a class such
                        // as x-13-30 splits into three parts and gives 13:30, which is added to
                        // the day's date; a class with fewer than three parts or non-numeric parts
                        // is skipped.
                        string[] e = hours.GetAttribute("className").Split('-');
                        int hour, min;
                        if (e.Count() > 2 && int.TryParse(e[1], out hour) && int.TryParse(e[2], out min))
                        {
                            TimeSpan ts = new TimeSpan(hour, min, 0);
                            DateTime t = date + ts;
                            // Exact DateTime equality, so the requested time must have zero
                            // seconds and the same date to match.
                            if (lessonTime == t)
                            {
                                if (hours.InnerText != "予約可")
                                {
                                    writeLog("target lesson is not bookable");
                                    return -1;
                                }

                                writeLog("try to book target lesson");

                                HtmlElement teacherLink = hours.Children[0];
                                // Built as a pattern: any numeric segment after the booking
                                // prefix, then the teacher id. For teacher 1234 it matches a URL
                                // with the prefix, some digits and then /1234/.
                                string bookingPageUrl = TEACHER_BOOK_URL_PREFIX + "[0-9]+" + "/"
                                    + teacherId.ToString() + "/";

                                r.nextUrl = bookingPageUrl;
                                r.naviStat = NaviRequest.NaviStatus.BookRequest;
                                this.prepareNavigate();
                                teacherLink.InvokeMember("click");
                                return 0;
                            }
                        }
                    }
                }
            }

            return -1;
        }
        /// <summary>
        /// Clicks the first button whose type is submit, compared without regard to case, and
        /// expects the booked page next; returns -1 when no such button exists.
        /// </summary>
        private int parseBookForm()
        {
            HtmlElement bookSubmitButton = null;
            foreach (HtmlElement button in this.Document.GetElementsByTagName("button"))
            {
                if (string.Compare(button.GetAttribute("type"), "submit", true) == 0)
                {
                    bookSubmitButton = button;
                    break;
                }
            }

            if (bookSubmitButton == null)
            {
                writeLog("Confirm button in confirm page not found.");
                return -1;
            }

            writeLog("try to confirm target lesson");
            NaviRequest r = this.getCurrentRequest();
            r.nextUrl = TEACHER_BOOKED_URL_PREFIX;
            r.naviStat = NaviRequest.NaviStatus.BookConfirm;
            this.prepareNavigate();
            bookSubmitButton.InvokeMember("click");
            return 0;
        }
        /// <summary>
        /// Returns 0 when the first H1 under "content" is the completion heading and some div there
        /// contains the completion message, -1 when the heading differs and the content shows the
        /// booking error text, and -2 otherwise, including when there is no H1.
        /// </summary>
        private int parseBookConfirm()
        {
            QuickBookerOperationLog.writeDownloadFile(this.DocumentText, "bookingConfirmPage.html");

            HtmlElement content = this.Document.GetElementById("content");
            var h1s = content.GetElementsByTagName("H1");
            if (h1s.Count > 0)
            {
                if (h1s[0].InnerText.Trim().CompareTo("レッスン予約完了") == 0)
                {

                    foreach (HtmlElement message in content.GetElementsByTagName("DIV"))
                    {
                        if (message.InnerText.IndexOf("英会話レッスン予約が完了しました") != -1)
                        {
                            writeLog("Success  to book and confirm target lesson");
                            return 0;
                        }
                    }

                }
                else if (content.InnerText.IndexOf("予約時にエラーが発生しました") != -1)
                {
                    writeLog("Fail to book and confirm target lesson");
                    return -1;
                }
            }
            writeLog("unknown status to book and confirm target lesson");
            return -2;
        }

        /// <summary>
        /// Both the id and the password must be non-null and non-empty.
        /// </summary>
        bool isValidLoginAccount()
        {
            if (this.loginId == null || this.loginId.Length <= 0)
            {
                return false;
            }
            if (this.password == null || this.password.Length <= 0)
            {
                return false;
            }
            return true;
        }
        /// <summary>
        /// Returns -10 without queuing anything when the account is incomplete; otherwise the
        /// result of initiate.
        /// </summary>
        public int update(QuickBookerContext.onBrowserOperationComplete cb)
        {
            if (!this.isValidLoginAccount())
                return -10;

            return this.initiate(NaviRequest.RequestType.UpdateUserStatus, null, cb);
        }
        /// <summary>
        /// Returns the last parsed info, which is null before any parse and may be invalid after a
        /// failed one.
        /// </summary>
        public StudentInfo getStudentInfo()
        {
            if (!this.isValidLoginAccount())
                return null;

            return this.studentInfo;
        }
        /// <summary>
        /// Starts a logout with no callback, so its outcome appears only in the log.
        /// </summary>
        public int logout()
        {
            if (!this.isValidLoginAccount())
                return -10;

            return this.initiate(NaviRequest.RequestType.Logout, null, null);
        }

        /// <summary>
        /// The Login request, which carries the callback, is pushed first and the Logout on top, so
        /// the logout runs first and the login then starts from the top page it leaves shown. The
        /// callback gets 0 once the login succeeds.
        /// </summary>
        public int checkAccount(QuickBookerContext.onBrowserOperationComplete callback)
        {
            if (this.isRequestProcessing())
            {
                writeLog("now the other request processing, fail to initiate new reuest");
                return -1;
            }

            var r = new NaviRequest(NaviRequest.RequestType.Login, null, callback);
            this.naviReqStack.Push(r);

            /* ログアウト時に来たページをチェックして不安定だったため、仕様変更。Login->Logout の順に積む */
            var r2 = new NaviRequest(NaviRequest.RequestType.Logout);
            this.naviReqStack.Push(r2);

            this.proceed();

            return 0;
        }

        /// <summary>
        /// Changes only the stored account; a request already running keeps going, and its login
        /// step reads the new values if it has not run yet.
        /// </summary>
        public void setAccount(string id, string pw)
        {
            this.loginId = id;
            this.password = pw;
        }

        /// <summary>
        /// Returns -10 for an incomplete account and -1 when busy. Otherwise MakeSureToLogin runs
        /// first on top of the stack, and when it finishes the BookLesson request beneath it opens
        /// the teacher's page; the callback is on the booking request only.
        /// </summary>
        public int book(int teacherId, DateTime lessonTime, QuickBookerContext.onBrowserOperationComplete callback)
        {
            if (!this.isValidLoginAccount())
                return -10;

            if (this.isRequestProcessing())
            {
                writeLog("now the other request processing, fail to initiate new reuest");
                return -1;
            }

            var p = new Object[] { teacherId, lessonTime };
            var r = new NaviRequest(NaviRequest.RequestType.BookLesson, p, callback);
            this.naviReqStack.Push(r);

            var r2 = new NaviRequest(NaviRequest.RequestType.MakeSureToLogin);
            this.naviReqStack.Push(r2);

            this.proceed();

            return 0;
        }
        public void browserTest()
        {
            lock (this.browserSync)
            {
                var testCallback = new QuickBookerContext.onBrowserOperationComplete((int rc) => { MessageBox.Show(rc.ToString()); });
            }
        }
    }
}
