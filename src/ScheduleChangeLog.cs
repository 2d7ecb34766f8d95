/*
 * Plain record of one change to a teacher's lesson slot: the slot start time, the action taken and
 * when it was recorded.
 */
using System;

namespace quickBooker
{
    public class ScheduleChangeLog
    {
        public enum CHANGE_ACTION
        {
            /// <summary>
            /// Unchanged is the default value for a new entry.
            /// </summary>
            Unchanged = -1,
            Registered = 1,
            Booked = 7,
            Canceled = 11,
            Unregistered = 38
        }
        public int teacher_id = 0;
        public DateTime start_time = new DateTime();
        public CHANGE_ACTION action = CHANGE_ACTION.Unchanged;
        public DateTime update_time = new DateTime();

        public ScheduleChangeLog()
        {

        }
        
    }
}
