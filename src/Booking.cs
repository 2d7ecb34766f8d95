/*
 * Holds one booking rule, loaded from a SQLite row, and decides whether a given lesson slot
 * matches it. isFire runs its checks in order (active flag, weekday bitmask, next bookable date or
 * relative-day bitmask, date range, time-of-day range) and returns false at the first one that
 * fails. The get...String methods turn the same fields into short Japanese labels for display,
 * using fixed strings for common bitmask patterns. Weekday, date and time-of-day values for a slot
 * come from LessonTime.
 */
using System;
using System.Linq;
using System.Data.SQLite;

namespace quickBooker
{
    public class Booking
    {
        /// <summary>
        /// isFire only tells INACTIVE apart from the rest: INACTIVE never fires, and SCHEDULE_CHECK
        /// and AUTO_BOOKING are checked the same way there.
        /// </summary>
        public enum BOOKING_FLAG
        {
            INACTIVE = 0,
            SCHEDULE_CHECK = 1,
            AUTO_BOOKING = 2
        }

        /// <summary>
        /// Bit n means n days after today: TODAY is bit 0 and DAY7 is bit 6 (mask 0x7F).
        /// NEXT_POSSIBLE_DAYS is honoured only as the whole value. NOT_SPECIFIED puts no limit on
        /// the day, and so does EVERY_DAY_ALL_TIME, which the page sends for "every day".
        /// </summary>
        public enum RELATIVE_DAYS
        {
            NOT_SPECIFIED = 0,
            TODAY = 1, TOMORROW = 2, DAY3 = 4, DAY4 = 8, DAY5 = 16, DAY6 = 32, DAY7 = 64,
            NEXT_POSSIBLE_DAYS = 128,
            EVERY_DAY_ALL_TIME = 256
        }

        public static DateTime DateNotSpecifiedValue = new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Local);

        public int booking_id = 0;  // 予約設定ID
        public int priority = 0;    // 優先度(高いほど優先) 予約時にもこれが使われる
        public BOOKING_FLAG booking_flag = BOOKING_FLAG.INACTIVE; // ルールの有効無効、種類

        public int teacher_id = 0;  // 講師ID

        public DateTime? from_date;   // 指定日(from) ... null:指定しない
        public DateTime? to_date;     // 指定日(to) ... null:指定しない

        public DateTime? from_time;   // 指定時刻(from) ... null:指定しない
        public DateTime? to_time;     // 指定時刻(to) ... null:指定しない

        public RELATIVE_DAYS relative_days = RELATIVE_DAYS.NOT_SPECIFIED; // 指定日の相対指定

        /// <summary>
        /// Bit n stands for DayOfWeek n, with Sunday as bit 0; if the mask is 0, no weekday passes
        /// and isFire never fires.
        /// </summary>
        public int weekday_flag = 0;  // 曜日指定フラグ

        public int series = 0;        // レッスンタイプ シリーズ
        public int ticket = 0;        // レッスンタイプ チケット

        public Booking()
        {

        }

        /// <summary>
        /// Date and time values are read from the *_str columns: an empty string means null, and
        /// any other text goes through Convert.ToDateTime, which throws if it cannot parse it. The
        /// id, priority, flag and teacher columns also throw on non-numeric text.
        /// </summary>
        public Booking(SQLiteDataReader sdr)
        {
            booking_id = Convert.ToInt32(sdr["booking_id"].ToString());
            priority = Convert.ToInt32(sdr["priority"].ToString());
            booking_flag = (BOOKING_FLAG)Convert.ToInt32(sdr["booking_flag"].ToString());
            teacher_id = Convert.ToInt32(sdr["teacher_id"].ToString());
            string strFromDate = sdr["from_date_str"].ToString();
            if (strFromDate.Length == 0)
            {
                from_date = null;
            }
            else {
                from_date = Convert.ToDateTime(strFromDate);
            }
            string strToDate = sdr["to_date_str"].ToString();
            if (strToDate.Length == 0)
            {
                to_date = null;
            }
            else
            {
                to_date = Convert.ToDateTime(strToDate);
            }
            string strFromTime = sdr["from_time_str"].ToString();
            if (strFromTime.Length == 0)
            {
                from_time = null;
            }
            else
            {
                from_time = Convert.ToDateTime(strFromTime);
            }
            string strToTime = sdr["to_time_str"].ToString();
            if (strToTime.Length == 0)
            {
                to_time = null;
            }
            else
            {
                to_time = Convert.ToDateTime(strToTime);
            }
            // The remaining columns use TryParse, so missing or non-numeric values become 0
            // (NOT_SPECIFIED, no weekdays, series and ticket 0) instead of throwing.
            int.TryParse(sdr["relative_days"].ToString(), out int iRelDays);
            relative_days = (RELATIVE_DAYS)iRelDays;
            int.TryParse(sdr["weekday_flag"].ToString(), out weekday_flag);
            int.TryParse(sdr["series"].ToString(), out series);
            int.TryParse(sdr["ticket"].ToString(), out ticket);

        }

        /// <summary>
        /// Adds a weekday to the mask without clearing the others; setting the same day twice
        /// changes nothing.
        /// </summary>
        public void setDayOfWeek(DayOfWeek dow)
        {
            weekday_flag |= 1 << (int)dow;
        }

        public bool isSetDayOfWeek(DayOfWeek dow)
        {
            if ((weekday_flag & (1 << (int)dow)) != 0) { return true; }
            return false;
        }

        /// <summary>
        /// Builds a weekday label from fixed strings for all days (empty), Mon–Fri, Sat–Sun and
        /// Fri–Sun. Otherwise it counts the set bits: for up to four days it lists the chosen days,
        /// and for five or more it lists the excluded days with 以外 appended. Example: 0x5F sets
        /// every bit but Friday (bit 5), count is 6, giving 金以外; a mask of 0 gives an empty string.
        /// </summary>
        public string getWeekdayString()
        {
            // Indexed by DayOfWeek value with Sunday first, matching the bit order of
            // weekday_flag.
            string[] strDaysOfWeek = new string[]
            {
            "日","月","火","水","木","金","土"
            };
            string str = "";
            if(weekday_flag == 0x7F)
            {
                str = "";
            }
            else if(weekday_flag == 0x3E)
            {
                str = "月～金";
            }
            else if(weekday_flag == 0x41)
            {
                str = "土日";
            }
            else if(weekday_flag == 0x61)
            {
                str = "金～日";
            }
            else
            {
                int count = 0;
                for (int i = 0; i < 8; i++)
                {
                    if ((weekday_flag & (1 << i)) != 0)
                    {
                        count += 1;
                    }
                }
                if (count < 8)
                {
                    if (count <= 4)
                    {
                        for (int i = 0; i < 7; i++)
                        {
                            if ((weekday_flag & (1 << i)) != 0)
                            {
                                str += strDaysOfWeek[i];
                            }
                        }
                    }
                    else
                    {
                        for (int i = 0; i < 7; i++)
                        {
                            if ((weekday_flag & (1 << i)) == 0)
                            {
                                str += strDaysOfWeek[i];
                            }
                        }
                        str += "以外";

                    }
                }
            }
            
            return str;
        }

        /// <summary>
        /// Fixed labels cover whole-value patterns such as 3 (today and tomorrow) and 126 (bits
        /// 1–6, tomorrow onward), and 0x7F gives an empty string. Any other value joins one label
        /// per set bit from 0 to 6, so NOT_SPECIFIED and EVERY_DAY_ALL_TIME also give an empty
        /// string.
        /// </summary>
        public string getRelativeDaysString()
        {
            string str = "";
            if (relative_days == RELATIVE_DAYS.NEXT_POSSIBLE_DAYS)
            {
                str += "直近可能日";
            }
            else if (relative_days == (RELATIVE_DAYS)(0x7F))
            {
            }
            else if (relative_days == (RELATIVE_DAYS)(3))
            {
                str = "翌日まで";
            }
            else if (relative_days == (RELATIVE_DAYS)(7))
            {
                str = "翌々日まで";
            }
            else if (relative_days == (RELATIVE_DAYS)(15))
            {
                str = "3日後まで";
            }
            else if (relative_days == (RELATIVE_DAYS)(126))
            {
                str = "翌日以降";
            }
            else if (relative_days == (RELATIVE_DAYS)(124))
            {
                str = "翌々日以降";
            }
            else if (relative_days == (RELATIVE_DAYS)(120))
            {
                str = "3日後以降";
            }
            else if (relative_days == (RELATIVE_DAYS)(112))
            {
                str = "4日後以降";
            }
            else
            {
                if ((relative_days & RELATIVE_DAYS.TODAY) != 0)
                {
                    str += "当日";
                }
                if ((relative_days & RELATIVE_DAYS.TOMORROW) != 0)
                {
                    str += "翌日";
                }
                if ((relative_days & RELATIVE_DAYS.DAY3) != 0)
                {
                    str += "翌々日";
                }
                if ((relative_days & RELATIVE_DAYS.DAY4) != 0)
                {
                    str += "3日後";
                }
                if ((relative_days & RELATIVE_DAYS.DAY5) != 0)
                {
                    str += "4日後";
                }
                if ((relative_days & RELATIVE_DAYS.DAY6) != 0)
                {
                    str += "5日後";
                }
                if ((relative_days & RELATIVE_DAYS.DAY7) != 0)
                {
                    str += "6日後";
                }
            }

            return str;
        }

        public string getFromDateString()
        {
            if (from_date == null) { return ""; }
            return from_date.Value.Date.ToString("yyyy/MM/dd");
        }

        public string getFromTimeString()
        {
            if (from_time == null) { return ""; }
            LessonTime lt = new LessonTime(from_time.Value);
            return lt.getTimeString();
        }

        public string getToDateString()
        {
            if (to_date == null) { return ""; }
            return to_date.Value.Date.ToString("yyyy/MM/dd");
        }

        public string getToTimeString()
        {
            if (to_time == null) { return ""; }
            LessonTime lt = new LessonTime(to_time.Value);
            return lt.getTimeString();
        }

        /// <summary>
        /// Rejects rules for other teachers before running the slot checks.
        /// </summary>
        public bool isFire(int teacherId, DateTime lessonStartTime, DateTime nextBookableDate)
        {
            if (teacher_id != teacherId) { return false; }

            return isFire(lessonStartTime, nextBookableDate);
        }


        /// <summary>
        /// The checks stop at the first failure; a null date or time bound skips that check.
        /// </summary>
        public bool isFire(DateTime lessonStartTime, DateTime nextBookableDate)
        {

            if (booking_flag == BOOKING_FLAG.INACTIVE)
            {
                return false;
            }

            LessonTime ltStartTime = new LessonTime(lessonStartTime);

            // 曜日チェック
            if (isSetDayOfWeek(ltStartTime.getDayOfWeek()) == false)
            {
                return false;
            }

            // 何日後指定
            if (relative_days == RELATIVE_DAYS.NEXT_POSSIBLE_DAYS)
            {
                // 直近可能日のみ
                if (ltStartTime.getDate() != nextBookableDate.Date)
                {
                    // With NEXT_POSSIBLE_DAYS, only lessons whose date equals the date of
                    // nextBookableDate pass, and the relative-day bitmask is not consulted.
                    return false;
                }
            }
            else if ((relative_days & (RELATIVE_DAYS)0x7F) != 0)
            {
                // Days are counted from 02:00, not midnight. baseDate starts at tomorrow 02:00 and
                // moves forward one day while it is not after the lesson, so rshift ends as the
                // day offset. Example: a lesson tomorrow at 10:00 takes one step, giving rshift 1,
                // so it needs the TOMORROW bit; a lesson tomorrow at 01:30 takes no step and still
                // counts as today's bit 0.
                TimeSpan oneDay = new TimeSpan(24, 0, 0);
                DateTime baseDate = new DateTime(DateTime.Now.Year, DateTime.Now.Month, DateTime.Now.Day, 2, 0, 0) + oneDay; // 明日
                int rshift = 0;
                while (baseDate <= lessonStartTime) { baseDate += oneDay; rshift += 1; }
                if ((((int)relative_days) & (1 << rshift)) == 0)
                {
                    return false;
                }
            }

            // 日付指定
            if (from_date != null)
            {
                // from_date and to_date are both inclusive and are compared with the lesson's date
                // taken from LessonTime.
                DateTime dtFromDate = (DateTime)from_date;
                if (ltStartTime.getDate() < dtFromDate)
                {
                    return false;
                }
            }
            if (to_date != null)
            {
                DateTime dtToDate = (DateTime)to_date;
                if (ltStartTime.getDate() > dtToDate)
                {
                    return false;
                }
            }

            // from_time is an inclusive start and to_time an exclusive end, compared on time of
            // day; for example, a 10:00–12:00 rule accepts 10:00 and 11:30 but not 12:00.
            if (from_time != null)
            {
                DateTime dtFromTime = (DateTime)from_time;
                if (ltStartTime.compareTimeWithoutDate(dtFromTime) < 0)
                { return false; }
            }
            if (to_time != null)
            {
                DateTime dtToTime = (DateTime)to_time;
                if (ltStartTime.compareTimeWithoutDate(dtToTime) >= 0)
                { return false; }
            }
           

            // Reached only when every condition that is set has matched.
            return true;
        }


    }
}
