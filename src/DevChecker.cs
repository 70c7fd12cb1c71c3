/*
 * Runs on its own thread during RunApp's log monitoring and works in two phases. First it runs a
 * -list_devices child every 500 ms until the watched GUID appears as a Vita row marked "off" or as
 * an Android row whose app status check returns 0. At that point it sets devExit, which RunApp
 * polls through getDevExit. Then it spins until RunApp sets Exit, writes "get_log_end" to the
 * standard input of the log process it was given, and waits for that process to exit.
 */
using System;
using System.Threading;
using System.Diagnostics;
using System.Net.Sockets;

namespace PsmDeviceExe
{
    public class DevChecker
    {
        private Guid devchk_guid;
        private Process devchk_process;
        /// <summary>
        /// Both flags are volatile because each is written on one thread and polled on another:
        /// devExit by this worker and exit by RunApp's thread.
        /// </summary>
        private volatile bool devExit = false;
        private volatile bool exit = false;
        
        public DevChecker(Guid guid, Process process)
        {
            devchk_guid = guid;
            devchk_process = process;
        }

        public bool Exit
        {
            get { return exit; }
            set { exit = value; }
        }
        public void DoWork()
        {
            while (!devExit)
            {
                Process proc = null;
                try
                {
                    // デバイスリストを取得
                    proc = Utility.CmdStart(Utility.CommandType.PsmDevice, "-list_devices", true, false);
                    string line = proc.StandardOutput.ReadLine();
                    if (!String.IsNullOrEmpty(line))
                    {
                        // デバイスリストの中にあったら抜ける
                        int num = Int32.Parse(line);
                        for (int i = 0; i < num; i++)
                        {
                            string[] splitedLine = proc.StandardOutput.ReadLine().Split('\t');
                            // Rows split on tabs as GUID, device type and state. A Vita row for
                            // this GUID counts as gone only when its state is "off", while an
                            // Android row is judged by the app status instead of the state.
                            if (splitedLine[1] == "Vita")
                            {
                                // 死亡
                                if (splitedLine[2] == "off")
                                {
                                    Guid splitedGuid = new Guid(splitedLine[0]);
                                    if (splitedGuid == devchk_guid)
                                    {
                                        devExit = true;
                                        break;
                                    }
                                }
                            }
                            else if (splitedLine[1] == "Android")
                            {
                                Guid splitedGuid = new Guid(splitedLine[0]);
                                if (splitedGuid == devchk_guid)
                                {
                                    // Only an explicit 0 ("not running") ends the watch; 1 or the
                                    // fallback status value keeps polling.
                                    if (GetPsmAppStatus(splitedGuid) == 0)
                                    {
                                        devExit = true;
                                        break;
                                    }
                                }
                            }
                        }
                    }
                    Utility.CmdEnd(proc);
                }
                catch (Exception ex)
                {
                    // Errors, such as a row without enough tab-separated fields, are printed, and
                    // the poll retries after 500 ms.
                    Console.WriteLine(ex.ToString());
                    Utility.CmdEnd(proc);
                }
                System.Threading.Thread.Sleep(500);
            }
            // printLogスレッドを終了
            while (!exit)
            {
                // In the second phase, this busy-waits in 1 ms steps until RunApp sets Exit after
                // seeing its end marker.
                System.Threading.Thread.Sleep(1);
            }
            try
            {
                // Any exception while writing to or waiting for the log process is swallowed, so
                // failures here do not escape the thread.
                devchk_process.StandardInput.WriteLine("get_log_end");
                devchk_process.WaitForExit();
            }
            catch (Exception)
            { 
            }
        }

        public bool getDevExit()
        {
            return devExit;
        }

        /// <summary>
        /// Runs -get_psmapp_status as a child and maps its first output line: "running" to 1, "not
        /// running" to 0, anything else or no output to BELRAVEL_PSM_DEVICE_PSMDEVICE_OPTION.
        /// </summary>
        private int GetPsmAppStatus(Guid guid)
        {
            int res = (int)PsmDeviceStatus.BELRAVEL_PSM_DEVICE_PSMDEVICE_OPTION;
            Process checkPsmAppStatusRes = Utility.CmdStart(Utility.CommandType.PsmDevice, String.Format("-get_psmapp_status {0}", guid), true, false);
            string str = checkPsmAppStatusRes.StandardOutput.ReadLine();
            if (str != null)
            {
                switch (str)
                {
                    case "running":
                        res = 1;
                        break;
                    case "not running":
                        res = 0;
                        break;
                    default:
                        res = (int)PsmDeviceStatus.BELRAVEL_PSM_DEVICE_PSMDEVICE_OPTION;
                        break;
                }
            }
            Utility.CmdEnd(checkPsmAppStatusRes);
            return res;
        }
    }
}
