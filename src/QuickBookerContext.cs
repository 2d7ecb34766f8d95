using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Media;
using System.Threading.Tasks;
using System.Web;
using System.Windows.Forms;

namespace quickBooker
{
    using QuickBookerShared;

    /// <summary>
    /// Where the form, the database, the background browser, the licence, the ticker and the
    /// settings meet. It is built inside FormBooking's constructor, before the form's controls
    /// exist, so the constructor touches none of them; init does the rest on the UI thread.
    /// </summary>
    class QuickBookerContext
    {
        public delegate void onBrowserOperationComplete(int rc);

        private const string DATABASE_FILE = "quickbooker.db";
        // ライセンスがない時の制限
        private const int UNLICENSED_MAX_BOOKING_CONFIG = 3;
        private const int UNLICENSED_MIN_CHECK_INTERVAL = 300; // sec

        private BrowserForm form;
        private QucickBookerDatabaseAccessor db;
        private DmmEikaiwaWebBrowser communicateBrowser;
        private QuickBookerLicense1 license;
        private StudentInfo studentInfo;
        private List<string> tickerMessages = new List<string>();

        public QuickBookerContext(BrowserForm form)
        {
            this.form = form;
            this.db = new QucickBookerDatabaseAccessor(Path.Combine(Util.GetAppSettingPath(), DATABASE_FILE));
            this.license = new QuickBookerLicense1(getConfig("license_key"));
        }

        private void writeLog(string msg)
        {
            QuickBookerOperationLog.write("Context: " + msg);
        }

        public void init()
        {
            communicateBrowser = new DmmEikaiwaWebBrowser(getLoginId(), getConfig("login_password"));
            // The browser's BeginInvoke calls need its handle, made here on the UI thread.
            communicateBrowser.CreateControl();
            showTickerMessage();
            updateStudentInfoText();
        }

        /// <summary>
        /// A call that fails, for example because no page is loaded, is logged and gives null.
        /// </summary>
        public object CallJsFunction(string name, params object[] args)
        {
            try
            {
                return form.InvokeScript(name, args);
            }
            catch (Exception e)
            {
                writeLog("script call failed: " + name + ", " + e.Message);
                return null;
            }
        }

        public object makeJsAssociativeArray(Dictionary<string, string> data)
        {
            List<string> items = new List<string>();
            foreach (KeyValuePair<string, string> item in data)
            {
                items.Add(HttpUtility.JavaScriptStringEncode(item.Key, true) + ":" + HttpUtility.JavaScriptStringEncode(item.Value, true));
            }
            return CallJsFunction("eval", "__tmp={" + string.Join(",", items) + "};");
        }

        public void BrowserNavigate(string path)
        {
            form.Navigate(path);
        }

        public void NewBrowser(string path, string callback)
        {
            form.NewBrowser(path, callback);
        }

        public void CloseTopBrowser()
        {
            form.CloseTopBrowser();
        }

        public void openForm(Form f)
        {
            form.openForm(f);
        }

        public void SendMessage(int msgType, string message)
        {
            form.sendMessage(msgType, message);
        }

        public void showCommunicateBrowser()
        {
            form.AddBrowser(communicateBrowser);
        }

        public void hideCommunicateBrowser()
        {
            form.CloseTopBrowser();
        }

        public void setTickerMessage(string msg)
        {
            lock (tickerMessages)
            {
                if (!tickerMessages.Contains(msg))
                {
                    tickerMessages.Add(msg);
                }
            }
        }

        public void removeTickerMessage(string msg)
        {
            lock (tickerMessages)
            {
                tickerMessages.Remove(msg);
            }
        }

        public void showTickerMessage()
        {
            string text;
            lock (tickerMessages)
            {
                text = string.Join("<br>", tickerMessages);
            }
            CallJsFunction("setTickerMessage", text);
        }

        public void updateStudentInfoText()
        {
            StudentInfo info = studentInfo ?? new StudentInfo();
            CallJsFunction("setStudentInfo", info.getStudentInfoString(), info.getStudentStatusString());
        }

        public void makeBookingList()
        {
            CallJsFunction("clearBookingList");
            foreach (Booking booking in getBookingList())
            {
                Teacher teacher = getTeacherInfo(booking.teacher_id) ?? new Teacher();
                CallJsFunction("addBookingList", booking.booking_id, teacher.name, teacher.image_path.Replace('\\', '/'),
                    booking.getRelativeDaysString(), booking.getWeekdayString(),
                    booking.getFromDateString(), booking.getFromTimeString(),
                    booking.getToDateString(), booking.getToTimeString(), (int)booking.booking_flag);
            }
        }

        public string getConfig(string key)
        {
            return db.selectConfig(key) ?? "";
        }

        public void setConfig(string key, string value)
        {
            db.registerConfig(key, value);
        }

        public Teacher getTeacherInfo(int teacherId)
        {
            return db.selectTeacherInfo(teacherId);
        }

        public void setTeacher(Teacher teacher)
        {
            db.registerTeacher(teacher);
        }

        public List<Booking> getBookingList()
        {
            return db.getBookingList();
        }

        /// <summary>
        /// An unknown id, 0 for a new rule among them, gives a new Booking.
        /// </summary>
        public Booking getBookingInfo(int bookingId)
        {
            return getBookingList().Find(b => b.booking_id == bookingId) ?? new Booking();
        }

        public int setBookingConfig(Booking booking)
        {
            return db.registerBookingConfig(booking);
        }

        public void removeBookingConfig(int bookingId)
        {
            db.deleteBookingConfig(bookingId);
        }

        public void setBookingPriority(int bookingId, int index)
        {
            db.changeBookingPriority(bookingId, index);
        }

        public List<Schedule> getScheduleList(int teacherId)
        {
            return db.getScheduleList(teacherId, new LessonTime(DateTime.Now).getBeginningOfTheDay(), DateTime.MaxValue);
        }

        public List<ScheduleChangeLog> getScheduleChangeLog(int teacherId, DateTime fromTime, DateTime toTime)
        {
            return db.selectScheduleChangeLog(teacherId, fromTime, toTime);
        }

        /// <summary>
        /// The page sets the interval in minutes; this gives seconds, never below the licence's
        /// minimum.
        /// </summary>
        public int getCheckInterval()
        {
            int minutes;
            Int32.TryParse(getConfig("check_interval"), out minutes);
            return Math.Max(minutes * 60, currentLicenseMinCheckInterval(true));
        }

        public string getLoginId()
        {
            return currentLicenseIsLoginIdFixed() ? license.data.getUserId() : getConfig("login_id");
        }

        public void checkLoginAccount(string id, string password)
        {
            setConfig("login_id", id);
            setConfig("login_password", password);
            communicateBrowser.setAccount(id, password);
            // The browser waits for each of its steps on the UI thread, so the check is started
            // from a pool thread; the result comes back through loginChecked.
            Task.Run(() =>
            {
                int rc = communicateBrowser.checkAccount(loginChecked);
                if (rc != 0)
                {
                    loginChecked(rc);
                }
            });
        }

        private void loginChecked(int rc)
        {
            if (rc == 0)
            {
                studentInfo = communicateBrowser.getStudentInfo();
                updateStudentInfoText();
            }
            CallJsFunction("setLoginCheckResult", rc);
        }

        /// <summary>
        /// True when the browser's update ends with 0; a refused request gives false at once.
        /// </summary>
        public Task<bool> updateStudentInfo()
        {
            // The callback runs on the UI thread, so the caller's continuation is kept off it.
            TaskCompletionSource<bool> result = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            int rc = communicateBrowser.update((int r) =>
            {
                if (r == 0)
                {
                    studentInfo = communicateBrowser.getStudentInfo();
                    updateStudentInfoText();
                }
                result.TrySetResult(r == 0);
            });
            if (rc != 0)
            {
                result.TrySetResult(false);
            }
            return result.Task;
        }

        public DateTime getNextBookableDate()
        {
            StudentInfo info = studentInfo;
            if (info != null && info.isValid())
            {
                return info.getNextBookableDate();
            }
            return new LessonTime(DateTime.Now).getDate();
        }

        /// <summary>
        /// Stores each slot that is new or changed and logs the changes that make or end a
        /// bookable slot. For each slot that became bookable the first rule, in priority order,
        /// that fires on it acts.
        /// </summary>
        public void setTeacherScheduleStatusList(int teacherId, List<Schedule> scheduleList)
        {
            if (scheduleList.Count == 0)
            {
                return;
            }
            Dictionary<DateTime, Schedule.STATUS> stored = new Dictionary<DateTime, Schedule.STATUS>();
            foreach (Schedule item in db.getScheduleList(teacherId, scheduleList.Min(s => s.start_time), DateTime.MaxValue))
            {
                stored[item.start_time] = item.schedule_status;
            }
            List<Booking> bookingList = null;
            foreach (Schedule item in scheduleList)
            {
                Schedule.STATUS old;
                if (!stored.TryGetValue(item.start_time, out old))
                {
                    old = Schedule.STATUS.NotFound;
                }
                if (old == item.schedule_status)
                {
                    continue;
                }
                db.insertSchedule(teacherId, item.start_time, item.schedule_status);
                if (item.schedule_status == Schedule.STATUS.Available)
                {
                    db.registerScheduleChangeLog(teacherId, item.start_time,
                        old == Schedule.STATUS.Booked ? ScheduleChangeLog.CHANGE_ACTION.Canceled : ScheduleChangeLog.CHANGE_ACTION.Registered);
                    bookingList = bookingList ?? getBookingList();
                    fireBooking(teacherId, item.start_time, bookingList);
                }
                else if (old == Schedule.STATUS.Available)
                {
                    db.registerScheduleChangeLog(teacherId, item.start_time,
                        item.schedule_status == Schedule.STATUS.Booked ? ScheduleChangeLog.CHANGE_ACTION.Booked : ScheduleChangeLog.CHANGE_ACTION.Unregistered);
                }
            }
        }

        private void fireBooking(int teacherId, DateTime startTime, List<Booking> bookingList)
        {
            DateTime nextBookableDate = getNextBookableDate();
            Booking booking = bookingList.Find(b => b.isFire(teacherId, startTime, nextBookableDate));
            if (booking == null)
            {
                return;
            }
            Teacher teacher = getTeacherInfo(teacherId) ?? new Teacher();
            LessonTime lessonTime = new LessonTime(startTime);
            string lesson = teacher.name + " " + lessonTime.getDateString() + " " + lessonTime.getTimeString();
            if (booking.booking_flag == Booking.BOOKING_FLAG.AUTO_BOOKING && currentLicenseIsAutoBookingAvailable())
            {
                onBrowserOperationComplete booked = (int rc) =>
                {
                    SendMessage(FormBooking.MESSAGE_TYPE_NOTIFY, lesson + (rc == 0 ? " のレッスンを予約しました" : " のレッスンを予約できませんでした"));
                };
                int res = communicateBrowser.book(teacherId, startTime, booked);
                if (res != 0)
                {
                    booked(res);
                }
                return;
            }
            string message = lesson + " のレッスンが予約可能になりました";
            SendMessage(FormBooking.MESSAGE_TYPE_NOTIFY, message);
            playSound();
            if (getMailTo().Length > 0 && getConfig("smtp_server").Length > 0)
            {
                sendMail("[DE Booker] 予約可能なレッスン", message);
            }
        }

        public void setTeacherScheduleUpdateTime(DateTime time)
        {
            CallJsFunction("setUpdateTime", time.ToString("yyyy/MM/dd HH:mm:ss"));
            makeBookingList();
        }

        public void periodicalMaintenance()
        {
            showTickerMessage();
            updateStudentInfoText();
        }

        public void playSound()
        {
            string soundFile = getConfig("audio_file");
            if (!File.Exists(soundFile))
            {
                return;
            }
            new SoundPlayer(soundFile).Play();
        }

        private string getMailTo()
        {
            return currentLicenseIsMailAddressFixed() ? license.data.getUserId() : getConfig("mail_to");
        }

        private string getMailFrom()
        {
            return currentLicenseIsMailAddressFixed() ? license.data.getUserId() : getConfig("mail_from");
        }

        public void sendMail(string subject, string body)
        {
            int port;
            Int32.TryParse(getConfig("smtp_port"), out port);
            SmtpClient client = new SmtpClient(getConfig("smtp_server"), port, getMailFrom());
            client.setAuthAccount(getConfig("smtp_user"), getConfig("smtp_password"));
            MailKit.Security.SecureSocketOptions option;
            if (Enum.TryParse(getConfig("smtp_secure"), out option))
            {
                client.setSecureProtocol(option);
            }
            if (!client.sendMail(getMailTo(), subject, body))
            {
                writeLog("sendMail failed: " + client.getLastErrorMessage());
                SendMessage(FormBooking.MESSAGE_TYPE_NOTIFY, "メールを送信できませんでした: " + client.getLastErrorMessage());
            }
        }

        public QuickBookerLicense1 currentLicenseInfo()
        {
            return license;
        }

        public bool isLicenseExpired()
        {
            return license.isValid() && license.data.valid_until.Date < DateTime.Today;
        }

        /// <summary>
        /// A licence counts only while its signature holds and it has not expired; otherwise the
        /// unlicensed limits apply.
        /// </summary>
        public bool currentLicenseIsValid()
        {
            return license.isValid() && !isLicenseExpired();
        }

        public void setLicenseKey(string key)
        {
            setConfig("license_key", key);
            license = new QuickBookerLicense1(getConfig("license_key"));
        }

        public bool currentLicenseIsAdvertiseEnabled()
        {
            return !(currentLicenseIsValid() && license.data.no_advertise);
        }

        public bool currentLicenseIsAutoBookingAvailable()
        {
            return currentLicenseIsValid() && license.data.auto_booking;
        }

        public int currentLicenseMinCheckInterval(bool inSeconds)
        {
            int seconds = currentLicenseIsValid() ? license.data.min_check_interval : UNLICENSED_MIN_CHECK_INTERVAL;
            return inSeconds ? seconds : seconds / 60;
        }

        public bool currentLicenseIsAbleToAddConfig()
        {
            int max = currentLicenseIsValid() ? license.data.max_booking_config : UNLICENSED_MAX_BOOKING_CONFIG;
            return getBookingList().Count < max;
        }

        public bool currentLicenseIsLoginIdFixed()
        {
            return currentLicenseIsValid() && license.data.login_id_fixed;
        }

        public bool currentLicenseIsMailAddressFixed()
        {
            return currentLicenseIsValid() && license.data.mail_address_fixed;
        }

        public void contextTest()
        {
            communicateBrowser.browserTest();
        }
    }
}
