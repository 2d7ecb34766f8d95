/*
 * Rotates and initializes the operation log, then opens the booking form, allowing one running
 * instance through a named system mutex; a second launch shows a message and exits.
 */
using System;
using System.Windows.Forms;
using System.Threading;

namespace quickBooker
{
    static class Program
    {
        /// <summary>
        /// アプリケーションのメイン エントリ ポイントです。
        /// </summary>
        [STAThread]
        static void Main()
        {
            // テキストファイルの名前を変更してバックアップします。
            QuickBookerOperationLog.rotate();

            QuickBookerOperationLog.logInit();
            QuickBookerOperationLog.write("System start.");

            //Mutexクラスの作成
            //ミューテックスの初期所有権は要求しない
            System.Threading.Mutex mutex = new System.Threading.Mutex(false, "FCL_QuickBooker");
            // Records whether this process owns the mutex, so the finally block releases it only
            // then.
            bool hasHandle = false;
            try
            {
              
                // A zero timeout tests ownership without blocking, and an abandoned mutex from an
                // instance that exited without releasing it still grants ownership, so that case
                // counts as acquired.
                try
                {
                    //ミューテックスの所有権を要求する
                    hasHandle = mutex.WaitOne(0, false);
                }
                catch (System.Threading.AbandonedMutexException)
                {
                    //別のアプリケーションがミューテックスを解放しないで終了した時
                    hasHandle = true;
                }
                //アプリケーションの二重起動をチェックする
                if (hasHandle == true)
                {
                    Application.EnableVisualStyles();
                    Application.SetCompatibleTextRenderingDefault(false);

                    //新しいフォームを開く：ここから
                    Application.Run(new FormBooking());
                    //新しいフォームを開く：ここまで
                }
                else
                {
                    MessageBox.Show("すでに起動されています。", "DEBooker");
                }
            }
            finally
            {
                //ミューテックスを解放する
                if (hasHandle)
                    mutex.ReleaseMutex();
                // The handle is closed whether or not ownership was obtained.
                mutex.Close();
            }
        }
    }
}
