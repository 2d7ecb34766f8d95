using System;
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace quickBooker
{
    /**
     * QuickBooker 用のデータベース処理クラス。
     */
    /// <summary>
    /// QuickBookerデータベースにアクセスするスレッドクラス
    /// </summary>
    class QucickBookerDatabaseAccessor
    {
        /// <summary>
        /// Returned by the int-returning request methods when a request does not finish within the
        /// wait limit. It is negative, so it never equals the 0 that several of those methods
        /// document as success.
        /// </summary>
        const int ERROR_CODE_DATABASE_REQUEST_TIMEOUT = -100;

        /// <summary>
        /// The body is empty, so every log call in this class produces no output.
        /// </summary>
        private static void writeLog( String msg )
        {
        }

        /// <summary>
        /// Lifecycle of the worker thread. The starter sets STARTING and the thread sets RUNNING. A
        /// stop request sets STOPPING, and the thread sets STOPPED when its loop ends.
        /// </summary>
        public enum TaskStatus
        {
            STARTING,
            RUNNING,
            STOPPING,
            STOPPED,
        }
        TaskStatus status;

        /// <summary>
        /// スレッド内で管理されるデータベース処理クラス
        /// </summary>
        QucickBookerDatabase db = null;

        /// <summary>
        /// DBのパス
        /// </summary>
        string databasePath;
        /// <summary>
        /// DBアクセスリクエストのキュー
        /// </summary>
        Queue<DatabaseRequest> requests;
        /// <summary>
        /// リクエスト更新通知
        /// </summary>
        EventWaitHandle requestWait;
        /// <summary>
        /// スレッド
        /// </summary>
        Thread accessorThread;
        /// <summary>
        /// 同期オブジェクト
        /// </summary>
        private object databaseSync = new Object();
        /// <summary>
        /// 再起動の同期オブジェクト
        /// </summary>
        private object restartSync = new Object();
        /// <summary>
        /// コンストラクタ
        /// </summary>
        /// <param name="dbpath">DBへのパス</param>
        public QucickBookerDatabaseAccessor(String dbpath)
        {
            databasePath = dbpath;
            // Auto-reset: each Set releases one WaitOne. A Set made while the worker is busy stays
            // signalled, so the next wait returns at once instead of sleeping on a queued request.
            requestWait = new EventWaitHandle(false, EventResetMode.AutoReset);
            requests = new Queue<DatabaseRequest>();
            // The worker starts here, so requests can be queued at once. They stay in the queue
            // until the thread has opened the database.
            startDatabaseAccessTask();
        }
        /// <summary>
        /// デストラクタ
        /// </summary>
        ~QucickBookerDatabaseAccessor()
        {
            stopDatabaseAccessTask();
        }
        /// <summary>
        /// DB アクセス スレッド開始
        /// </summary>
        private void startDatabaseAccessTask()
        {
            // Set before the thread exists, so status does not read STOPPED between a restart and
            // the thread's first step.
            status = TaskStatus.STARTING;
            accessorThread = new Thread(new ParameterizedThreadStart(this.dbAccessor));
            // A background thread, so the program ends when its window closes.
            accessorThread.IsBackground = true;
            accessorThread.Start(databasePath);
        }
        /// <summary>
        /// DB アクセス スレッド停止
        /// </summary>
        private void stopDatabaseAccessTask()
        {
            // The worker reads status only between requests and after each wait of up to 500 ms.
            // This poll therefore returns once the current request and loop pass are done, or
            // once the thread has ended, should it set STOPPED just before STOPPING is written.
            if (status != TaskStatus.STOPPED)
            {
                status = TaskStatus.STOPPING;
                while (status != TaskStatus.STOPPED && accessorThread.IsAlive)
                {
                    Thread.Sleep(100);
                }
            }
        }
        /// <summary>
        /// リクエストをキューに追加
        /// </summary>
        /// <param name="req">追加するリクエスト</param>
        private void addRequest(DatabaseRequest req)
        {
            writeLog( "DB access request added to queue: " + req.infoString() );
            // The queue is shared with the worker thread, and every enqueue and dequeue takes
            // databaseSync.
            lock (this.databaseSync)
            {
                requests.Enqueue(req);
            }
            // Signalled after the enqueue, so the woken worker finds the request already queued.
            requestWait.Set();
        }
        /// <summary>
        /// DBアクセス・スレッド
        /// </summary>
        /// <param name="dbpathObj"></param>
        private void dbAccessor( object dbpathObj )
        {
            String dbPath = (String)dbpathObj;

            // db outlives the thread. The first run creates and initializes it, and a thread
            // started after an abort only reopens the same instance.
            if (db == null)
            {
                db = new QucickBookerDatabase(dbPath);
                db.openDatabase();
                db.initDatabase();
            }
            else
            {
                db.openDatabase();
            }

            try
            {
                this.status = TaskStatus.RUNNING;
                while (this.status == TaskStatus.RUNNING)
                {

                    // Requests run one at a time on this thread in the order they were queued, so
                    // perform calls do not overlap.
                    while (requests.Count>0)
                    {
                        DatabaseRequest req;
                        lock (this.databaseSync)
                        {
                            req = requests.Dequeue();
                        }
                        req.perform(ref db);
                    }
                    // Wakes on a new request or after 500 ms, which limits how long a stop request
                    // goes unseen while the queue is empty.
                    requestWait.WaitOne(500);
                }
            }
            catch (ThreadAbortException e)
            {
                // Reached when waitForRequestCompleted aborts this thread. The runtime rethrows
                // ThreadAbortException at the end of this block, so STOPPED has to be set here.
                // The lines after the try only run on a normal loop exit.
                writeLog("Database access task aborted.");
                // abort後の処理
                db.closeDatabase();
                status = TaskStatus.STOPPED;
            }
            // 終了時処理
            db.closeDatabase();
            status = TaskStatus.STOPPED;
        }

        /// <summary>
        /// DBアクセス終了まで待機
        /// </summary>
        /// <param name="req"></param>
        /// <returns></returns>
        private Boolean waitForRequestCompleted(DatabaseRequest req)
        {
            Thread worker = accessorThread;
            Boolean res = req.wait();

            // A timeout is taken to mean the worker is stuck in its current request. The thread is
            // aborted and a new one is started on the same db and queue, so requests still queued
            // run on the new thread. The RUNNING check avoids a restart while a stop is already
            // under way. Callers that time out together restart the worker they waited on once;
            // the others find it already replaced.
            lock (restartSync)
            {
                if (res == false && this.status == TaskStatus.RUNNING && accessorThread == worker)
                {
                    writeLog("restarting Database access task");
                    accessorThread.Abort();
                    writeLog("waiting for Database access task stopped");
                    // Abort raises ThreadAbortException in the worker, and this wait lasts until its
                    // catch block sets STOPPED.
                    this.stopDatabaseAccessTask();
                    writeLog("previous Database access task was stopped");
                    this.startDatabaseAccessTask();

                    writeLog("restarted Database access task");
                }
            }

            return res;
        }

        /// <summary>
        /// QuickBookerのDBアクセスリクエスト
        /// </summary>
        private class DatabaseRequest
        {
            /// <summary>
            /// One entry per database method; perform maps each to its call and its parameter
            /// casts.
            /// </summary>
            public enum Function
            {
                registerConfig,
                selectConfig,
                getBookingList,
                getScheduleList,
                registerTeacher,
                selectTeacherInfo,
                registerBookingConfig,
                deleteBookingConfig,
                changeBookingPriority,
                selectScheduleChangeLog,
                insertSchedule,
                registerScheduleChangeLog,
            };
            // アクセスする関数
            Function function;
            // 関数に渡すパラメーター
            ArrayList parameter;
            // 実行結果
            Object result;
            // 実行終了通知オブジェクト
            ManualResetEvent completeEvent;
            /// <summary>
            /// コンストラクタ
            /// </summary>
            /// <param name="func"></param>
            public DatabaseRequest(Function func)
            {
                function = func;
                parameter = new ArrayList();
                // Manual reset keeps the event set once signalled, so wait() still succeeds if
                // called after perform has finished.
                completeEvent = new ManualResetEvent(false);
            }
            /// <summary>
            /// 関数に渡すパラメーターを追加
            /// </summary>
            /// <param name="param"></param>
            public void appendParameter(object param)
            {
                // Parameters must be appended in the order and exact types that perform casts them
                // to. An int must be boxed as int, since unboxing a long as int throws on the
                // worker thread.
                parameter.Add(param);
            }
            /// <summary>
            /// アクセス処理の実行
            /// </summary>
            /// <param name="db"></param>
            public void perform(ref QucickBookerDatabase db )
            {
                writeLog("perform DB access: " + this.function.ToString());
                switch (function)
                {
                    case Function.registerConfig:
                        result = db.registerConfig((String)parameter[0], (String)parameter[1]);
                        break;

                    case Function.selectConfig:
                        result = db.selectConfig((String)parameter[0]);
                        break;

                    case Function.getBookingList:
                        result = db.getBookingList();
                        break;

                    case Function.getScheduleList:
                        result = db.getScheduleList((int)parameter[0], (DateTime)parameter[1], (DateTime)parameter[2]);
                        break;

                    case Function.registerTeacher:
                        result = db.registerTeacher((Teacher)parameter[0]);
                        break;

                    case Function.selectTeacherInfo:
                        result = db.selectTeacherInfo((int)parameter[0]);
                        break;

                    case Function.registerBookingConfig:
                        result = db.registerBookingConfig((Booking)parameter[0]);
                        break;

                    case Function.deleteBookingConfig:
                        result = db.deleteBookingConfig((int)parameter[0]);
                        break;

                    case Function.changeBookingPriority:
                        // No result is stored here, so result stays null. The public
                        // changeBookingPriority returns 0 without reading it.
                        db.changeBookingPriority((int)parameter[0], (int)parameter[1]);
                        break;

                    case Function.selectScheduleChangeLog:
                        result = db.selectScheduleChangeLog((int)parameter[0], (DateTime)parameter[1], (DateTime)parameter[2]);
                        break;

                    case Function.insertSchedule:
                        result = db.insertSchedule((int)parameter[0], (DateTime)parameter[1], (Schedule.STATUS)parameter[2]);
                        break;

                    case Function.registerScheduleChangeLog:
                        result = db.registerScheduleChangeLog((int)parameter[0], (DateTime)parameter[1], (ScheduleChangeLog.CHANGE_ACTION)parameter[2]);
                        break;
                }

                // Signalled only after result is assigned, so a caller released by wait() reads
                // the finished result.
                completeEvent.Set();
                writeLog( "finished DB access: " + this.function.ToString() );
            }
            /// <summary>
            /// 処理終了まで待機
            /// </summary>
            /// <returns></returns>
            public Boolean wait()
            {
                // The 10 000 ms count starts when the caller begins waiting, so time spent queued
                // behind other requests counts toward the limit.
                Boolean res = completeEvent.WaitOne(10000);
                if ( res == false )
                {
                    writeLog( "DB access request TIMEOUT: " + this.function.ToString() );
                }

                return res;
            }

            public Object getResult()
            {
                return result;
            }

            public String infoString()
            {
                return function.ToString();
            }
        };

        /// <summary>
        /// Configテーブルから取得
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>
        public String selectConfig( String key )
        {
            // Each public method below queues one request and blocks the calling thread for up to
            // 10 s. On timeout it returns a fallback instead of the result; here that is an empty
            // string.
            DatabaseRequest req = new DatabaseRequest(DatabaseRequest.Function.selectConfig);

            req.appendParameter(key);
            addRequest(req);

            if ( waitForRequestCompleted(req) == false )
            {
                return "";
            }

            return (String)req.getResult();
        }

        public List<Booking> getBookingList()
        {
            DatabaseRequest req = new DatabaseRequest(DatabaseRequest.Function.getBookingList);

            addRequest(req);

            if (waitForRequestCompleted(req) == false)
            {
                // Returns an empty list on timeout, so callers cannot tell a timeout from no rows.
                return new List<Booking>();
            }

            return (List<Booking>)req.getResult();
        }

        /// <summary>
        /// Schedule テーブルから取得
        /// </summary>
        /// <param name="teacherId">この講師IDと一致したレコードを返す</param>
        /// <param name="fromTime">Schedule.start_time が指定日時以降のレコードを返す</param>
        /// <param name="toTime">Schedule.start_time が指定日時以前のレコードを返す</param>
        /// <returns>Schedule のリスト</returns>
        public List<Schedule> getScheduleList(int teacherId, DateTime fromTime, DateTime toTime)
        {
            DatabaseRequest req = new DatabaseRequest(DatabaseRequest.Function.getScheduleList);

            req.appendParameter(teacherId);
            req.appendParameter(fromTime);
            req.appendParameter(toTime);
            addRequest(req);

            if ( waitForRequestCompleted(req) == false )
            {
                return new List<Schedule>();
            }

            return (List<Schedule>)req.getResult();
        }
        /// <summary>
        /// 講師テーブルに登録
        /// </summary>
        /// <param name="teacherData">登録する講師情報</param>
        /// <returns></returns>
        public int registerTeacher(Teacher teacherData)
        {
            DatabaseRequest req = new DatabaseRequest(DatabaseRequest.Function.registerTeacher);

            req.appendParameter(teacherData);
            addRequest(req);

            if (waitForRequestCompleted(req) == false)
            {
                return ERROR_CODE_DATABASE_REQUEST_TIMEOUT;
            }

            return (int)req.getResult();
        }
        /// <summary>
        /// 講師テーブルから取得
        /// </summary>
        /// <param name="teacherId">この講師IDと一致するレコードを返す</param>
        /// <returns>講師情報</returns>
        public Teacher selectTeacherInfo( int teacherId )
        {
            DatabaseRequest req = new DatabaseRequest(DatabaseRequest.Function.selectTeacherInfo);

            req.appendParameter(teacherId);
            addRequest(req);

            if ( waitForRequestCompleted(req) == false )
            {
                return null;
            }

            return  (Teacher)req.getResult();
        }
        /// <summary>
        /// Configテーブルに登録
        /// </summary>
        /// <param name="key"></param>
        /// <param name="value"></param>
        /// <returns>成功した場合 0、失敗した場合 0 以外</returns>
        public int registerConfig( string key, string value)
        {
            DatabaseRequest req = new DatabaseRequest(DatabaseRequest.Function.registerConfig);

            req.appendParameter(key);
            req.appendParameter(value);
            addRequest(req);

            if ( waitForRequestCompleted(req) == false )
            {
                return ERROR_CODE_DATABASE_REQUEST_TIMEOUT;
            }

            return (int)req.getResult();
        }
        /// <summary>
        /// BookingConfigテーブルに登録
        /// </summary>
        /// <param name="bookingConfig"></param>
        /// <returns>成功した場合 0、失敗した場合 0 以外</returns>
        public int registerBookingConfig(Booking bookingConfig)
        {
            DatabaseRequest req = new DatabaseRequest(DatabaseRequest.Function.registerBookingConfig);

            req.appendParameter(bookingConfig);
            addRequest(req);

            if (waitForRequestCompleted(req) == false)
            {
                return ERROR_CODE_DATABASE_REQUEST_TIMEOUT;
            }

            return (int)req.getResult();
        }
        /// <summary>
        /// BookingConfigテーブルから削除
        /// </summary>
        /// <param name="bookingId"></param>
        /// <returns>成功した場合 0、失敗した場合 0 以外</returns>
        public int deleteBookingConfig(int bookingId)
        {
            DatabaseRequest req = new DatabaseRequest(DatabaseRequest.Function.deleteBookingConfig);

            req.appendParameter(bookingId);
            addRequest(req);

            if (waitForRequestCompleted(req) == false)
            {
                return ERROR_CODE_DATABASE_REQUEST_TIMEOUT;
            }

            return (int)req.getResult();
        }
        /// <summary>
        /// BookingConfigテーブルの booking_order と booking_priority を更新
        /// </summary>
        /// <param name="bookingId">booking_id</param>
        /// <param name="newIndex">新しい booking_priority</param>
        /// <returns>成功した場合 0、失敗した場合 0 以外</returns>
        public int changeBookingPriority(int bookingId, int newIndex)
        {
            DatabaseRequest req = new DatabaseRequest(DatabaseRequest.Function.changeBookingPriority);

            req.appendParameter(bookingId);
            req.appendParameter(newIndex);
            addRequest(req);

            if (waitForRequestCompleted(req) == false)
            {
                return ERROR_CODE_DATABASE_REQUEST_TIMEOUT;
            }

            // Returns 0 whenever the request finished in time, since the database method returns
            // nothing.
            return 0;
        }

        /// <summary>
        /// ScheduleChangeLog テーブルから取得
        /// </summary>
        /// <param name="teacherId">この講師IDと一致したレコードを返す</param>
        /// <param name="fromTime">ScheduleChangeLog.start_time が指定日時以降のレコードを返す</param>
        /// <param name="toTime">ScheduleChangeLog.start_time が指定日時以前のレコードを返す</param>
        /// <returns>ScheduleChangeLog のリスト</returns>
        public List<ScheduleChangeLog> selectScheduleChangeLog(int teacherId, DateTime fromTime, DateTime toTime)
        {
            DatabaseRequest req = new DatabaseRequest(DatabaseRequest.Function.selectScheduleChangeLog);

            req.appendParameter(teacherId);
            req.appendParameter(fromTime);
            req.appendParameter(toTime);
            addRequest(req);

            if (waitForRequestCompleted(req) == false)
            {
                return new List<ScheduleChangeLog>();
            }

            return (List<ScheduleChangeLog>)req.getResult();
        }
        /// <summary>
        /// レッスン予約可否レコードを登録
        /// </summary>
        /// <param name="teacherId"></param>
        /// <param name="startTime"></param>
        /// <param name="status"></param>
        /// <returns></returns>
        public int insertSchedule(int teacherId, DateTime startTime, Schedule.STATUS status)
        {
            DatabaseRequest req = new DatabaseRequest(DatabaseRequest.Function.insertSchedule);

            req.appendParameter(teacherId);
            req.appendParameter(startTime);
            req.appendParameter(status);
            addRequest(req);

            if (waitForRequestCompleted(req) == false)
            {
                return ERROR_CODE_DATABASE_REQUEST_TIMEOUT;
            }

            return (int)req.getResult();
        }
        /// <summary>
        /// ScheduleChangeLog を登録
        /// </summary>
        /// <param name="teacherId">講師ID</param>
        /// <param name="startTime">開始時刻</param>
        /// <param name="action">行動</param>
        /// <returns></returns>
        public int registerScheduleChangeLog(int teacherId, DateTime startTime, ScheduleChangeLog.CHANGE_ACTION action)
        {
            DatabaseRequest req = new DatabaseRequest(DatabaseRequest.Function.registerScheduleChangeLog);

            req.appendParameter(teacherId);
            req.appendParameter(startTime);
            req.appendParameter(action);
            addRequest(req);

            if (waitForRequestCompleted(req) == false)
            {
                return ERROR_CODE_DATABASE_REQUEST_TIMEOUT;
            }

            return (int)req.getResult();
        }
    }
}
