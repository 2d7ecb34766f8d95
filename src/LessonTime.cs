/*
 * Wraps a DateTime in a booking day that runs from 02:00 to 02:00 the next morning, so times
 * before START_HOUR count toward the previous calendar date. The display strings, the day's date,
 * its weekday and its start instant all come from getDate, and the time-of-day comparison uses the
 * same after-midnight shift.
 */
using System;

namespace quickBooker
{
    class LessonTime
    {
        /// <summary>
        /// Hour at which a booking day begins; earlier hours belong to the day before.
        /// </summary>
        private const int START_HOUR = 2;

        private DateTime realTime;

        public LessonTime(DateTime startTime)
        {
            this.realTime = startTime;
        }

        public String getTimeString()
        {
            // Hours before START_HOUR are shown past 24, e.g. 01:30 becomes "25:30".
            int hour = this.realTime.Hour < START_HOUR ? this.realTime.Hour + 24 : this.realTime.Hour;

            return String.Format("{0:D2}:{1:D2}",hour, this.realTime.Minute);
        }

        public String getDateString()
        {
            DateTime date = this.getDate();
            // Year is printed as is, while month and day are zero-padded to two digits.
            return String.Format("{0:D2}/{1:D2}/{2:D2}",date.Year,date.Month,date.Day);
        }

        public DateTime getDate()
        {
            DateTime targetDate = realTime;

            if (this.realTime.Hour < START_HOUR)
            {
                // Stepping back START_HOUR hours moves an 00:00 to 01:59 time onto the previous
                // date before Date truncates it, e.g. 01:30 yields the day before.
                targetDate -= new TimeSpan(START_HOUR, 0, 0);
            }

            return targetDate.Date;
        }

        public DateTime getBeginningOfTheDay()
        {
            return this.getDate() + new TimeSpan(START_HOUR, 0, 0);
        }

        public int compareTo(object obj)
        {
            return this.realTime.CompareTo(obj);
        }

        public override bool Equals(Object obj)
        {
            //Check for null and compare run-time types.
            if (obj == null || GetType() != obj.GetType())
            {
                return false;
            }

            LessonTime t = (LessonTime)obj;

            // Equality uses the exact instant, not just the booking day.
            return (this.realTime == t.realTime);
        }

        public override int GetHashCode()
        {
            return this.realTime.GetHashCode();
        }

        public DayOfWeek getDayOfWeek()
        {
            return this.getDate().DayOfWeek;
        }

        public int compareTimeWithoutDate(DateTime targetTime)
        {
            // Same shift as getTimeString, so 01:00 counts as 25 and sorts after 23:00; the date
            // and seconds are ignored.
            int realHourWithStartOffset = this.realTime.Hour < START_HOUR ? realTime.Hour + 24 : realTime.Hour;
            int targetHourWithStartOffset = targetTime.Hour < START_HOUR ? targetTime.Hour + 24 : targetTime.Hour;

            if (realHourWithStartOffset < targetHourWithStartOffset)
            {
                return -1;
            }

            if (realHourWithStartOffset > targetHourWithStartOffset)
            {
                return 1;
            }

            if (realTime.Minute < targetTime.Minute)
            {
                return -1;
            }

            if (realTime.Minute > targetTime.Minute)
            {
                return 1;
            }

            return 0;
        }
    }
}
