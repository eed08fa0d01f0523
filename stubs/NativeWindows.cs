// Stand-in for the host program's assembly: its native helpers, done through System.Diagnostics.Process.
using System.Diagnostics;

namespace GalroNix.WeChangeIP.Native
{
    public static class NativeWindows
    {
        /// <summary>
        /// True while a process of that name runs.
        /// </summary>
        public static bool SearchForRunningProcess(string name)
        {
            Process[] processes = Process.GetProcessesByName(name);
            foreach (Process process in processes)
            {
                process.Dispose();
            }
            return processes.Length > 0;
        }

        /// <summary>
        /// Asks each process of that name to close, ends one still running after a short wait and
        /// returns once all have exited.
        /// </summary>
        public static void QuitApp(string name)
        {
            foreach (Process process in Process.GetProcessesByName(name))
            {
                using (process)
                {
                    process.CloseMainWindow();
                    if (!process.WaitForExit(5000))
                    {
                        process.Kill();
                    }
                    process.WaitForExit();
                }
            }
        }
    }
}
