/*
 * Watches this process's standard input on a worker thread and raises a volatile flag, read by
 * GetLog, once the line "get_log_end" or end of input arrives.
 */
using System;

namespace PsmDeviceExe
{
    public class LogWorker
    {
        private volatile bool logExit = false;
        public LogWorker()
        {
        }

        public void DoWork()
        {
            string read;
            while ((read = Console.ReadLine()) != null) 
            {
                if (read == "get_log_end")
                {
                    break;
                }
            }
            logExit = true;
            return;
        }

        public bool getLogExit()
        {
            return logExit;
        }
    }
}
