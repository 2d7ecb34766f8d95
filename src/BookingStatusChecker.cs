/*
 * Polls the booking site in the background and keeps the context's view of teacher schedules and
 * student information current. start() runs a loop that wakes every 5 seconds. Once the context's
 * check interval has passed, it collects the distinct teachers named by active bookings. Each
 * teacher's schedule page is then fetched and parsed, with at most 8 updates in flight at once
 * because of a semaphore. The resulting slots go to the context, and student information is
 * refreshed hourly with limited retries. suspend() and resume() only record a request in the
 * status field, and the loop carries it out on its next pass.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Text.RegularExpressions;

namespace quickBooker
{
    /// <summary>
    /// 講師のスケジュール情報更新クラス
    /// </summary>
    class BookingStatusChecker
    {
        /// <summary>
        /// スレッド管理
        /// </summary>
        Task checkBookingTask;
        /// <summary>
        /// 更新処理ループ フラグ
        /// </summary>
        bool checkEnabled;

        /// <summary>
        /// 操作対象となる QuickBookerContext
        /// </summary>
        QuickBookerContext context;

        // 講師のスケジュール情報取得スレッドの最大数
        private const int MaxUpdateLessonThreadCount = 8;

        /// <summary>
        /// READY holds until the loop first runs. SUSPENDING and RESUMING are requests that the
        /// loop turns into SUSPENDED and RUNNING on its next pass.
        /// </summary>
        public enum Status
        {
            READY,
            RUNNING,
            SUSPENDING,
            SUSPENDED,
            RESUMING,
        }

        /// <summary>
        /// Each per-teacher update takes one of the 8 slots in startUpdateLessonSchedule and gives
        /// it back in that method's finally block.
        /// </summary>
        Semaphore updateLessonPool = new Semaphore(MaxUpdateLessonThreadCount, MaxUpdateLessonThreadCount);
        /// <summary>
        /// Written by caller threads through suspend() and resume(), and by the loop thread,
        /// without a lock.
        /// </summary>
        Status status;

        // 生徒情報更新 間隔
        private const int studentInfoUpdatePeriod = 3600;
        // 生徒情報更新失敗の最大回数
        private const int StudentStatusCheckMaxRetry = 4;
        // 生徒情報更新のリトライ間隔
        private const int StudentStatusCheckMinInterval = 300;
        // 生徒情報更新 失敗した回数
        private int studentStatusCheckFailCount = 0;
        // 最後に生徒情報更新を試みた時刻
        private long lastStudentInfoCheckTickSecond = 0;
        // 最後に講師の予約可状態更新を試みた時刻
        private long lastCheckedTickSecond = 0;
        // 最後に生徒情報更新に成功した時刻
        private long lastStudentInfoUpdateTickSecond = 0;

        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="ctx"></param>
        public BookingStatusChecker(QuickBookerContext ctx)
        {
            context = ctx;
            checkBookingTask = null;
            // The status stays READY until start() runs the loop, which then picks RUNNING or
            // SUSPENDED.
            status = Status.READY;
        }
        private void writeLog(string msg)
        {
            QuickBookerOperationLog.write("StatusChecker: " + msg);
        }
        /// <summary>
        /// スレッド開始
        /// </summary>
        public void start()
        {
            // A second start() while a task exists does nothing, so only one loop ever runs per
            // checker.
            if (null == checkBookingTask)
            {
                checkEnabled = true;
                // Task.Run unwraps the loop's Task, so stop() waits until the loop has ended.
                checkBookingTask = Task.Run(new Func<Task>(this.updateBookingStatus));
            }
        }
        /// <summary>
        /// スレッド停止
        /// </summary>
        public void stop()
        {
            if (null != checkBookingTask)
            {
                checkEnabled = false;
                // Blocks until the loop next reads checkEnabled, which can take the whole 5-second
                // sleep plus any update pass already under way.
                checkBookingTask.Wait();
                checkBookingTask = null;
            }
        }
        /// <summary>
        /// The new loop sets the status again from the command line, so a suspended checker comes
        /// back RUNNING unless /maintmode is given.
        /// </summary>
        public void restart()
        {
            stop();
            start();
        }
        /// <summary>
        /// スレッドを一時停止する。
        /// スレッド自体は強制終了せず、ループを停止する。
        /// </summary>
        public void suspend()
        {
            // Takes effect only at the loop's next pass, and an update pass already started runs
            // to its end.
            status = Status.SUSPENDING;
        }
        /// <summary>
        /// スレッドを再開する。
        /// </summary>
        public void resume()
        {
            status = Status.RESUMING;
        }
        /// <summary>
        /// スレッドの状態を返す
        /// </summary>
        /// <returns></returns>
        public Status getStatus()
        {
            return status;
        }
        /// <summary>
        /// Status の文字列を返す
        /// </summary>
        /// <param name="stat"></param>
        /// <returns></returns>
        public static String getStatusString( Status stat )
        {
            switch (stat )
            {
                case Status.READY: return "ready";
                case Status.RUNNING: return "running";
                case Status.SUSPENDING: return "suspending";
                case Status.SUSPENDED: return "suspended";
                case Status.RESUMING: return "resuming";
                default:
                    break;
            }
            // Reached only for a value outside the enum, which yields an empty string.
            return "";
        }
        /// <summary>
        /// 指定された1人の講師のスケジュールを1回だけ更新する
        /// </summary>
        /// <param name="teacherId"></param>
        public void doScheduleUpdateOnce( Int32 teacherId )
        {
            // Runs on the thread pool outside the loop, so it ignores suspend() and checkEnabled,
            // but it still waits for a semaphore slot.
            Task.Factory.StartNew(() =>
            {
                startUpdateLessonSchedule(teacherId);
            });
        }
        /// <summary>
        /// 定期的に呼び出される処理
        /// </summary>
        private async Task updateBookingStatus()
        {
            // In maintenance mode the loop starts suspended, and nothing is fetched until resume()
            // is called.
            if ( Util.CheckCommandLineOption("/maintmode" ))
            {
                status = Status.SUSPENDED;
            }
            else
            {
                status = Status.RUNNING;
            }

            while (checkEnabled)
            {
                if (status == Status.SUSPENDING)
                {
                    // 一時停止中
                    status = Status.SUSPENDED;
                    writeLog( "booking status update task is requested.");
                }
                else if (status == Status.RESUMING)
                {
                    // スレッド再開
                    status = Status.RUNNING;
                    writeLog( "booking status update task is resumed.");
                }

                if (status == Status.RUNNING)
                {
                    await doUpdateBookingStatus();
                }
                // Passes are at least 5 seconds apart, so an update comes at the first tick after
                // the interval has passed; with a 60-second interval that is roughly 60 to 65
                // seconds after the last one.
                Thread.Sleep(5000);
            }
        }
        /// <summary>
        /// 定期的に呼び出される処理
        /// </summary>
        private async Task doUpdateBookingStatus()
        {
            int interval = context.getCheckInterval();
            // Whole seconds of local time. The last-check fields start at 0, so both the schedule
            // update and the student update fire on the first pass.
            long currentTickSecond = DateTime.Now.Ticks / TimeSpan.TicksPerSecond;
            // The test is strictly greater, so with an interval of 60 an update needs at least 61
            // seconds since the last one.
            if (currentTickSecond - lastCheckedTickSecond > interval)
            {
                writeLog( "start updating booking status" );
                // 事前に Booking のリストを取得して、講師ID のリストを作成する
                List<Booking> bookingList = context.getBookingList();
                List<Int32> teacherList = new List<int>();
                foreach( Booking book in bookingList )
                {
                    // Inactive bookings are skipped. Each teacher is listed once,
                    // however many bookings name them.
                    if (book.booking_flag == Booking.BOOKING_FLAG.INACTIVE)
                    {
                        continue;
                    }

                    // A teacher named by several active bookings is fetched only once per pass.
                    if (false == teacherList.Contains(book.teacher_id))
                    {
                        teacherList.Add(book.teacher_id);
                    }
                }

                // Returns once every teacher's update has taken a slot and started. It does not
                // wait for the fetches to end, and lastCheckedTickSecond is set right after.
                updateLessonSchedule( teacherList );
                // 最終確認日時を更新
                lastCheckedTickSecond = currentTickSecond;
                writeLog( "booking status was updated" );
                // MainForm に GUI更新を依頼するイベントを発行
                this.context.setTeacherScheduleUpdateTime(System.DateTime.Now);
            }
            // After a success the next try waits 3600 seconds, and after a failure it waits 300
            // seconds. The fail count is reset only on success, so after four failures in a row
            // student information is no longer updated by this instance.
            if ( currentTickSecond - lastStudentInfoUpdateTickSecond > studentInfoUpdatePeriod
                && currentTickSecond - lastStudentInfoCheckTickSecond > StudentStatusCheckMinInterval
                && studentStatusCheckFailCount < StudentStatusCheckMaxRetry )
            {
                try
                {
                    writeLog( "updating student infomation");
                    // Awaited inside the loop, so no other pass starts until the student update
                    // finishes or throws.
                    if (await context.updateStudentInfo() == true)
                    {
                        writeLog( "update student infomation successfully finished" );
                        // 前回更新からの時間 が間隔 period 以上
                        lastStudentInfoUpdateTickSecond = currentTickSecond;
                        studentStatusCheckFailCount = 0;
                    }
                    else
                    {
                        writeLog( "update student infomation fail" );
                        studentStatusCheckFailCount++;
                    }

                    // Set for both success and failure. An exception counts as a failure too.
                    lastStudentInfoCheckTickSecond = currentTickSecond;

                }
                catch (Exception e)
                {
                    writeLog( "error to update student infomation" );
                    writeLog( e.ToString() );
                    studentStatusCheckFailCount++;
                    lastStudentInfoCheckTickSecond = currentTickSecond;
                }
            }
        }
        /// <summary>
        /// 講師スケジュールの更新処理
        /// </summary>
        /// <param name="target"></param>
        private void updateLessonSchedule(List<Int32> targetTeacherIdList)
        {
            Task.Run(() =>
            {
                foreach (int teacherId in targetTeacherIdList)
                {
                    startUpdateLessonSchedule(teacherId);
                }
            }).Wait();
        }

        /// <summary>
        /// 講師スケジュールの更新スレッドを開始する際に
        /// 同時に実行できるスレッド数を制御する
        /// </summary>
        /// <param name="teacherId"></param>
        /// <returns></returns>
        private async Task startUpdateLessonSchedule(Int32 teacherId)
        {
            // While all 8 slots are busy, this logs a waiting line every 300 ms for each blocked
            // teacher.
            while ( false == updateLessonPool.WaitOne(300) )
            {
                writeLog( "Waiting semaphore for teacherId=" + teacherId );
            }

            try
            {
                await updateTeacherLessonSchedule(teacherId);
            }
            catch ( Exception e )
            {
                writeLog( "Exception in updateLessonSchedule(): " + e.Message + ", " + e.StackTrace );
            }
            finally
            {
               // The slot is held until the fetch and parse have ended, and it is given back even
               // when they throw.
               updateLessonPool.Release();
            }
        }

        /// <summary>
        /// 講師のスケジュール確認を行う - 個別処理
        /// </summary>
        /// <param name="target"></param>
        private async Task updateTeacherLessonSchedule(Int32 teacherId)
        {
            writeLog( "checking schedule. teacherId=" + teacherId );
            WebScraper scraper = new WebScraper();
            String url = "http://eikaiwa.dmm.com/teacher/index/" + teacherId + "/";
            try
            {
                // On a fetch error the method logs and returns, and the context gets no schedule
                // list for this teacher on this pass.
                await scraper.fetch(url);
            }
            catch (Exception e)
            {
                writeLog( "fetch error: " + url + ", " + e.Message );
                return;
            }

            // The raw page is written out under a name built from the teacher id before it is
            // parsed.
            QuickBookerOperationLog.writeDownloadFile(scraper.getContent(), "teacherSchedule" + teacherId + ".html");

            // 講師情報を切り出す
            scraper.clipOut("<div class=\"area-schedules\">", "</div><!-- /area-schedules -->");
            // 不要な外側の情報を削除
            scraper.removeHeadTo("<div class=\"schedules-list\">");
            // Only the rows of the schedules list remain. The first row holds slot start times,
            // and each later row begins with a date cell.
            scraper.removeTailFrom("</div><!-- /schedules-list -->");

            // TRタグをリストにして出力
            List<String> trList = scraper.topLevelToArray();

            // table データをリストを要素に持つリストとして出力
            List<List<String>> tableList = new List<List<string>>();
            // Each row becomes a list of cell texts, so tableList is a grid of strings indexed by
            // row and then column.
            foreach (string trContent in trList)
            {
                WebScraper trScraper = new WebScraper(trContent);
                trScraper.removeTopLevelTag();                                    // TR タグを削除して 中身の TD タグのリストにする
                List<String> tdList = trScraper.topLevelToArray();
                List<String> dataRow = new List<string>();
                foreach (string tdContent in tdList)
                {
                    // TDの中の文字列だけにする
                    WebScraper tdScraper = new WebScraper(tdContent);
                    String data = tdScraper.getText();
                    dataRow.Add(data);
                }
                tableList.Add(dataRow);
            }

            int i = 1;
            List<TimeSpan> diffList = new List<TimeSpan>();
            // The header row sets one offset per column. A page with no rows makes First() throw,
            // and startUpdateLessonSchedule logs that exception.
            foreach (string td in tableList.First())
            {
                /**
                 * リストの先頭要素は空白になるはず。2番目以降の要素を試す。
                 * 末尾にある " *" を消す。
                 **/
                String replaced = Regex.Replace(td, @"[^0-9\:]*", "");
                // Every character but digits and colons is stripped first, so "24:30 *" becomes
                // "24:30" and splits into "24" and "30".
                String[] hours = replaced.Split(':');
                int hour;
                if (replaced.Length < 1 || !Int32.TryParse(hours[0], out hour))
                {
                    // The fallback comes from the column position: i=2 gives 2:00 and i=3 gives
                    // 2:30.
                    hour = 1 + (i / 2);
                }
                int minute;
                if (hours.Length < 2 || !Int32.TryParse(hours[1], out minute))
                {
                    minute = (i % 2 == 0 ? 0 : 30);
                }
                // Hours of 24 or more are kept, so 24:30 becomes one day and 30 minutes and lands
                // on the next day.
                diffList.Add(new TimeSpan(0, hour, minute, 0));
                i++;
            }

            // 先頭行は開始時刻だけが並んでいるので取り除く
            tableList.RemoveAt(0);

            // Dates that the ja-JP culture can parse are used directly, and other text falls
            // through to the month-day pattern below.
            CultureInfo jaJP = new CultureInfo("ja-JP");
            List<Schedule> scheduleList = new List<Schedule>();
            foreach (List<String> row in tableList )
            {
                String date = row[0];
                for (int col = 1; col < row.Count; col++)
                {
                    DateTime baseTime;
                    // If this fails and the pattern below does not match, baseTime stays
                    // DateTime.MinValue and the slot time becomes only its offset.
                    if (DateTime.TryParse(date, jaJP, DateTimeStyles.AssumeLocal, out baseTime) == false)
                    {
                        // Matches text such as "12月3日(水)". An empty month or day group makes
                        // Int32.Parse throw.
                        Regex re = new Regex(@"([0-9]*)月([0-9]*)日", RegexOptions.IgnoreCase);
                        Match m = re.Match(date);
                        if (m.Success)
                        {
                            // The year chosen is whichever of last year, this year or next year
                            // puts the date nearest to now.
                            Int32 curYear = DateTime.Now.Year;
                            Int32 targetMonth = Int32.Parse(m.Groups[1].Value);
                            Int32 targetDay = Int32.Parse(m.Groups[2].Value);
                            // February 29 becomes February 28 in a year that has no such day.
                            Func<int, DateTime> monthDayIn = year => new DateTime(year, targetMonth, Math.Min(targetDay, DateTime.DaysInMonth(year, targetMonth)));
                            DateTime prevYear = monthDayIn(curYear - 1);
                            DateTime currentYear = monthDayIn(curYear);
                            DateTime nextYear = monthDayIn(curYear + 1);

                            // For example, on 30 December a cell reading 1月2日 is about 362 days
                            // past in this year but 3 days ahead in the next year, so next year is
                            // chosen.
                            if (DateTime.Now > currentYear)
                            {
                                // 表示対象の月日が現在日時より前
                                if (DateTime.Now - currentYear > nextYear - DateTime.Now)
                                {
                                    // 表示年が翌年に最も近い
                                    baseTime = nextYear;
                                }
                                else
                                {
                                    // 表示年が現在年に最も近い
                                    baseTime = currentYear;
                                }
                            }
                            else if (DateTime.Now < currentYear)
                            {
                                // 表示対象の月日が現在日時より後
                                if (currentYear - DateTime.Now > DateTime.Now - prevYear )
                                {
                                    // 表示年が前年に最も近い
                                    baseTime = prevYear;
                                }
                                else
                                {
                                    // 表示年が現在年に最も近い
                                    baseTime = currentYear;
                                }
                            }
                            else
                            {
                                // The date equals now exactly, so the current year is used.
                                baseTime = currentYear;
                            }
                        }
                    }
                    Schedule bookStatus = new Schedule();
                    bookStatus.teacher_id = teacherId;
                    // diffList is indexed by the same column, so a row with more cells than the
                    // header row throws ArgumentOutOfRangeException.
                    bookStatus.start_time = baseTime + diffList[col];
                    // The slot's state is read from the cell's text.
                    bookStatus.schedule_status = Schedule.getScheduleStatus(row[col]);
                    scheduleList.Add(bookStatus);
                }
            }

            // The full list for this teacher is passed to the context in one call after the whole
            // table has been parsed.
            context.setTeacherScheduleStatusList( teacherId, scheduleList );
        }
    }
}
