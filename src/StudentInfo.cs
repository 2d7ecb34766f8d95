/*
 * Holds a student's lesson counts and works out from them whether lessons remain bookable and on
 * which day. It also builds summary strings that use &nbsp;. The counts start at -1, and isValid
 * rejects the object until the four main counts are filled in; both string methods and
 * getNextBookableDate check it first. getStudentStatusString calls getNextBookableDate to choose
 * today or tomorrow.
 */
using System;
using System.Collections.Generic;

namespace quickBooker
{
	public class StudentInfo
	{
		public string nickName;			// ニックネーム
		public string currentCourse;	// 現在のコース
		public int lessonCountPerDay;	// 1日のレッスン数
		public int finishedLessonCount;	// 受講したレッスン数
		public int bookedLessonCount;	// 予約済みのレッスン数
		public int bookableLessonCount;	// 予約できるレッスン数
		public int plusLessonTicketCount; // プラスレッスンのチケットを使える数
		public DateTime infoDate;		// パース日時
		public List<string> lessonIds;

		public string logoutUrl;        // ログアウトのurl

		public StudentInfo()
		{
			nickName = "";
			currentCourse = "";
			// -1 marks a count as not yet set; isValid and the > 0 checks rely on it.
			lessonCountPerDay = -1;
			finishedLessonCount = -1;
			bookedLessonCount = -1;
			bookableLessonCount = -1;
			plusLessonTicketCount = -1;
			infoDate = DateTime.Now;
			lessonIds = new List<string>();
		}

		/// <summary>
		/// 生徒情報が有効かを調べる
		/// </summary>
		/// <returns>有効ならtrue</returns>
		public bool isValid()
		{
			// plusLessonTicketCount is not checked, so it may still be -1 on a valid object.
			if (lessonCountPerDay == -1
				|| finishedLessonCount == -1
				|| bookedLessonCount == -1
				|| bookableLessonCount == -1
				)
			{
				return false;
			}
			return true;
		}

		/// <summary>
		/// 最も近い予約可能なレッスンの日時を取得する
		/// 注意：日切り替わり時刻の調整などはしないので、呼び出し側で調整してください
		/// </summary>
		/// <returns>最も近い予約可能な日時を返す</returns>
		public DateTime getNextBookableDate()
		{
			// MaxValue signals that there is no usable data.
			if (!isValid()) return DateTime.MaxValue;

			var currentAsLesson = new LessonTime(infoDate);

			// Lessons left today are perDay minus finished minus booked. For example, 2 - 1 - 0 =
			// 1 returns the current lesson date, while 2 - 1 - 1 = 0 returns midnight of the
			// following day.
			if (lessonCountPerDay - finishedLessonCount - bookedLessonCount > 0)
			{
				return currentAsLesson.getDate();
			}
			else
			{
				return (currentAsLesson.getDate() + new TimeSpan(24, 0, 0)).Date;
			}
		}

		/// <summary>
		/// 生徒情報を文字列化する
		/// </summary>
		/// <returns>ニックネーム・現在のコース・レッスン数</returns>
		public string getStudentInfoString()
		{
			string temp = "";
			if (isValid())
			{
				temp = nickName;
				// &nbsp; is an HTML entity, so this text is meant for an HTML view.
				temp += "&nbsp;" + currentCourse;
				temp += "&nbsp;(" + lessonCountPerDay.ToString() + ")";
			}
			return temp;
		}

		/// <summary>
		/// 生徒情報のステータスを文字列化する
		/// </summary>
		/// <returns>受講済み数・予約済み数・予約可能数</returns>
		public string getStudentStatusString()
		{
			string temp = "";
			if (isValid())
			{
				if ( bookableLessonCount>0)
				{
					// Any next date other than the lesson date for the current time is labelled
					// tomorrow.
					if (getNextBookableDate() == new LessonTime(System.DateTime.Now).getDate())
					{
						temp += "今日";
					}
					else
					{
						temp += "明日";
					}
					temp += "のレッスンを予約可";
				}
				temp += "&nbsp;(受講済:" + finishedLessonCount.ToString();
				temp += ",&nbsp;予約済:" + bookedLessonCount.ToString();
				temp += ",&nbsp;予約可:" + bookableLessonCount.ToString();

				// Keeps both the -1 sentinel and zero out of the text.
				if (plusLessonTicketCount > 0)
				{
					temp += ",&nbsp;PlusLesson:" + plusLessonTicketCount.ToString();
				}

				temp += ")";
			}
			return temp;
		}
	}
}
