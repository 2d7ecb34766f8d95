/*
 * Stores teachers, per-slot schedule statuses, a schedule change history, lessons, booking rules
 * and key/value settings in one SQLite connection, with almost every method locking on dbSync
 * around a single SQL command. The constructor only builds the connection; openDatabase must open
 * it before initDatabase creates the tables and before any query runs. Failures are logged through
 * writeLog instead of thrown, so callers see 0, -1, null, NotFound or a short or empty list. Times
 * are stored as Unix seconds: each DateTime goes to UTC, is formatted "yyyy-MM-dd HH:mm:ss" and
 * passed to strftime('%s', …), and reads turn it back with datetime(…, 'unixepoch', 'localtime').
 * Booking priorities are renumbered by reorderBooking after every insert, update, delete or move,
 * so the priority order stays a dense list spaced by priorityGap.
 */
using System;
using System.Collections.Generic;
using System.Data.SQLite;
using System.Data;
using System.Data.Common;

namespace quickBooker
{
    class QucickBookerDatabase
    {
        /// <summary>
        /// The one connection every method uses; it stays null if the constructor's
        /// SQLiteConnection call threw, and openDatabase then catches the resulting exception and
        /// returns -1.
        /// </summary>
        private SQLiteConnection db;
        /// <summary>
        /// Spacing between neighbouring booking priorities after reorderBooking (10, 20, 30, …);
        /// the gap lets changeBookingPriority slot a row between two others with a value like 21
        /// before renumbering.
        /// </summary>
        private const int priorityGap = 10;
        /// <summary>
        /// Lock guarding db. Monitor locks are reentrant on one thread, so createDatabase taking it
        /// again inside initDatabase's lock does not block.
        /// </summary>
        private object dbSync = new object();

        /// <summary>
        /// Only builds the connection object from the path; the file is not opened here, so
        /// openDatabase has to run before any other call. A failure is logged and leaves db null.
        /// </summary>
        public QucickBookerDatabase(string dbpath)
        {
            lock (dbSync)
            {
                try
                {
	                db = new SQLiteConnection("Data Source=" + dbpath);
                }
                catch (Exception)
                {
	                writeLog ("unable open DataBase file. " + dbpath);
                }
            }
        }

        /// <summary>
        /// Returns 0 on success and -1 when createDatabase throws. The statements need an open
        /// connection, so openDatabase is expected to have succeeded first; otherwise this returns
        /// -1.
        /// </summary>
        public int initDatabase()
        {
	        int res = 0;

            lock (dbSync)
            {
		        try
		        {
			        createDatabase();
		        }
		        catch(Exception)
		        {
			        res = -1;
			        writeLog("unable initialize DataBase");
		        }
            }
	
	        return res;
        }

        /// <summary>
        /// Returns 0 after opening db, or -1 after logging when Open throws.
        /// </summary>
        public int openDatabase() 
        {
	        int res = 0;
	
            lock (dbSync)
            {
		        try
		        {
			        db.Open();
		        }
		        catch(Exception)
		        {
			        res = -1;
			        writeLog("unable to open DataBase");
		        }
            }
	
	        return res;
        }

        /// <summary>
        /// Unlike the other data methods it does not take dbSync.
        /// </summary>
        public void closeDatabase() 
        {
	        db.Close();
        }

        /// <summary>
        /// Prefixes "Database: " and forwards to QuickBookerOperationLog.write; it is the only
        /// error report the methods here give besides their return values.
        /// </summary>
        private void writeLog(string msg)
        {
	        QuickBookerOperationLog.write("Database: " + msg);
        }

        /// <summary>
        /// Concatenates every statement into one command text and runs them with a single
        /// ExecuteNonQuery, which executes semicolon-separated statements in order. Because each
        /// table uses IF NOT EXISTS, calling this on an existing file leaves its tables and rows
        /// untouched.
        /// </summary>
        private void createDatabase()
        {
	        lock (dbSync)
	        {
		        using(var cd = new SQLiteCommand(db))
		        {
			        cd.CommandText = "PRAGMA auto_vacuum = 1;";

			        cd.CommandText += @"CREATE TABLE IF NOT EXISTS teacher (
                                teacher_id      INT PRIMARY KEY
                            ,   name    NVARCHAR
                            ,   name_ja    NVARCHAR
                            ,   image_path   NVARCHAR
                            ,   teacher_status  INT
                            );
                        ";

			        // The (teacher_id, start_time) key allows one row per teacher per slot, which
			        // is what lets insertSchedule's INSERT OR REPLACE overwrite an earlier status.
			        cd.CommandText += @"CREATE TABLE IF NOT EXISTS schedule (
                                teacher_id      INTEGER NOT NULL
                            ,   start_time      TIMESTAMP
                            ,   schedule_status INTEGER
                            ,   PRIMARY KEY(teacher_id, start_time)
                            );
                        ";

			        // No key is declared, so every logged change adds a row, repeats included.
			        cd.CommandText += @"CREATE TABLE IF NOT EXISTS schedule_change_log (
                                teacher_id      INTEGER NOT NULL
                            ,   start_time      TIMESTAMP
                            ,   action          INTEGER
                            ,   update_time     TIMESTAMP
                            );
                        ";

			        // Same key as schedule, so registerLesson's plain INSERT fails for a slot that
			        // already has a lesson; the error is logged and 0 is returned.
			        cd.CommandText += @"CREATE TABLE IF NOT EXISTS lesson (
                                teacher_id      INTEGER NOT NULL
                            ,   start_time      TIMESTAMP
                            ,   booked_time      TIMESTAMP
                            ,   booking_id      INTEGER
                            ,   PRIMARY KEY(teacher_id, start_time)
                            );
                        ";

			        // AUTOINCREMENT makes SQLite record the last issued id in sqlite_sequence,
			        // which registerBookingConfig reads back after an insert.
			        cd.CommandText += @"CREATE TABLE IF NOT EXISTS booking (
                                booking_id      INTEGER PRIMARY KEY AUTOINCREMENT
                            ,   priority        INTEGER
                            ,   booking_flag    INTEGER
                            ,   teacher_id      INTEGER
                            ,   relative_days   INTEGER
                            ,   from_date       TEXT
                            ,   to_date         TEXT
                            ,   from_time       TEXT
                            ,   to_time         TEXT
                            ,   weekday_flag    INT
                            ,   series          INT
                            ,   ticket          INT
                            );
                        ";

			        // config_key is the primary key, which is why registerConfig checks for an
			        // existing row before choosing UPDATE or INSERT.
			        cd.CommandText += @"CREATE TABLE IF NOT EXISTS config (
                                config_key      NVARCHAR PRIMARY KEY
                            ,   config_value    NVARCHAR
                            );
                        ";

			        // Errors here are logged and rethrown, so initDatabase returns -1 in this
			        // case.
			        try
			        {
				        cd.ExecuteNonQuery();
			        }
			        catch(Exception e)
			        {
				        writeLog("createDatabase: " + e.ToString());
				        throw;
			        }
		        }
	        }
        }
        /// <summary>
        /// Empties every table except config inside one transaction; if a DELETE fails the error is
        /// logged and the transaction is disposed without Commit, so the deletes roll back. It then
        /// closes and reopens the connection and runs VACUUM. Deleting from booking does not clear
        /// its sqlite_sequence entry, so later booking ids continue above the old highest id.
        /// </summary>
        public void truncateAllTable() 
        {
	        lock (dbSync)
	        {
		        using (SQLiteTransaction t = db.BeginTransaction())
		        {
			        using(var cd = new SQLiteCommand(db))
			        {
				        // Binding the command to t keeps all five DELETEs in the transaction; none
				        // of them become permanent until Commit.
				        cd.Transaction = t;

				        cd.CommandText = @"DELETE FROM teacher;";
				        cd.CommandText += @"DELETE FROM lesson;";
				        cd.CommandText += @"DELETE FROM schedule;";
				        cd.CommandText += @"DELETE FROM schedule_change_log;";
				        cd.CommandText += @"DELETE FROM booking;";

				        try
				        {
					        cd.ExecuteNonQuery();
					        t.Commit();
				        }
				        catch(Exception e)
				        {
					        writeLog("truncateAllTable: " + e.ToString());
				        }
			        }
		        }

		        // These two calls sit outside any try, so an exception from Close or Open reaches
		        // the caller instead of being logged.
		        db.Close();
		        db.Open();

		        using(var cd = new SQLiteCommand(db))
		        {
			        // VACUUM rebuilds the file to give back the pages freed by the deletes; SQLite
			        // refuses it inside an open transaction, which is why it runs after the
			        // transaction block.
			        cd.CommandText = "VACUUM;";

			        try
			        {
				        cd.ExecuteNonQuery();
			        }
			        catch(Exception e)
			        {
				        writeLog("VACUUM: " + e.ToString());
			        }
		        }
	        }
        }

        /// <summary>
        /// Returns the inserted row count: 1 on success, 0 when the insert fails, for example on a
        /// teacher_id already present. The three text fields go in as parameters with null replaced
        /// by an empty string; the two integers are formatted straight into the SQL.
        /// </summary>
        public int registerTeacher(Teacher teacherData)
        {
	        int res = 0;
	
	        lock (dbSync)
	        {
		        using(var cd = new SQLiteCommand(db))
		        {
			        cd.CommandText = string.Format(
                            @"INSERT INTO teacher
                            (teacher_id, name, name_ja, image_path, teacher_status)
                            VALUES ({0},@name,@name_ja,@image_path,{1})",
                            teacherData.teacher_id, teacherData.teacher_status);
			        cd.Parameters.AddWithValue("@name", teacherData.name ?? "");
			        cd.Parameters.AddWithValue("@name_ja", teacherData.name_ja ?? "");
			        cd.Parameters.AddWithValue("@image_path", teacherData.image_path ?? "");

			        try
			        {
				        res = cd.ExecuteNonQuery();
			        }
			        catch(Exception e)
			        {
				        writeLog("registerTeacher: " + e.ToString());
			        }
		        }
	        }

	        return res;
        }

        /// <summary>
        /// Writes or overwrites the status of one slot and returns the row count SQLite reports, 0
        /// on error. A DateTime of Unspecified kind is treated as local by ToUniversalTime: a local
        /// 19:30 on a machine at UTC+9 is written as 10:30:00 UTC, and strftime('%s', …) turns that
        /// text into Unix seconds.
        /// </summary>
        public int insertSchedule(int teacherId, DateTime startTime, Schedule.STATUS status) 
        {
	        int res = 0;

	        lock (dbSync)
	        {
		        using(var cd = new SQLiteCommand(db))
		        {
			
			        int st = (int)status;
			        cd.CommandText = string.Format (
                            @"  INSERT OR REPLACE INTO schedule
                                (teacher_id, start_time, schedule_status)
                            VALUES
                                ({0}, strftime('%s','{1}'), {2})", 
                                teacherId, startTime.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss"), st
                            );

			        try
			        {
				        res = cd.ExecuteNonQuery();
			        }
			        catch(Exception e)
			        {
				        writeLog("insertSchedule: " + e.ToString());
			        }
		        }
	        }

	        return res;
        }

        /// <summary>
        /// Changes only the status of an existing slot and returns 0 when no row matches, so
        /// callers can tell a missing slot from an updated one. The format drops fractions of a
        /// second, so two times that differ only below a second address the same row.
        /// </summary>
        public int updateSchedule(int teacherId, DateTime startTime, Schedule.STATUS status) 
        {
	        int res = 0;

	        lock (dbSync)
	        {
		        using(var cd = new SQLiteCommand(db))
		        {
			        int st = (int)status;
			        cd.CommandText = string.Format(
                            @"  UPDATE schedule
                            SET
                                schedule_status = {0} 
                            WHERE
                                teacher_id = {1} AND start_time = strftime('%s','{2}');", 
                                st, teacherId, startTime.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss"));

			        try
			        {
				        res = cd.ExecuteNonQuery();
			        }
			        catch(Exception e)
			        {
				        writeLog("updateSchedule: " + e.ToString());
			        }
		        }
	        }

	        return res;
        }
        /// <summary>
        /// Returns the number of slots removed: 1 when the slot existed, 0 when it did not or the
        /// delete failed.
        /// </summary>
        public int deleteSchedule(int teacherId, DateTime startTime) 
        {
	        int res = 0;

	        lock (dbSync)
	        {
		        using(var cd = new SQLiteCommand(db))
		        {
			        cd.CommandText = string.Format(
                                                @"  DELETE FROM schedule WHERE teacher_id = {0} AND start_time = strftime('%s','{1}');", 
                                                teacherId, startTime.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss"));

			        try
			        {
				        res = cd.ExecuteNonQuery();
			        }
			        catch(Exception e)
			        {
				        writeLog("deleteSchedule: " + e.ToString());
			        }
		        }
	        }

	        return res;
        }

        /// <summary>
        /// Returns the teacher's slots with start times between fromTime and toTime, both ends
        /// inclusive, in ascending order. teacher_id is copied from the argument rather than read
        /// from the row. An error while reading is logged and the rows read so far are returned.
        /// </summary>
        public List<Schedule> getScheduleList(int teacherId, DateTime fromTime, DateTime toTime) 
        {
	        List<Schedule> list = new List<Schedule>();
	
	        lock (dbSync)
	        {
		        using(var cd = new SQLiteCommand(db))
		        {
			        cd.CommandText = string.Format(
                            @"  SELECT *, datetime(start_time, 'unixepoch', 'localtime') AS start_time_str 
                            FROM schedule 
                            WHERE
                                teacher_id = {0}
                                AND start_time >= strftime('%s','{1}')
                                AND start_time <= strftime('%s','{2}')
                            ORDER BY start_time;", 
                        teacherId, fromTime.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss"), toTime.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss"));

			        try
			        {
				        SQLiteDataReader sqlite_datareader = cd.ExecuteReader();
				        while (sqlite_datareader.Read()) 
				        {
                            Schedule sch = new Schedule();
                            sch.teacher_id = teacherId;

                            DateTime dt;
                            // datetime(…, 'localtime') gives "YYYY-MM-DD HH:MM:SS" text in local
                            // time; if parsing fails, start_time keeps whatever value a new
                            // Schedule holds.
                            if (DateTime.TryParse(sqlite_datareader["start_time_str"].ToString(), out dt))
                            {
                                sch.start_time = dt;
                            }

                            int sc;
                            if (int.TryParse(sqlite_datareader["schedule_status"].ToString(), out sc))
                            {
                                sch.schedule_status = (Schedule.STATUS)sc;
                            }

                            list.Add(sch);
				        }
				        sqlite_datareader.Close();
			        }
			        catch(Exception e)
			        {
				        writeLog("getScheduleList: " + e.ToString());
			        }
		        }
	        }

	        return list;
        }

        /// <summary>
        /// Returns NotFound when the slot has no row, when the stored status is not an integer, or
        /// when the query fails.
        /// </summary>
        public Schedule.STATUS getScheduleStatus(int teacherId, DateTime startTime) 
        {
	        Schedule.STATUS status = Schedule.STATUS.NotFound;

	        lock (dbSync)
	        {
		        using(var cd = new SQLiteCommand(db))
		        {
			        try
			        {
				        // The id is quoted as a text literal here, but the INTEGER affinity of
				        // teacher_id converts it before comparing, so it matches the same rows as
				        // the unquoted form used elsewhere.
				        cd.CommandText = string.Format("SELECT schedule_status FROM schedule WHERE teacher_id = '{0}' AND start_time = strftime('%s','{1}')", teacherId, startTime.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss"));
				        SQLiteDataReader sqlite_datareader = cd.ExecuteReader();
                        int tmp;
				        if (sqlite_datareader.Read () && int.TryParse(sqlite_datareader.GetValue (0).ToString(), out tmp))
                        {
                            status = (Schedule.STATUS)tmp;
				        }
				        sqlite_datareader.Close();
			        }
			        catch(Exception e)
			        {
				        writeLog("getScheduleStatus: " + e.ToString());
			        }

		        }
	        }

	        return status;
        }
        /// <summary>
        /// Appends one history row stamped with strftime('%s','now'), the current UTC time in
        /// seconds at the moment SQLite runs the insert; returns 1, or 0 on error.
        /// </summary>
        public int registerScheduleChangeLog(int teacherId, DateTime startTime, ScheduleChangeLog.CHANGE_ACTION action) 
        {
	        int res = 0;
	
	        lock (dbSync)
	        {
		        using(var cd = new SQLiteCommand(db))
		        {
			        int act = (int)action;
			        cd.CommandText = string.Format (@"INSERT INTO schedule_change_log (teacher_id, start_time, action, update_time) 
                            VALUES ({0},strftime('%s','{1}'),{2}, strftime('%s', 'now') )", 
                            teacherId, startTime.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss"), act);

			        try
			        {
				        res = cd.ExecuteNonQuery();
			        }
			        catch(Exception e)
			        {
				        writeLog("registerScheduleChangeLog: " + e.ToString());
			        }
		        }
	        }

	        return res;
        }
        /// <summary>
        /// Filters on update_time, when the change was logged, not on the slot's start time, and
        /// the range is half-open: from is included and to is not, unlike getScheduleList. Rows
        /// come oldest change first.
        /// </summary>
        public List<ScheduleChangeLog> selectScheduleChangeLog(int teacherId, DateTime fromTime, DateTime toTime) 
        {
	        List<ScheduleChangeLog> list = new List<ScheduleChangeLog>();
	
	        lock (dbSync)
	        {
		        using(var cd = new SQLiteCommand(db))
		        {
			        cd.CommandText = string.Format(
                            @"  SELECT *
                                , datetime(start_time, 'unixepoch', 'localtime') AS start_time_str
                                , datetime(update_time, 'unixepoch', 'localtime') AS update_time_str
                            FROM schedule_change_log
                            WHERE
                                teacher_id = {0} AND
                                update_time >= strftime('%s','{1}') AND
                                update_time < strftime('%s','{2}')
                            ORDER BY update_time;
                        ",
                        teacherId, fromTime.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss"), toTime.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss"));

			        try
			        {
				        SQLiteDataReader sqlite_datareader = cd.ExecuteReader();

				        while (sqlite_datareader.Read()) 
				        {
                            ScheduleChangeLog log = new ScheduleChangeLog();
                            log.teacher_id = teacherId;
                            // A NULL action reads as an empty string and Convert.ToInt32 throws on
                            // it; the catch then ends the loop and only the rows before it are
                            // returned.
                            log.action = (ScheduleChangeLog.CHANGE_ACTION)Convert.ToInt32(sqlite_datareader["action"].ToString());
                            // On a failed parse TryParse sets the out field to DateTime.MinValue.
                            DateTime.TryParse(sqlite_datareader["start_time_str"].ToString(), out log.start_time);
                            DateTime.TryParse(sqlite_datareader["update_time_str"].ToString(), out log.update_time);
                            list.Add(log);
				        }
				        sqlite_datareader.Close();
			        }
			        catch(Exception e)
			        {
				        writeLog("selectScheduleChangeLog: " + e.ToString());
			        }
		        }
	        }

	        return list;
        }

        /// <summary>
        /// The default bookingId of -1 is stored as SQL NULL; any other value is stored as given.
        /// booked_time is not set here and stays NULL.
        /// </summary>
        public int registerLesson(int teacherId, DateTime startTime, int bookingId = -1) 
        {
	        int res = 0;

	        lock (dbSync)
	        {
		        using(var cd = new SQLiteCommand(db))
		        {
			        cd.CommandText = string.Format(
                            @"INSERT INTO lesson (teacher_id, start_time, booking_id) VALUES ('{0}', strftime('%s','{1}'), {2})", 
                            teacherId, startTime.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss"), bookingId == -1 ? "NULL" : bookingId.ToString());

			        try
			        {
				        res = cd.ExecuteNonQuery();
			        }
			        catch(Exception e)
			        {
				        writeLog("registerLesson: " + e.ToString());
			        }
		        }
	        }

	        return res;
        }

        /// <summary>
        /// Returns the number of lessons removed, 0 when the slot had none or the delete failed.
        /// </summary>
        public int deleteLesson(int teacherId, DateTime startTime) 
        {
	        int res = 0;
	
	        lock (dbSync)
	        {
		        using(var cd = new SQLiteCommand(db))
		        {
			        cd.CommandText = string.Format(@"DELETE FROM lesson WHERE teacher_id = {0} AND  start_time = strftime('%s','{1}')", teacherId, startTime.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss"));

			        try
			        {
				        res = cd.ExecuteNonQuery();
			        }
			        catch(Exception e)
			        {
				        writeLog("deleteLesson: " + e.ToString());
			        }
		        }
	        }

	        return res;
        }

        /// <summary>
        /// Returns SQL expression text, not a value, so callers embed it unquoted; a local 08:00 on
        /// a UTC+9 machine gives strftime('%s', '… 23:00:00') dated the previous day.
        /// </summary>
        private string getDateValueString(DateTime dt)
        {
	        return "strftime('%s', '" + dt.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss") + "')";
        }
        /// <summary>
        /// Updates the booking whose id already exists, or inserts a new row and takes its
        /// AUTOINCREMENT id, then renumbers priorities. Returns the given id after an update, the
        /// new id after an insert, or -1 if the insert fails, in which case reorderBooking is
        /// skipped. The existence check is outside any try, so its exceptions reach the caller.
        /// </summary>
        public int registerBookingConfig(Booking bookingConfig) 
        {
	        int booking_id = bookingConfig.booking_id;
	
	        lock (dbSync)
	        {
		        using(var cd = new SQLiteCommand(db))
		        {
			        int cnt = 0;

			        cd.CommandText = string.Format("SELECT EXISTS(SELECT * FROM booking WHERE booking_id = {0});", booking_id);
			        SQLiteDataReader sqlite_datareader = cd.ExecuteReader();
			        if (sqlite_datareader.Read ()) 
			        {
				        int.TryParse (sqlite_datareader.GetValue (0).ToString (), out cnt);
			        }

			        sqlite_datareader.Close();


			        // EXISTS yields 1 or 0, so any id not in the table, such as 0 for a new
			        // Booking, takes the insert path.
			        if(cnt > 0)
			        {
				        // Null times become the SQL literal null; set ones become strftime
				        // expressions, so the column receives UTC seconds rather than a formatted
				        // date.
				        string from_time = bookingConfig.from_time == null ? "null" : getDateValueString((DateTime)bookingConfig.from_time);
				        string to_time = bookingConfig.to_time == null ? "null" : getDateValueString((DateTime)bookingConfig.to_time);
				        string from_date = bookingConfig.from_date == null ? "null" : getDateValueString((DateTime)bookingConfig.from_date);
				        string to_date = bookingConfig.to_date == null ? "null" : getDateValueString((DateTime)bookingConfig.to_date);

				        // The placeholders are out of order on purpose to match the argument list
				        // ({5} is booking_id). priority is left untouched, so an update keeps the
				        // booking's place in the order.
				        cd.CommandText = string.Format(
                                @"UPDATE booking
                                SET
                                      booking_flag = {0}
                                    , teacher_id = {1}
                                    , from_time =  {2}
                                    , to_time = {3}
                                    , weekday_flag = {4}
                                    , relative_days = {6}
                                    , from_date =  {7}
                                    , to_date = {8}
                                WHERE
                                    booking_id = {5};",
			                        (int)bookingConfig.booking_flag,
			                        bookingConfig.teacher_id,
			                        from_time,
			                        to_time,
			                        bookingConfig.weekday_flag,
			                        bookingConfig.booking_id,
			                        (int)bookingConfig.relative_days,
			                        from_date,
			                        to_date);

				        try
				        {
					        cd.ExecuteNonQuery();
				        }
				        catch(Exception e)
				        {
					        writeLog("registerBookingConfig(update): " + e.ToString());
				        }
			        }
			        else
			        {
				        string from_time = bookingConfig.from_time == null ? "null" : getDateValueString((DateTime)bookingConfig.from_time);
				        string to_time = bookingConfig.to_time == null ? "null" : getDateValueString((DateTime)bookingConfig.to_time);
				        string from_date = bookingConfig.from_date == null ? "null" : getDateValueString((DateTime)bookingConfig.from_date);
				        string to_date = bookingConfig.to_date == null ? "null" : getDateValueString((DateTime)bookingConfig.to_date);

				        cd.CommandText = string.Format(
                                @"INSERT INTO booking
                            (priority, booking_flag, teacher_id, from_time, to_time, weekday_flag, from_date, to_date, relative_days)
                        VALUES
                            ({0}, {1}, {2}, {3}, {4}, {5}, {6}, {7}, {8})",
				        bookingConfig.priority,
				        (int)bookingConfig.booking_flag,
				        bookingConfig.teacher_id,
				        from_time,
				        to_time,
				        bookingConfig.weekday_flag,
				        from_date,
				        to_date,
				        (int)bookingConfig.relative_days);

				        try
				        {
					        cd.ExecuteNonQuery();
				        }
				        catch(Exception e)
				        {
					        writeLog("registerBookingConfig(insert): " + e.ToString());
					        return -1;
				        }

				        // sqlite_sequence holds the highest id AUTOINCREMENT has issued for
				        // booking; with dbSync held, no other method here inserts a booking in
				        // between, so it is the row just inserted.
				        cd.CommandText = string.Format("SELECT seq FROM sqlite_sequence WHERE name = 'booking';");

				        try
				        {
					        sqlite_datareader = cd.ExecuteReader();
					
					        if (sqlite_datareader.Read()) 
					        {
						        // If the value does not parse, TryParse sets booking_id to 0 and
						        // that is returned.
						        int.TryParse(sqlite_datareader.GetValue(0).ToString(), out booking_id);
					        }
					        sqlite_datareader.Close();
				        }
				        catch(Exception e)
				        {
					        writeLog("registerBookingConfig(select): " + e.ToString());
				        }
			        }
		        }
	        }

	        // Runs after dbSync has been released; reorderBooking takes the lock again itself.
	        reorderBooking();

	        return booking_id;
        }
        /// <summary>
        /// Renumbers the rest afterwards, so the priorities stay 10, 20, 30… as
        /// changeBookingPriority's index calculation assumes.
        /// </summary>
        public int deleteBookingConfig(int bookingId)
        {
	        int res = 0;
	
	        lock (dbSync)
	        {
		        using(var cd = new SQLiteCommand(db))
		        {
			        cd.CommandText = string.Format(
                                    @"DELETE FROM booking WHERE booking_id = {0}",
			                        bookingId);

			        try
			        {
				        res = cd.ExecuteNonQuery();
			        }
			        catch(Exception e)
			        {
				        writeLog("deleteBookingConfig: " + e.ToString());
			        }
		        }
	        }

	        // Runs even when nothing was deleted or the delete failed, which leaves the priorities
	        // as they were.
	        reorderBooking();

	        return res;
        }

        /// <summary>
        /// Reads every booking in priority order and rewrites the priorities as 10, 20, 30, … in
        /// that order. Example: after changeBookingPriority gives C priority 1, rows C=1, A=10,
        /// B=20 become C=10, A=20, B=30. Each UPDATE runs on a second command while the reader is
        /// still open and commits on its own, so an error stops the loop and leaves the rows after
        /// it with their old values. Rows with equal priority come out in whatever order SQLite
        /// returns them.
        /// </summary>
        public void reorderBooking()
        {
	        lock (dbSync)
	        {
		        using(var cd = new SQLiteCommand(db))
		        {
			        cd.CommandText = string.Format(
                                    @"SELECT * FROM booking ORDER BY priority;");

			        try
			        {
				        int priority = priorityGap;
				        SQLiteDataReader sqlite_datareader = cd.ExecuteReader();
				        while (sqlite_datareader.Read()) 
				        {
					        int id = Convert.ToInt32(sqlite_datareader["booking_id"].ToString());
					
					        using(var cd2 = new SQLiteCommand(db))
					        {
						        cd2.CommandText = string.Format("UPDATE booking SET priority = {0} WHERE booking_id = {1};", priority, id);
						        cd2.ExecuteNonQuery();
					        }

					        priority += priorityGap;
				        }
				        sqlite_datareader.Close();
			        }
			        catch(Exception e)
			        {
				        writeLog("reorderBooking: " + e.ToString());
			        }
		        }
	        }
        }

        public void changeBookingPriority(int bookingId, int newIndex)
        {
	        // Assumes reorderBooking has already run, so priority 30 gives index 2. An unknown
	        // bookingId makes selectBookingInfo return null, and reading .priority then throws out
	        // of this method.
	        int curIndex = (selectBookingInfo(bookingId).priority / priorityGap) - 1;

	        // Index i starts at priority 10(i+1), so 10·newIndex+1 sits just before that slot.
	        // Moving A from index 0 to 2 in A=10, B=20, C=30, D=40 gives 21+10=31; the extra gap
	        // is needed because the others shift up once A leaves, so after renumbering the order
	        // is B, C, A, D. Moving up to index 1 gives 11, just after the first row.
	        int new_priority = priorityGap * newIndex + 1;
	        if (newIndex > curIndex)
	        {
		        new_priority += priorityGap;
	        }

	        lock (dbSync)
	        {
		        using(var cd = new SQLiteCommand(db))
		        {
			        cd.CommandText = string.Format(
                            @"UPDATE booking set priority = {0} WHERE booking_id = {1};", 
                        new_priority, bookingId);

			        try
			        {
				        cd.ExecuteNonQuery();
			        }
			        catch(Exception e)
			        {
				        writeLog("changeBookingPriority: " + e.ToString());
			        }
		        }
	        }

	        reorderBooking();
        }

        /// <summary>
        /// Returns every booking in priority order; the *_str columns add local-time text of the
        /// four stored times next to the raw columns, and each row is handed to the Booking
        /// constructor.
        /// </summary>
        public List<Booking> getBookingList()
        {
	        List<Booking> list = new List<Booking>();

	        lock (dbSync)
	        {
		        using(var cd = new SQLiteCommand(db))
		        {
			        cd.CommandText = string.Format(
                            @"SELECT *
                            , datetime(from_time, 'unixepoch', 'localtime') AS from_time_str
                            , datetime(to_time, 'unixepoch', 'localtime') AS to_time_str
                            , datetime(from_date, 'unixepoch', 'localtime') AS from_date_str
                            , datetime(to_date, 'unixepoch', 'localtime') AS to_date_str
                            FROM booking ORDER BY priority;");
			        try
			        {
				        SQLiteDataReader sqlite_datareader = cd.ExecuteReader();
				
				        while (sqlite_datareader.Read()) 
				        {
					        Booking bk = new Booking(sqlite_datareader);
					        list.Add(bk);
				        }
				        sqlite_datareader.Close();
			        }
			        catch(Exception e)
			        {
				        writeLog("getBookingList: " + e.ToString());
			        }
		        }
	        }

	        return list;
        }

        /// <summary>
        /// Returns null when no booking has the id or the query fails.
        /// </summary>
        public Booking selectBookingInfo(int bookingId) 
        {
	        Booking bk = null;

	        lock (dbSync)
	        {
		        using(var cd = new SQLiteCommand(db))
		        {
			        cd.CommandText = string.Format(
                            @"SELECT *
                            , datetime(from_time, 'unixepoch', 'localtime') AS from_time_str
                            , datetime(to_time, 'unixepoch', 'localtime') AS to_time_str
                            , datetime(from_date, 'unixepoch', 'localtime') AS from_date_str
                            , datetime(to_date, 'unixepoch', 'localtime') AS to_date_str
                            FROM booking WHERE booking_id = {0};", bookingId);

			        try
			        {
				        SQLiteDataReader sqlite_datareader = cd.ExecuteReader();
				
				        if (sqlite_datareader.Read()) 
				        {
					        bk = new Booking(sqlite_datareader);
				        }
				        sqlite_datareader.Close();
			        }
			        catch(Exception e)
			        {
				        writeLog("selectBookingInfo: " + e.ToString());
			        }
		        }
	        }

	        return bk;
        }

        /// <summary>
        /// Returns the first booking in priority order for the teacher whose from_time to to_time
        /// range, both ends inclusive, contains the lesson start, or null. Only the teacher and
        /// time window are checked here: from_date, to_date, weekday_flag and booking_flag are not.
        /// A row with a NULL from_time or to_time never matches, because a comparison with NULL is
        /// not true.
        /// </summary>
        public Booking getHitBooking(int teacherId, DateTime lessonStartTime)
        {
	        Booking bk = null;

	        lock (dbSync)
	        {
		        using(var cd = new SQLiteCommand(db))
		        {
			        cd.CommandText = string.Format(
                            @"SELECT *
                            , datetime(from_time, 'unixepoch', 'localtime') AS from_time_str
                            , datetime(to_time, 'unixepoch', 'localtime') AS to_time_str
                            , datetime(from_date, 'unixepoch', 'localtime') AS from_date_str
                            , datetime(to_date, 'unixepoch', 'localtime') AS to_date_str
                            FROM booking
                            WHERE
                                teacher_id = {0} 
                                AND from_time <= strftime('%s', '{1}')
                                AND to_time >= strftime('%s', '{1}')
                            ORDER BY priority;
                            ", 
                        teacherId, lessonStartTime.ToUniversalTime().ToString("yyyy-MM-dd HH:mm:ss"));
        

			        try
			        {
				        SQLiteDataReader sqlite_datareader = cd.ExecuteReader();
				
				        if (sqlite_datareader.Read()) 
				        {
					        bk = new Booking(sqlite_datareader);
				        }
				        sqlite_datareader.Close();
			        }
			        catch(Exception e)
			        {
				        writeLog("getHitBooking: " + e.ToString());
			        }
		        }
	        }

	        return bk;
        }

        /// <summary>
        /// Never returns null: when no row matches, a new Teacher with its default field values is
        /// returned. A NULL teacher_status makes Convert.ToInt32 throw, which is logged and leaves
        /// the object partly filled.
        /// </summary>
        public Teacher selectTeacherInfo(int teacherId) 
        {
	        Teacher teacher_data = new Teacher();

	        lock (dbSync)
	        {
		        using(var cd = new SQLiteCommand(db))
		        {
			        cd.CommandText = string.Format("SELECT * FROM teacher WHERE teacher_id = {0};",teacherId);

			        try
			        {
				        SQLiteDataReader sqlite_datareader = cd.ExecuteReader();
				
				        if (sqlite_datareader.Read()) 
				        {
					        teacher_data.teacher_id = Convert.ToInt32(sqlite_datareader["teacher_id"].ToString());
					        teacher_data.name = sqlite_datareader["name"].ToString();
					        teacher_data.name_ja = sqlite_datareader["name_ja"].ToString();
					        teacher_data.image_path = sqlite_datareader["image_path"].ToString();
					        teacher_data.teacher_status = Convert.ToInt32(sqlite_datareader["teacher_status"].ToString());
				        }
				        sqlite_datareader.Close();
			        }
			        catch(Exception e)
			        {
				        writeLog("selectTeacherInfo: " + e.ToString());
			        }
		        }
	        }

	        return teacher_data;
        }

        /// <summary>
        /// Inserts the key or updates its value, returning 1 on success or 0 on error; a null key
        /// or value is stored as an empty string.
        /// </summary>
        public int registerConfig(string key, string value) 
        {
	        int res = 0;
	
	        lock (dbSync)
	        {
		        using(var cd = new SQLiteCommand(db))
		        {
			        try
			        {
				        int cnt = 0;
				        cd.CommandText = "SELECT EXISTS(SELECT * FROM config WHERE config_key = @key);";
				        cd.Parameters.AddWithValue("@key", key ?? "");
		
				        // The using disposes the reader before the same command runs the write
				        // below.
				        using(var sqlite_datareader = cd.ExecuteReader())
				        {
					        if (sqlite_datareader.Read ()) 
					        {
						        int.TryParse (sqlite_datareader.GetValue (0).ToString (), out cnt);
					        }
				        }

				        if(cnt > 0)
				        {
					        // The @key parameter added for the EXISTS query stays on the command
					        // when its text changes, so only @value still has to be added.
					        cd.CommandText = 
                                @"  UPDATE config
                                    SET
                                        config_value = @value 
                                    WHERE
                                        config_key = @key;";
				        }
				        else
				        {
					        cd.CommandText = @"INSERT INTO config (config_key, config_value) VALUES (@key,@value)";
				        }
				        cd.Parameters.AddWithValue("@value", value ?? "");

				        res = cd.ExecuteNonQuery();
			        }
			        catch(Exception e)
			        {
				        writeLog("registerConfig: " + e.ToString());
			        }
		        }
	        }
	        return res;
        }
        /// <summary>
        /// Returns the stored value, or null when the key is absent or the query fails.
        /// </summary>
        public string selectConfig(string key)
        {
	        string ret = null;

	        lock (dbSync)
	        {
		        using(var cd = new SQLiteCommand(db))
		        {
			        cd.CommandText = "SELECT config_value FROM config WHERE config_key = @key;";
			        cd.Parameters.AddWithValue("@key", key ?? "");

			        try
			        {
				        SQLiteDataReader sqlite_datareader = cd.ExecuteReader();
				
				        if (sqlite_datareader.Read()) 
				        {
					        ret = sqlite_datareader["config_value"].ToString();
				        }
				        sqlite_datareader.Close();
			        }
			        catch (Exception e) 
			        {
				        writeLog("selectConfig: " + e.ToString());
			        }
		        }
	        }

	        return ret;
        }
    }
}
