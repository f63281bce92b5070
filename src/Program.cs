/*
 * Starts one instance of the main form per sign-in session. The first process takes a named mutex
 * in the Local namespace and passes a named auto-reset event to MainForm. A later process fails to
 * take the mutex, sets that event to signal the running instance, and exits.
 */
using System;
using System.Threading;
using System.Windows.Forms;

namespace NetworkDriveMapper
{
    internal static class Program
    {
        private const string InstanceMutexName = @"Local\NetworkDriveMapper.SingleInstance";
        private const string ShowEventName = @"Local\NetworkDriveMapper.Show";

        [STAThread]
        private static void Main()
        {
            using var mutex = new Mutex(false, InstanceMutexName);
            bool hasHandle;
            try
            {
                // A zero timeout tests ownership without waiting. An abandoned mutex means the
                // earlier owner exited without releasing it, and the wait still grants ownership,
                // so this process continues.
                hasHandle = mutex.WaitOne(0, false);
            }
            catch (AbandonedMutexException)
            {
                hasHandle = true;
            }

            if (!hasHandle)
            {
                using var signal = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
                signal.Set();
                return;
            }

            try
            {
                using var showEvent = new EventWaitHandle(false, EventResetMode.AutoReset, ShowEventName);
                ApplicationConfiguration.Initialize();
                Application.Run(new MainForm(showEvent));
            }
            finally
            {
                // Released on the same STA thread that acquired it, once the message loop has
                // ended.
                mutex.ReleaseMutex();
            }
        }
    }
}
