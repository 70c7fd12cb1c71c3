/*
 * Looks for running processes under the second name in each array and asks the user whether to
 * shut them down, but only when the second device executable name is found. On Yes, the matching
 * studio and publishing processes are asked to close, and the device processes are killed when
 * client is true; the method then waits until these processes are gone. With no such device
 * process it returns true without a prompt.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace PsmDeviceExe
{
    class ProcessCheck
    {
        public static bool CheckProcess(bool client)
        {
            bool result = true;
            string[] nameDescription = 
            {
                "PSM SDK",
                "Unity For PSM"
            };

            string[] psmStudioName =
            {
                "PsmStudio",
                "Unity"
            };
            string[] psmPubUtlName =
            {
                "PublishingUtility",
                "PublishingUtilityForUnity"
            };
            string[] psmDeviceExeName =
            {
                "PsmDevice",
                "PsmDeviceForUnity"
            };

            int sdkIdx = 0;
            int unityIdx = 1;

            Process[] psmStudioProc = Process.GetProcessesByName(psmStudioName[unityIdx]);
            Process[] psmPubUtlProc = Process.GetProcessesByName(psmPubUtlName[unityIdx]);
            Process[] psmDeviceExeProc = Process.GetProcessesByName(psmDeviceExeName[unityIdx]);

            if (psmDeviceExeProc.Length > 0)
            {
                SelectForm selectForm = new SelectForm(nameDescription[sdkIdx], nameDescription[unityIdx]);
                DialogResult result_code = selectForm.ShowDialog();

                // Any result other than Yes, including closing the dialog, makes the method return
                // false.
                if (result_code == DialogResult.Yes)
                {
                    CloseProcess(psmStudioProc);
                    CloseProcess(psmPubUtlProc);

                    if (client)
                        KillProcess(psmDeviceExeProc);

                    // Polls once a second with no timeout, so it returns only after every watched
                    // process has exited. When client is false, the device processes are not
                    // waited for.
                    while (true)
                    {
                        psmStudioProc = Process.GetProcessesByName(psmStudioName[unityIdx]);
                        psmPubUtlProc = Process.GetProcessesByName(psmPubUtlName[unityIdx]);

                        if (client)
                        {
                            psmDeviceExeProc = Process.GetProcessesByName(psmDeviceExeName[unityIdx]);
                        }

                        if (client)
                        {
                            if (psmDeviceExeProc.Length == 0 && psmStudioProc.Length == 0 && psmPubUtlProc.Length == 0)
                                break;
                        }
                        else
                        {
                            if (psmStudioProc.Length == 0 && psmPubUtlProc.Length == 0)
                                break;
                        }

                        System.Threading.Thread.Sleep(1000);
                    }
                }
                else
                {
                    result = false;
                }
            }

            return result;
        }

        /// <summary>
        /// Exceptions from Kill are ignored for each entry, for example for a process that has
        /// already exited.
        /// </summary>
        private static void KillProcess(Process[] proc)
        {
            if (proc.Length > 0)
            {
                foreach (Process p in proc)
                {
                    try
                    {
                        p.Kill();
                    }
                    catch (Exception ){}
                }
            }
        }

        /// <summary>
        /// CloseMainWindow only requests a close, and Close releases this component's handle
        /// without ending the process; this is why CheckProcess polls afterward.
        /// </summary>
        private static void CloseProcess(Process[] proc)
        {
            if (proc.Length > 0)
            {
                foreach (Process p in proc)
                {
                    try
                    {
                        p.CloseMainWindow();
                        p.Close();
                    }
                    catch (Exception ){}
                }
            }
        }
    }
}
