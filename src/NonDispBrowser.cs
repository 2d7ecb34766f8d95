/*
 * Wraps the WinForms browser so pages can be loaded synchronously. NavigateAndWait starts a
 * navigation, then WaitNavigated pumps the message loop until OnDocumentCompleted sets the shared
 * done flag or the timeout passes. New windows are cancelled and script errors are suppressed.
 */
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System;
using System.ComponentModel;

namespace quickBooker
{
	public class NonDispBrowser : WebBrowser
	{
		bool done;

		const int FEATURE_DISABLE_NAVIGATION_SOUNDS = 21;
		const int SET_FEATURE_ON_PROCESS = 2;

		[DllImport("urlmon.dll")]
		[PreserveSig]
		[return: MarshalAs(UnmanagedType.Error)]
		static extern int CoInternetSetFeatureEnabled(
			int FeatureEntry,
			[MarshalAs(UnmanagedType.U4)] int dwFlags,
			bool fEnable);

		protected override void OnDocumentCompleted(WebBrowserDocumentCompletedEventArgs e)
		{
			// Frames complete with their own URL, so only the top-level page ends the wait.
			if (e.Url == Url)
			{
				done = true;
			}
		}

		protected override void OnNewWindow(CancelEventArgs e)
		{
			e.Cancel = true;
		}

		public static void DisableClickSounds(bool flag)
		{
			CoInternetSetFeatureEnabled(FEATURE_DISABLE_NAVIGATION_SOUNDS,
				SET_FEATURE_ON_PROCESS, flag);
		}

		public NonDispBrowser()
		{
			this.ScriptErrorsSuppressed = true;
		}

		public bool WaitNavigated(int timeoutSecond = 10)
		{
			// Values of 60 or more are capped, e.g. 120 gives 59 seconds.
			TimeSpan timeout = new TimeSpan(0, 0, timeoutSecond < 60 ? timeoutSecond : 59);
			done = false;

			var start = DateTime.Now;

			while (!done)
			{
				if ((DateTime.Now - start) > timeout)
				{
					// 指定時間が経過したらループを抜ける（falseを返す）
					return false;
				}
				// Lets the control handle its messages on this thread so OnDocumentCompleted can
				// run; without it done is never set.
				Application.DoEvents();
			}
			// 正常に読み込みが完了した時はtrueを返す
			return true;
		}

		public bool NavigateAndWait(string url)
		{
			this.Navigate(url);
			return WaitNavigated();
		}
	}
}
