/*
 * Watches the process that started this one and exits when that parent exits. The parent is found
 * through Windows performance counters: it first finds the counter instance name of this process,
 * then reads the creating process ID from that instance.
 */
using System;
using System.Diagnostics;

namespace Atlassian.Confluence.SimpleSoapProxy
{
    class ParentListener
    {
        public void ListenForParentExit()
        {
            try
            {
                int pid = Process.GetCurrentProcess().Id;
                Process parentProcess = getParent(pid);
                // Exited is raised only when EnableRaisingEvents is set.
                parentProcess.EnableRaisingEvents = true;
                parentProcess.Exited += parentProcess_Exited;
            }
            catch (Exception ex)
            {
                // Failures are only written to the console, and the proxy keeps running without
                // the watch.
                Console.WriteLine(ex.ToString());
            }
        }

        void parentProcess_Exited(object sender, EventArgs e)
        {
            Console.WriteLine("Shutting down because the parent process was terminated.");
            Environment.Exit(23);
        }

        private Process getParent(int pid)
        {
            return findPidFromIndexedProcessName(findIndexedProcessName(pid));
        }

        /// <summary>
        /// Counter instances of same-named processes are called name, name#1, name#2 and so on, and
        /// each is tried until its ID matches. With three processes named X, the names X, X#1 and
        /// X#2 are tried; if none matches, the last name tried comes back, or null when no process
        /// has that name.
        /// </summary>
        private string findIndexedProcessName(int pid)
        {
            string processName = Process.GetProcessById(pid).ProcessName;
            Process[] processesByName = Process.GetProcessesByName(processName);
            string indexedProcessName = null;

            for (int index = 0; index < processesByName.Length; index++)
            {
                indexedProcessName = index == 0 ? processName : processName + "#" + index;
                using (var processId = new PerformanceCounter("Process", "ID Process", indexedProcessName))
                {
                    // NextValue returns a float, which is truncated to an integer process ID.
                    int id =
                        Convert.ToInt32(Math.Truncate(processId.NextValue()));
                    if (id == pid)
                    {
                        return indexedProcessName;
                    }
                }
            }

            return indexedProcessName;
        }

        private Process findPidFromIndexedProcessName(string indexedProcessName)
        {
            using (var parentId = new PerformanceCounter("Process", "Creating Process ID", indexedProcessName))
            {
                return Process.GetProcessById(
                    Convert.ToInt32(Math.Truncate(parentId.NextValue())));
            }
        }

    }
}
