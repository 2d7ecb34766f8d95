/*
 * Connects an HTML booking UI shown in a hosted browser to the booking engine behind
 * QuickBookerContext. The constructor creates the context and a BookingStatusChecker on it and
 * applies the current license to the page. init then starts the checker and a one-minute
 * maintenance timer. After that, the page drives everything through send (plain command words) and
 * call (a script object whose "func" property names the operation). Results reach the page as
 * return values, as script arrays built by evaluating generated code, or as later script calls
 * such as setUpdateStatus and insertTeacher. Teacher photos are downloaded into a fixed
 * subdirectory of the application settings path.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using System.IO;
using System.Net.Http;
using System.Web;
using System.Data.SQLite;

namespace quickBooker
{
    using QuickBookerShared;

    /// <summary>
    /// Must be constructed with the hosting form, then have init called once, before the page
    /// relies on status updates or the maintenance timer.
    /// </summary>
    class qbDummyScript
    {
        /// <summary>
        /// Subdirectory of the application settings path that holds downloaded teacher photos;
        /// getDownloadPath refuses any path that resolves outside it.
        /// </summary>
        private const string DOWNLOAD_DATA_DIR = "dl";
        /// <summary>
        /// The same constant is passed both to setTickerMessage and to removeTickerMessage, so the
        /// message that is shown is the one that is later removed.
        /// </summary>
        private const string TICKER_MESSAGE_NO_LICENSE = "ライセンスを取得し、設定画面でライセンスキーを入力してください";
        /// <summary>
        /// Shared by every handler in this class and by the status checker. It is created once in
        /// the constructor and never replaced.
        /// </summary>
        private QuickBookerContext context;

        /// <summary>
        /// Started in init. Its status is polled by watchUpdateStatus and switched by
        /// toggleUpdateProcess.
        /// </summary>
        BookingStatusChecker statusChecker;

        /// <summary>
        /// Null until init runs; after that it keeps ticking for the life of the object.
        /// </summary>
        Timer intervalTimer;

        public qbDummyScript(BrowserForm form)
        {
            this.context = new QuickBookerContext(form);
            // The checker receives the context, so the context has to exist first.
            this.statusChecker = new BookingStatusChecker(this.context);
            // Applied at construction so the ticker and advertise mode already match the stored
            // license before init runs.
            updateLicenseRelatedItem();
        }

        /// <summary>
        /// Syncs the page with the license: shows or removes the "no license" ticker message and
        /// switches advertise mode on or off. It runs at construction, on every timer tick and
        /// after a new license key is entered, so license changes reach the page without a restart.
        /// </summary>
        private void updateLicenseRelatedItem()
        {
            if (this.context.currentLicenseIsValid() == false)
            {
                context.setTickerMessage(TICKER_MESSAGE_NO_LICENSE);
            }
            else
            {
                context.removeTickerMessage(TICKER_MESSAGE_NO_LICENSE);
            }
            if (this.context.currentLicenseIsAdvertiseEnabled() == false)
            {
                this.context.SendMessage(FormBooking.MESSAGE_TYPE_SET_ADVERTISE_MODE, "off");
            }
            else
            {
                this.context.SendMessage(FormBooking.MESSAGE_TYPE_SET_ADVERTISE_MODE, "on");
            }
        }


        private void writeLog(string msg)
        {
            // Every entry from this class carries the "Script: " prefix, so its lines can be told
            // apart in the shared operation log.
            QuickBookerOperationLog.write("Script: " + msg);
        }

        /**
         * 対象WebBrowserにスクリプト部分の宣言を組み込む
         */
        public string init()
        {
            // The context is initialised before the first script call below.
            context.init();
            // The page is told "ready" at once. The watcher started next replaces that with the
            // running status once the checker reaches it.
            context.CallJsFunction("setUpdateStatus", "ready");
            // The watcher starts before the checker. It polls until the status matches, so it
            // catches the change no matter when start completes.
            watchUpdateStatus(BookingStatusChecker.Status.RUNNING);
            statusChecker.start();

            // インターバルタイマでタスクを定期起動
            intervalTimer = new Timer();
            // A Windows Forms timer ticks on the thread that created it. Maintenance and the licence
            // refresh therefore run on that thread, once a minute.
            intervalTimer.Interval = 60 * 1000;
            intervalTimer.Tick += new EventHandler(this.intervalTimerHandler);
            intervalTimer.Start();

            // The page expects a string back and gets an empty one.
            return "";
        }

        private void intervalTimerHandler(object sender, EventArgs e)
        {
            // Maintenance runs before the license refresh on each tick.
            context.periodicalMaintenance();
            updateLicenseRelatedItem();
        }

        public static string getDownloadPath(string url)
        {
            // URLのパスと同じファイル名で、初期化時に指定されたディレクトリにダウンロードする
            Uri u = new Uri(url);

            // Path.Combine is used only for the base directory. The URL part is added below by
            // concatenation.
            string result = Path.Combine(Util.GetAppSettingPath(), DOWNLOAD_DATA_DIR);
            string localPath = u.LocalPath.Replace("/", "\\");
            // The trailing separator makes the prefix check below reject sibling directories whose
            // names only start with "dl", such as "dl2".
            string baseDir = Path.GetFullPath(result).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
            // This is plain concatenation because localPath starts with a backslash. Path.Combine
            // would treat it as rooted and drop the base directory.
            result = result + localPath;
            // Both sides are compared as fully resolved paths, and case is ignored the same way
            // Windows paths ignore it.
            if (!Path.GetFullPath(result).StartsWith(baseDir, StringComparison.OrdinalIgnoreCase))
            {
                throw new ArgumentException("The download path is outside the download directory.", "url");
            }
            return result;
        }

        /// <summary>
        /// Fetches url and writes the body to outputPath, then returns that path. Each call uses
        /// its own HttpClient, disposed when the call ends. A timeout or network failure faults the
        /// returned task.
        /// </summary>
        public async Task<string> download(string url, string outputPath)
        {
            // Creates any missing parent directories. File.Create replaces an existing file of the
            // same name. An error status throws before any file is written.
            Directory.CreateDirectory(Path.GetDirectoryName(outputPath));
            using (HttpClient httpClient = new HttpClient())
            {
                // Asks the server for Japanese content, as the teacher search does.
                httpClient.DefaultRequestHeaders.Add("Accept-Language", "ja-JP");
                // After 10 seconds the request is cancelled and the task faults.
                httpClient.Timeout = TimeSpan.FromSeconds(10);
                using (HttpResponseMessage response = await httpClient.GetAsync(url))
                {
                    response.EnsureSuccessStatusCode();
                    using (var fileStream = File.Create(outputPath))
                    {
                        using (var contents = await response.Content.ReadAsStreamAsync())
                        {
                            // The response body is copied to the file synchronously, after the
                            // headers have arrived asynchronously.
                            contents.CopyTo(fileStream);
                            fileStream.Flush();
                        }
                    }
                }
            }
            return outputPath;
        }

        /**
         * ページ本体からの通知
         */
        public string send(string msg)
        {
            // Unknown messages return an empty string and do nothing.
            string retval = "";
            // All command words are compared without regard to case, so "Debug" and "DEBUG" also
            // match.
            if (string.Compare(msg, "debug", true) == 0)
            {
                retval = debugProcedure(msg);
            }
            else if (string.Compare(msg, "showBrowser", true) == 0)
            {
                this.context.showCommunicateBrowser();
            }
            else if (string.Compare(msg, "hideBrowser", true) == 0)
            {
                this.context.hideCommunicateBrowser();
            }
            return retval;
        }

        /**
         *  画面側からのコール
         */
        public object call(object jsObject)
        {
            // Operations that produce no value return this empty string, and so does a "func"
            // value that matches no case.
            object retval = "";
            // The "func" property of the page's object picks the operation. Every other property
            // is read per case.
            string operation = Util.JsObjectGetProperty(jsObject, "func");

            switch (operation)
            {
                case "update_booking_list": // passThrough
                    context.makeBookingList();
                    break;
                case "update_ticker_message": // passThrough
                    context.updateStudentInfoText();
                    context.showTickerMessage();
                    break;
                case "booking_config":
                    int bookingId;
                    // If booking_id does not parse, TryParse leaves 0, so the page navigates to
                    // config.html?booking_id=0.
                    Int32.TryParse(Util.JsObjectGetProperty(jsObject, "booking_id"), out bookingId);
                    context.BrowserNavigate("config.html?booking_id=" + bookingId.ToString());
                    break;
                case "get_teacher_info":
                    int teacher_id;
                    Int32.TryParse(Util.JsObjectGetProperty(jsObject, "teacher_id"), out teacher_id);
                    Teacher teacherinfo = context.getTeacherInfo(teacher_id);
                    // When no teacher is found, the empty default is returned and the page gets
                    // "".
                    if (teacherinfo != null)
                    {
                        Dictionary<string, string> rowdata = new Dictionary<string, string>();
                        rowdata["teacher_name"] = teacherinfo.name;
                        rowdata["teacher_kana_name"] = teacherinfo.name_ja;
                        // Stored image paths use Windows separators from getDownloadPath. The page
                        // receives forward slashes instead.
                        rowdata["teacher_image_path"] = teacherinfo.image_path.Replace('\\', '/');
                        retval = context.makeJsAssociativeArray(rowdata);
                    }
                    break;
                case "get_lesson_schedule":
                    // The return value is whatever evaluating the generated table script returns
                    // in the page.
                    retval = getLessonSchedule(jsObject);
                    break;
                case "get_schedule_update_history":
                    retval = getScheduleUpdateHistory(jsObject);
                    break;
                case "get_booking_info":
                    retval = getBookingInfo(jsObject);
                    break;
                case "select_teacher":
                    // The callback name travels with the new browser, and a later return_to_caller
                    // invokes it.
                    string backUrl = Util.JsObjectGetProperty(jsObject, "callback");
                    context.NewBrowser("teacher.html", backUrl);
                    break;
                case "return_to_caller":
                    // The top browser is closed before the callback runs, so the callback is
                    // invoked after the child page is gone.
                    context.CloseTopBrowser();
                    string callback = Util.JsObjectGetProperty(jsObject, "callback");
                    // The object's array items are passed as the callback's arguments.
                    object[] args = Util.JsObjectGetArray(jsObject);
                    context.CallJsFunction(callback, args);
                    break;
                case "restore_caller":
                    context.CloseTopBrowser();
                    break;
                case "search_teacher":
                    {
                        string searchWord = Util.JsObjectGetProperty(jsObject, "search_word");
                        // searchTeacher is async and is not awaited, so retval holds the running
                        // task. The teacher rows reach the page through insertTeacher calls made
                        // when the task finishes.
                        retval = this.searchTeacher(searchWord);
                    }
                    break;

                case "register_teacher":
                    this.registerTeacher(jsObject);
                    break;
                case "register_booking_config":
                    this.registerBookingConfig(jsObject);
                    break;
                case "delete_booking_config":
                    // The config is removed only when the id parses. The page returns to
                    // default.html either way.
                    if (Int32.TryParse(Util.JsObjectGetProperty(jsObject, "booking_id"), out bookingId))
                    {
                        context.removeBookingConfig(bookingId);
                    }
                    context.BrowserNavigate("default.html");
                    break;
                case "set_booking_priority":
                    // On a failed parse TryParse stores 0. A missing index therefore also becomes
                    // 0, and its -1 initial value is overwritten.
                    Int32.TryParse(Util.JsObjectGetProperty(jsObject, "booking_id"), out bookingId);
                    int index = -1;
                    Int32.TryParse(Util.JsObjectGetProperty(jsObject, "index"), out index);
                    context.setBookingPriority(bookingId, index);
                    context.BrowserNavigate("default.html");
                    break;
                case "set_config":
                    {
                        string key = Util.JsObjectGetProperty(jsObject, "key");
                        string value = Util.JsObjectGetProperty(jsObject, "value");
                        context.setConfig(key, value);
                    }
                    break;
                case "get_config":
                    {
                        string key = Util.JsObjectGetProperty(jsObject, "key");
                        retval = context.getConfig(key);
                    }
                    break;
                case "file_select":
                    {
                        retval = "";
                        OpenFileDialog dialog = new OpenFileDialog();
                        // ShowDialog blocks until the user closes the dialog. Cancelling leaves
                        // the empty result.
                        if (dialog.ShowDialog() != DialogResult.OK)
                        {
                            break;
                        }
                        retval = dialog.FileName;
                    }
                    break;
                case "play_audio":
                    {
                        string filePath = Util.JsObjectGetProperty(jsObject, "audio_file");
                        // Sound plays only when the page gives a path to an existing file.
                        // Otherwise an error box is shown.
                        if (filePath != null && File.Exists(filePath))
                        {
                            context.playSound();
                        }
                        else
                        {
                            MessageBox.Show("音声ファイルの指定が正しくありません", "エラー");
                        }
                    }
                    break;
                case "open_teacher_webpage":
                    {
                        // A teacher_id from the page wins. Without one, the teacher of the given
                        // booking is used. With neither, nothing is opened.
                        if (Int32.TryParse(Util.JsObjectGetProperty(jsObject, "teacher_id"), out teacher_id) == false)
                        {
                            if (Int32.TryParse(Util.JsObjectGetProperty(jsObject, "booking_id"), out bookingId) == false)
                            {
                                break;
                            }
                            teacher_id = context.getBookingInfo(bookingId).teacher_id;
                        }
                        // teacherid to url
                        string urlString = "http://eikaiwa.dmm.com/teacher/index/" + teacher_id.ToString() + "/";
                        // Starting a URL opens it in the system's default browser.
                        System.Diagnostics.Process.Start(urlString);
                    }
                    break;
                case "check_login_account":
                    string loginId = context.getLoginId();
                    // When the license fixes the login id, the stored id is used and the page's
                    // login_id is ignored.
                    if (context.currentLicenseIsLoginIdFixed() == false)
                    {
                        loginId = Util.JsObjectGetProperty(jsObject, "login_id");
                    }
                    string password = Util.JsObjectGetProperty(jsObject, "login_password");
                    context.checkLoginAccount(loginId, password);
                    break;
                case "remove_login_account":
                    {
                        // Only the stored password is cleared; the login id stays.
                        context.setConfig("login_password", "");
                    }
                    break;
                case "get_user_info":
                    retval = getUserInfo();
                    break;
                case "open_product_website":
                    System.Diagnostics.Process.Start("http://www.product-site.example/ft");
                    break;
                case "open_license_key_dialog":
                    {
                        FormLicense form = new FormLicense();
                        context.openForm(form);
                        // An empty key means the dialog produced no key. The page then gets null
                        // and the current license is left as it is.
                        if (form.licenseKey.Length > 0)
                        {
                            context.setLicenseKey(form.licenseKey);
                            // The new key takes effect at once. The page gets fresh user info for
                            // the new license.
                            updateLicenseRelatedItem();
                            retval = this.getUserInfo();
                        }
                        else
                        {
                            retval = null;
                        }
                    }
                    break;
                case "add_new_config":
                    // The license decides whether another config may be added. If not, the page
                    // stays and an error box is shown.
                    if (context.currentLicenseIsAbleToAddConfig())
                    {
                        context.BrowserNavigate("config.html");
                    }
                    else
                    {
                        MessageBox.Show("現在のライセンスではこれ以上設定を追加できません。", "エラー");
                    }
                    break;
                case "send_test_mail":
                    {
                        QuickBookerLicense1 license = context.currentLicenseInfo();
                        string mailBody = "";
                        // The greeting uses the licensee's name only when the license is valid and
                        // the name is not empty. Otherwise a generic user greeting is used.
                        if (license.isValid() && license.data.getLicenseeName().Length > 0)
                        {
                            mailBody = mailBody + license.data.getLicenseeName() + "様\n\n";
                        }
                        else
                        {
                            mailBody = mailBody + "DE Bookerユーザ様\n\n";
                        }
                        mailBody = mailBody + "このメールは DE Booker のメール設定が正しくなされているかを\n";
                        mailBody = mailBody + "確認するためのテストメールです。\n\n";
                        mailBody = mailBody + "このメールが届くようであれば、設定に問題はありません\n";
                        mailBody = mailBody + "---\nDE Booker\nhttp://www.product-site.example/ft/";

                        context.sendMail("[DE Booker] 設定確認メール", mailBody);
                    }
                    break;
                case "toggle_update_process": // pass through
                    this.toggleUpdateProcess();
                    break;
                case "get_update_status":
                    // Returns the checker's current status in its string form, the same form that
                    // setUpdateStatus receives.
                    retval = BookingStatusChecker.getStatusString(this.statusChecker.getStatus());
                    break;
            }
            return retval;
        }

        /**
         * ページ本体ロード完了時に呼びだされる関数
         */
        public string start()
        {
            return "";
        }




        /// <summary>
        /// Polls the checker once a second on a thread-pool task until its status equals
        /// waitingStatus, then reports that status to the page once. The loop has no timeout; if
        /// the status never arrives, it keeps polling. Several watchers can run at the same time,
        /// each for its own target.
        /// </summary>
        private void watchUpdateStatus(BookingStatusChecker.Status waitingStatus)
        {
            Task.Factory.StartNew(() =>
            {
                while (this.statusChecker.getStatus() != waitingStatus)
                {
                    // まだ状態が変化していない
                    System.Threading.Thread.Sleep(1000);
                }
                // 状態が変化したので Javascript 関数を呼ぶ
                this.context.CallJsFunction("setUpdateStatus",
                    BookingStatusChecker.getStatusString(waitingStatus));
            });
        }

        /// <summary>
        /// RUNNING shows SUSPENDING, suspends, then waits for SUSPENDED. SUSPENDED shows READY,
        /// resumes, then waits for RUNNING. Any other status, such as a transition still in
        /// progress, is left alone, so repeated toggles during a change have no effect.
        /// </summary>
        private void toggleUpdateProcess()
        {
            BookingStatusChecker.Status status = this.statusChecker.getStatus();
            if (status == BookingStatusChecker.Status.RUNNING)
            {
                // The page shows the in-between status first. The watcher replaces it once the
                // checker settles.
                string statusStr = BookingStatusChecker.getStatusString(BookingStatusChecker.Status.SUSPENDING);
                this.context.CallJsFunction("setUpdateStatus", statusStr);
                this.statusChecker.suspend();
                watchUpdateStatus(BookingStatusChecker.Status.SUSPENDED);
            }
            else if (status == BookingStatusChecker.Status.SUSPENDED)
            {
                string statusStr = BookingStatusChecker.getStatusString(BookingStatusChecker.Status.READY);
                this.context.CallJsFunction("setUpdateStatus", statusStr);
                this.statusChecker.resume();
                watchUpdateStatus(BookingStatusChecker.Status.RUNNING);
            }
        }

        private void registerTeacher(object jsObject)
        {
            // Int32.Parse throws if teacher_id is missing or not a number, and nothing is then
            // saved.
            int teacher_id = Int32.Parse(Util.JsObjectGetProperty(jsObject, "teacher_id"));
            string nameEn = Util.JsObjectGetProperty(jsObject, "teacher_name_en");
            string nameJa = Util.JsObjectGetProperty(jsObject, "teacher_name_ja");
            string photoUrl = Util.JsObjectGetProperty(jsObject, "teacher_photo");

            this.registerTeacher(teacher_id, nameEn, nameJa, photoUrl);
        }

        /// <summary>
        /// The photo download is started but not awaited. The teacher record is saved at once with
        /// the local path the photo will have. A failed download is only logged, and the record
        /// keeps that path.
        /// </summary>
        private void registerTeacher(int teacherId, string name, string nameJa, string photoUrl)
        {
            // If the URL maps outside the download directory, this throws before any download
            // starts or record is saved.
            string localPath = getDownloadPath(photoUrl);
            this.download(photoUrl, localPath).ContinueWith(
                t => writeLog("photo download error: " + photoUrl + ", " + t.Exception.GetBaseException().Message),
                TaskContinuationOptions.OnlyOnFaulted);

            Teacher teacher = new Teacher();
            teacher.teacher_id = teacherId;
            teacher.name = name;
            teacher.name_ja = nameJa;
            teacher.image_path = localPath;
            this.context.setTeacher(teacher);
        }

        private void registerBookingConfig(object jsObject)
        {
            // Each validation failure below shows an error box and returns without saving or
            // navigating, so the user stays on the config page.
            int booking_id;

            int teacher_id;
            if (Int32.TryParse(Util.JsObjectGetProperty(jsObject, "teacher_id"), out teacher_id) == false)
            {
                MessageBox.Show("講師を選択してください", "エラー");
                return;
            }
            string fromDate = Util.JsObjectGetProperty(jsObject, "from_date");
            string fromTime = Util.JsObjectGetProperty(jsObject, "from_time");
            string toDate = Util.JsObjectGetProperty(jsObject, "to_date");
            string toTime = Util.JsObjectGetProperty(jsObject, "to_time");
            DateTime dateFromDate = DateTime.MinValue;
            DateTime dateToDate = DateTime.MinValue;
            DateTime? dtFromTime = null;
            DateTime? dtToTime = null;
            DateTime? dtFromDate = null;
            DateTime? dtToDate = null;

            // Int32.Parse throws when relative_days is not numeric. A value of 0 means no relative
            // period was chosen.
            int relativeDays = Int32.Parse(Util.JsObjectGetProperty(jsObject, "relative_days"));
            if (relativeDays == 0)
            {
                MessageBox.Show("相対日時を指定してください", "エラー");
                return;
            }

            // EVERY_DAY_ALL_TIME が設定されていたら他の指定は無視して EVERY_DAY_ALL_TIME に変更
            if ((relativeDays & (int)Booking.RELATIVE_DAYS.EVERY_DAY_ALL_TIME) != 0)
            {
                relativeDays = (int)Booking.RELATIVE_DAYS.EVERY_DAY_ALL_TIME;
            }

            // A blank or whitespace-only date means no date is set; its nullable value stays null.
            if (fromDate.Trim().Length > 0)
            {
                if (!DateTime.TryParse(fromDate, out dateFromDate))
                {
                    MessageBox.Show("日付を正しく入力してください", "エラー");
                    return;
                }
            }
            if (toDate.Trim().Length > 0)
            {
                if (!DateTime.TryParse(toDate, out dateToDate))
                {
                    MessageBox.Show("日付を正しく入力してください", "エラー");
                    return;
                }
            }
            // Times are stored as an offset from Booking.DateNotSpecifiedValue. For example,
            // "9:30" gives 9 hours 30 minutes after that base, "9" gives 9:00, and "x:y" gives
            // 0:00.
            if (fromTime.Length > 0)
            {
                // Times are "H:mm"-style text with a colon. A part that is missing or does not
                // parse counts as 0.
                string[] items = fromTime.Split(':');
                int hours;
                Int32.TryParse(items[0], out hours);
                int minutes;
                Int32.TryParse(items.Length > 1 ? items[1] : "", out minutes);
                dtFromTime = Booking.DateNotSpecifiedValue + (new TimeSpan(0, hours, minutes, 0));
            }
            // Same conversion as for fromTime.
            if (toTime.Length > 0)
            {
                string[] items = toTime.Split(':');
                int hours;
                Int32.TryParse(items[0], out hours);
                int minutes;
                Int32.TryParse(items.Length > 1 ? items[1] : "", out minutes);
                dtToTime = Booking.DateNotSpecifiedValue + (new TimeSpan(0, hours, minutes, 0));
            }
            if (fromDate.Trim().Length > 0)
            {
                // The date that the TryParse check above read is taken apart here as
                // year/month/day, so every form that TryParse accepts gives that date.
                string[] items = dateFromDate.ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture).Split('/');
                int year;
                Int32.TryParse(items[0], out year);
                int month;
                Int32.TryParse(items[1], out month);
                int day;
                Int32.TryParse(items[2], out day);
                // Only the date part is kept. Any time of day that TryParse read is dropped here.
                dtFromDate = new DateTime(year, month, day);
            }
            if (toDate.Trim().Length > 0)
            {
                // Same year/month/day conversion as for the start date.
                string[] items = dateToDate.ToString("yyyy/MM/dd", System.Globalization.CultureInfo.InvariantCulture).Split('/');
                int year;
                Int32.TryParse(items[0], out year);
                int month;
                Int32.TryParse(items[1], out month);
                int day;
                Int32.TryParse(items[2], out day);
                dtToDate = new DateTime(year, month, day);
            }
            // The order is checked only when both dates are set. Equal dates are accepted.
            if (dtFromDate != null && dtToDate != null)
            {
                if (dtFromDate > dtToDate)
                {
                    MessageBox.Show("日付指定が正しくありません\n開始日付が終了日付より前になっています", "エラー");
                    return;
                }
            }
            // A missing or non-numeric booking_id gives 0.
            Int32.TryParse(Util.JsObjectGetProperty(jsObject, "booking_id"), out booking_id);
            Booking item = new Booking();
            item.booking_id = booking_id;
            item.teacher_id = teacher_id;
            item.priority = 0; // 新規登録なので 0 に
            item.relative_days = (Booking.RELATIVE_DAYS)relativeDays;
            item.from_time = dtFromTime;
            item.to_time = dtToTime;
            item.from_date = dtFromDate;
            item.to_date = dtToDate;
            // Boolean.Parse accepts only "true" or "false" (case ignored). Any other value, or a
            // missing one, throws.
            if (Boolean.Parse(Util.JsObjectGetProperty(jsObject, "monday")) == true)
            {
                item.setDayOfWeek(DayOfWeek.Monday);
            }
            if (Boolean.Parse(Util.JsObjectGetProperty(jsObject, "tuesday")) == true)
            {
                item.setDayOfWeek(DayOfWeek.Tuesday);
            }
            if (Boolean.Parse(Util.JsObjectGetProperty(jsObject, "wednesday")) == true)
            {
                item.setDayOfWeek(DayOfWeek.Wednesday);
            }
            if (Boolean.Parse(Util.JsObjectGetProperty(jsObject, "thursday")) == true)
            {
                item.setDayOfWeek(DayOfWeek.Thursday);
            }
            if (Boolean.Parse(Util.JsObjectGetProperty(jsObject, "friday")) == true)
            {
                item.setDayOfWeek(DayOfWeek.Friday);
            }
            if (Boolean.Parse(Util.JsObjectGetProperty(jsObject, "saturday")) == true)
            {
                item.setDayOfWeek(DayOfWeek.Saturday);
            }
            if (Boolean.Parse(Util.JsObjectGetProperty(jsObject, "sunday")) == true)
            {
                item.setDayOfWeek(DayOfWeek.Sunday);
            }
            // At least one weekday must be checked, or the config is rejected.
            if (item.weekday_flag == 0)
            {
                MessageBox.Show("曜日が選択されていません。有効にする曜日をチェックしてください", "エラー");
                return;
            }
            int bookingFlag;
            // Without a numeric booking_flag, the config falls back to SCHEDULE_CHECK.
            if (Int32.TryParse(Util.JsObjectGetProperty(jsObject, "booking_flag"), out bookingFlag))
            {
                item.booking_flag = (Booking.BOOKING_FLAG)bookingFlag;
            }
            else
            {
                item.booking_flag = Booking.BOOKING_FLAG.SCHEDULE_CHECK;
            }

            // A negative result from setBookingConfig counts as a failed save. The page returns to
            // default.html after the error box.
            if (context.setBookingConfig(item) < 0)
            {
                MessageBox.Show("設定を保存できません。", "エラー");
                context.BrowserNavigate("default.html");
                return;
            }
            /**
             * スケジュールが登録されていなければ、予約操作実行時にスケジュール更新も行う
             */
            if (context.getScheduleList(teacher_id).Count() == 0)
            {
                this.statusChecker.doScheduleUpdateOnce(teacher_id);
            }
            context.BrowserNavigate("default.html");
        }

        /// <summary>
        /// Builds a date-by-time table of the teacher's lessons and stores it in the page as the
        /// script variable __tmp by evaluating generated code. The first row holds the date
        /// headers. Each later row holds a time label followed by one HTML cell per date, and cells
        /// for the selected booking's matching slots are highlighted. It returns the value of that
        /// evaluation.
        /// </summary>
        private object getLessonSchedule(object jsObject)
        {
            int teacher_id;
            int booking_id;
            Int32.TryParse(Util.JsObjectGetProperty(jsObject, "teacher_id"), out teacher_id);
            Int32.TryParse(Util.JsObjectGetProperty(jsObject, "booking_id"), out booking_id);

            List<Schedule> scheduleList = context.getScheduleList(teacher_id);

            Dictionary<string, Dictionary<DateTime, Schedule>> row = new Dictionary<string, Dictionary<DateTime, Schedule>>();
            List<DateTime> dates = new List<DateTime>();
            foreach (Schedule item in scheduleList)
            {
                // 有効でない予約状態以外の予約可能・予約済み・予約不可だけを処理する
                if (item.schedule_status == Schedule.STATUS.Unsearchable
                    || item.schedule_status == Schedule.STATUS.Finished)
                {
                    continue;
                }
                LessonTime startTime = new LessonTime(item.start_time);
                DateTime date = startTime.getDate();
                string time = startTime.getTimeString();
                if (!row.ContainsKey(time))
                {
                    row[time] = new Dictionary<DateTime, Schedule>();
                }
                // If two schedules share a time label and date, the later one in the list replaces
                // the earlier.
                row[time][date] = item;

                if (!dates.Contains(date))
                {
                    dates.Add(date);
                }

            }
            if (dates.Count == 0)
            {
                // With nothing to show, the page still gets __tmp set, as an empty array.
                return context.CallJsFunction("eval", "__tmp=[];");
            }
            // Date columns run in ascending order, and every row uses the same order.
            dates.Sort();
            List<string> allrows = new List<string>();

            List<string> firstrows = new List<string>();
            firstrows.Add("\"\""); // 最初はコメント欄なので何もなし
            foreach (DateTime dt in dates)
            {
                // Each header is the month/day, a line break, and the first three letters of the
                // English day name, such as "Mon".
                string date = dt.ToString("MM/dd") + "<br>" + dt.DayOfWeek.ToString().Substring(0, 3);
                firstrows.Add("\"" + date + "\"");
            }
            string firstrowstr = "[" + string.Join(",", firstrows) + "]";
            allrows.Add(firstrowstr);

            Booking booking = context.getBookingInfo(booking_id);

            // Rows are ordered by the time label compared as text.
            foreach (System.Collections.Generic.KeyValuePair<string, Dictionary<DateTime, Schedule>> item in row.OrderBy(x => x.Key))
            {
                Dictionary<DateTime, Schedule> r = item.Value;

                List<string> secondrow = new List<string>();
                foreach (DateTime dt in dates)
                {
                    string colstr = "";
                    if (r.ContainsKey(dt))
                    {
                        if (r[dt].schedule_status == Schedule.STATUS.Booked)
                        {
                            // Cell HTML uses single quotes only, so it can sit inside the
                            // double-quoted script strings without ending them.
                            colstr = "<span style='color: blue; background-color: lightgray'>" + r[dt].scheduleStatusString() + "</span>";
                        }
                        if (r[dt].schedule_status == Schedule.STATUS.Available)
                        {
                            colstr = "<span style='color: white; background-color:red'>" + r[dt].scheduleStatusString() + "</span>";
                        }

                        // Any existing cell, including one with empty text, is wrapped in an
                        // orange highlight when the booking would act on that slot.
                        if (booking.isFire(teacher_id, r[dt].start_time, this.context.getNextBookableDate()))
                        {
                            colstr = "<div style='background-color:orange;width=100%:height=100%'>" + colstr + "</div>";
                        }
                    }
                    secondrow.Add("\"" + colstr + "\"");
                }
                // The time label is the first element of each row, matching the empty first
                // element of the header row.
                string secondrowstr = "[\"" + item.Key + "\"," + string.Join(",", secondrow) + "]";
                allrows.Add(secondrowstr);
            }

            string rowstr = "__tmp=[" + string.Join(",", allrows) + "];";
            return context.CallJsFunction("eval", rowstr);
        }

        /// <summary>
        /// Sends the teacher's schedule change log to the page as __tmp rows of update time, lesson
        /// start time and an action label.
        /// </summary>
        private object getScheduleUpdateHistory(object jsObject)
        {
            int teacher_id;
            Int32.TryParse(Util.JsObjectGetProperty(jsObject, "teacher_id"), out teacher_id);
            DateTime fromTime;
            if (!DateTime.TryParse(Util.JsObjectGetProperty(jsObject, "from_time"), out fromTime))
            {
                // With no usable from_time, the range starts 24 hours before now.
                fromTime = DateTime.Now - new TimeSpan(24 /*hours*/, 0, 0 /* minutes.sec*/);
            }
            DateTime toTime;
            if (!DateTime.TryParse(Util.JsObjectGetProperty(jsObject, "to_time"), out toTime))
            {
                // With no usable to_time, the range has no upper bound.
                toTime = DateTime.MaxValue;
            }
            else
            {
                // Advancing by one day and then cutting to midnight makes the range cover the
                // whole to_time day. Any time on day D gives 00:00 of day D+1.
                toTime = toTime + new TimeSpan(1, 0, 0, 0); // 一日分ずらす
                toTime = new DateTime(toTime.Year, toTime.Month, toTime.Day);
            }
            List<ScheduleChangeLog> scheduleChangeList = context.getScheduleChangeLog(teacher_id, fromTime, toTime);

            List<string> allrows = new List<string>();
            foreach (ScheduleChangeLog item in scheduleChangeList)
            {
                string action = "";
                switch (item.action)
                {
                    case ScheduleChangeLog.CHANGE_ACTION.Registered:
                        action = "講師による登録";
                        break;
                    case ScheduleChangeLog.CHANGE_ACTION.Booked:
                        action = "ユーザによる予約";
                        break;
                    case ScheduleChangeLog.CHANGE_ACTION.Canceled:
                        action = "ユーザによるキャンセル";
                        break;
                    case ScheduleChangeLog.CHANGE_ACTION.Unregistered:
                        action = "講師によるキャンセル";
                        break;
                    // Unknown actions get a generic label instead of being skipped, so every log
                    // entry produces a row.
                    default:
                        action = "不明なレッスン状態の変化";
                        break;
                }
                string update = item.update_time.ToString("yyyy/MM/dd HH:mm:ss");
                string start_time = item.start_time.ToString("MM/dd HH:mm");
                string rowstr = "[\"" + update + "\",\"" + start_time + "\",\"" + action + "\"]";
                allrows.Add(rowstr);
            }
            string jsonstr = "__tmp=[" + string.Join(",", allrows) + "];";
            return context.CallJsFunction("eval", jsonstr);
        }

        /// <summary>
        /// Returns the stored booking config as a script associative array for the config page. If
        /// its teacher is not found, the array is empty.
        /// </summary>
        private object getBookingInfo(object jsObject)
        {
            int booking_id;
            Dictionary<string, string> rowdata = new Dictionary<string, string>();
            Int32.TryParse(Util.JsObjectGetProperty(jsObject, "booking_id"), out booking_id);
            Booking booking_info = context.getBookingInfo(booking_id);
            Teacher teacherinfo = context.getTeacherInfo(booking_info.teacher_id);
            if (teacherinfo != null)
            {
                rowdata["booking_id"] = booking_id.ToString();
                rowdata["teacher_id"] = booking_info.teacher_id.ToString();
                rowdata["teacher_name"] = teacherinfo.name;
                rowdata["teacher_kana_name"] = teacherinfo.name_ja;
                rowdata["teacher_image_path"] = teacherinfo.image_path.Replace('\\', '/');
                rowdata["relative_days"] = ((int)booking_info.relative_days).ToString();
                rowdata["from_date"] = booking_info.getFromDateString();
                rowdata["from_time"] = booking_info.getFromTimeString();
                rowdata["to_date"] = booking_info.getToDateString();
                rowdata["to_time"] = booking_info.getToTimeString();
                rowdata["booking_flag"] = ((int)booking_info.booking_flag).ToString();
                // Weekday entries are "checked" or empty, ready to use as checkbox states.
                rowdata["sunday"] = booking_info.isSetDayOfWeek(DayOfWeek.Sunday) ? "checked" : "";
                rowdata["monday"] = booking_info.isSetDayOfWeek(DayOfWeek.Monday) ? "checked" : "";
                rowdata["tuesday"] = booking_info.isSetDayOfWeek(DayOfWeek.Tuesday) ? "checked" : "";
                rowdata["wednesday"] = booking_info.isSetDayOfWeek(DayOfWeek.Wednesday) ? "checked" : "";
                rowdata["thursday"] = booking_info.isSetDayOfWeek(DayOfWeek.Thursday) ? "checked" : "";
                rowdata["friday"] = booking_info.isSetDayOfWeek(DayOfWeek.Friday) ? "checked" : "";
                rowdata["saturday"] = booking_info.isSetDayOfWeek(DayOfWeek.Saturday) ? "checked" : "";
            }
            return context.makeJsAssociativeArray(rowdata);
        }

        /// <summary>
        /// Holds one search result. Fields start empty because the name scan in searchTeacher
        /// checks their lengths.
        /// </summary>
        private class teacherInfo
        {
            public string teacherId = "";
            public string enName = "";
            public string jpName = "";
            public string photoUrl = "";
        }

        /// <summary>
        /// Fetches the external teacher list page for searchWord and cuts it down to the list
        /// section. It then pulls id, photo URL and English and Japanese names from each entry and
        /// passes each teacher to the page's insertTeacher. The loading image is shown before the
        /// request and hidden after parsing.
        /// </summary>
        private async Task<object> searchTeacher(string searchWord)
        {
            object[] paramArray = new object[4];
            context.CallJsFunction("showLoadingImage", null);

            List<teacherInfo> teacherList = new List<teacherInfo>();

            string responseBody;
            using (HttpClient httpClient = new HttpClient())
            {
                httpClient.DefaultRequestHeaders.Add("Accept-Language", "ja-JP");
                httpClient.Timeout = TimeSpan.FromSeconds(10);

                // The search word is URL-encoded before it is added to the query string.
                string query = "?tag=1&sortTab2=4&data[tab2][free_word]=" + HttpUtility.UrlEncode(searchWord);
                using (HttpResponseMessage response = await httpClient.GetAsync("http://eikaiwa.dmm.com/list/" + query))
                {
                    // An error page has no teacher list to parse.
                    response.EnsureSuccessStatusCode();
                    responseBody = await response.Content.ReadAsStringAsync();
                }
            }
            WebScraper body = new WebScraper(responseBody);
            // Text before the list start marker and from the caption marker onward is discarded,
            // leaving only the teacher list.
            body.cutOffBefore("<div class=\"schedules-list\">");
            body.removeTailFrom("<div class=\"list-capt\">");
            foreach (string line in body.topLevelToArray())
            {
                WebScraper bodyBookings = new WebScraper(line);
                string tag = "";
                // Tags are removed until a div has been removed, and then until a ul has been
                // removed. Each top-level item left is one teacher entry.
                do
                {
                    tag = bodyBookings.removeTopLevelTag();
                } while (string.Compare(tag, "div", true) != 0);
                // ul タグを見つける
                do
                {
                    tag = bodyBookings.removeTopLevelTag();
                } while (string.Compare(tag, "ul", true) != 0);
                foreach (string bookingBody in bodyBookings.topLevelToArray())
                {
                    WebScraper bookingInfo = new WebScraper(bookingBody);
                    teacherInfo info = new teacherInfo();
                    // The teacher id comes from the li's id attribute and the photo from the first
                    // IMG's src.
                    Element liElement = bookingInfo.findTag(0, "li");
                    info.teacherId = liElement.getAttribute("id");
                    Element img = bookingInfo.findTag(0, "IMG");
                    info.photoUrl = img.getAttribute("src");
                    Element pElement = bookingInfo.findTag(0, "p");
                    // The scan moves from one p element to the next and stops once both names are
                    // found or no p is left. Each name is the text of the element after the p that
                    // carries the en_name or jp_name class.
                    while (pElement != null && (info.enName.Length == 0 || info.jpName.Length == 0))
                    {
                        if (pElement.getAttribute("class").ToLower().CompareTo("en_name") == 0)
                        {
                            Element nextElement = bookingInfo.getNextElement(pElement.endPosition());
                            if (nextElement != null)
                            {
                                info.enName = nextElement.text;
                            }
                        }
                        if (pElement.getAttribute("class").ToLower().CompareTo("jp_name") == 0)
                        {
                            Element nextElement = bookingInfo.getNextElement(pElement.endPosition());
                            if (nextElement != null)
                            {
                                info.jpName = nextElement.text;
                            }
                        }
                        pElement = bookingInfo.findTag(pElement.endPosition(), "p");
                    }
                    teacherList.Add(info);
                }
            }
            this.context.CallJsFunction("hideLoadingImage", null);
            foreach (teacherInfo info in teacherList)
            {
                // The same four-item array is refilled before each call, in the order id, English
                // name, Japanese name, photo URL.
                paramArray[0] = info.teacherId;
                paramArray[1] = info.enName;
                paramArray[2] = info.jpName;
                paramArray[3] = info.photoUrl;
                context.CallJsFunction("insertTeacher", paramArray);
            }
            return "";
        }

        /// <summary>
        /// Returns license and account settings as a script associative array, or null when the
        /// license is invalid.
        /// </summary>
        private object getUserInfo()
        {
            QuickBookerLicense1 license = context.currentLicenseInfo();
            if (license.isValid() == false)
            {
                return null;
            }
            Dictionary<string, string> userInfo = new Dictionary<string, string>();
            userInfo["license_type"] = license.data.getLicenseTypeName();
            userInfo["license_expire_date"] = license.data.getLicenseValidUntilDateString();
            userInfo["license_licensee"] = license.data.getLicenseeName();
            if (context.currentLicenseIsAutoBookingAvailable() == true)
            {
                userInfo["auto_booking_flag"] = "1";
            }
            else
            {
                userInfo["auto_booking_flag"] = "0";
            }
            userInfo["min_check_interval"] = this.context.currentLicenseMinCheckInterval(false).ToString();
            // An expired license reports only the expired flag. The login id and mail fields are
            // added only while the license is in force.
            if (this.context.isLicenseExpired())
            {
                // なんらかの理由でライセンスが失効している
                userInfo["license_expired_flag"] = "1";
            }
            else
            {
                userInfo["license_expired_flag"] = "0";
                string mailAddress = license.data.getUserId();
                userInfo["login_id"] = context.getLoginId();
                // When the license fixes the mail address, both sender and recipient are set to
                // the license's user id.
                if (context.currentLicenseIsMailAddressFixed() == true)
                {
                    userInfo["mail_address_fixed"] = "1";
                    userInfo["mail_to"] = mailAddress;
                    userInfo["mail_from"] = mailAddress;
                }
            }
            // This flag is always sent, expired or not.
            if ( context.currentLicenseIsLoginIdFixed() == true )
            {
                userInfo["login_id_fixed"] = "1";
            }
            else
            {
                userInfo["login_id_fixed"] = "0";
            }
            return context.makeJsAssociativeArray(userInfo);
        }

        private string debugProcedure(string msg)
        {
            // Runs the context's self-test; the page always gets an empty string back.
            context.contextTest();
            return "";
        }



    }
}
