/*
 * Records one teacher's status for one lesson start time and converts that status to and from its
 * Japanese label.
 */
using System;

namespace quickBooker
{
    public class Schedule
    {
        /// <summary>
        /// Available, Booked and Finished are nested bit sets, each holding all the bits of the one
        /// before, so masking with Available's bits matches all three. NotFound is -1, with every
        /// bit set.
        /// </summary>
        public enum STATUS
        {
            None = 0,
            // 講師ごとにステータスは異なる。講師ごと、時間ごとにこのステータスを管理するのはあまりに煩雑なので、
            // ビットフラグ(2^n)を与えて足し算でステータスを管理する。
            Available = 1 << 0 | 1 << 1,
            Booked = 1 << 0 | 1 << 1 | 1 << 2,
            Finished = 1 << 0 | 1 << 1 | 1 << 2 | 1 << 4,
            NoLecture = 1 << 6,
            Unsearchable = 1 << 5,
            NotFound = -1
        }

        public int teacher_id = 0;
        public DateTime start_time = new DateTime();
        public STATUS schedule_status = STATUS.None;

        public Schedule()
        {

        }

        public Schedule(int id, DateTime time, STATUS stat)
        {
            teacher_id = id;
            start_time = time;
            schedule_status = stat;
        }



        /// <summary>
        /// Only Available, Booked and Finished get a label; NoLecture and every other value give an
        /// empty string, which getScheduleStatus turns back into None.
        /// </summary>
        public string scheduleStatusString()
        {
            switch (schedule_status)
            {
                case STATUS.Available:
                    return "予約可";
                case STATUS.Booked:
                    return "予約済";
                case STATUS.Finished:
                    return "終了";
                default:
                    return "";
            }
        }

        /// <summary>
        /// Reverses scheduleStatusString and also accepts the 休講 label; any unknown text becomes
        /// None.
        /// </summary>
        public static STATUS getScheduleStatus(string statusString)
        {
            switch (statusString)
            {
                case "予約可":
                    return STATUS.Available;
                case "予約済":
                    return STATUS.Booked;
                case "終了":
                    return STATUS.Finished;
                case "休講":
                    return STATUS.NoLecture;
                default:
                    return STATUS.None;
            }
        }
    }

    
}
