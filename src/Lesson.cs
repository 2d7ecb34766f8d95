/*
 * Plain record of one lesson: the teacher, its start time and when it was booked.
 */
using System;

namespace quickBooker
{
    public class Lesson
    {
        public int teacher_id = 0;
        public DateTime start_time = new DateTime();
        public DateTime booked_time = new DateTime();

        public Lesson()
        {

        }
    }
}
