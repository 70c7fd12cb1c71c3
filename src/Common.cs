/*
 * Shared helpers for the executable: one process-wide SocketStream, conversion of NUL-terminated
 * char arrays, application ID checks, and starting and stopping child processes. CmdStart runs
 * either adb.exe from a folder near the program or this program itself, and CmdEnd closes such a
 * process and always releases its handle. SendLogCat sends one message as a shell broadcast
 * through Command. LogBuff and LogBuffA each keep one network stream and write strings to it
 * through the shared Socket.
 */
using System;
using PsmDeviceDll;
using System.Diagnostics;
using System.Reflection;
using System.IO;
using System.Text.RegularExpressions;

namespace PsmDeviceExe
{
    public static class Utility
    {
        public enum CommandType
        {
            Adb,
            PsmDevice
        }

        public const int DEVICE_NUM = 8;
        public const int APPLICATION_NUM = 100;
        public const int GUID_LEN = 16;

        public const string REGEX_STRING = "a-zA-Z0-9_-";

        /// <summary>
        /// Every Utility.Socket caller uses this one instance between its Begin and End calls,
        /// including each server Worker thread and both log buffer classes.
        /// </summary>
        static public SocketStream  Socket
        {
            get
            {
                return socket;
            }
        }
        static SocketStream socket = new SocketStream("Utility_SocketStream");

        /// <summary>
        /// Returns the characters before the first '\0', or the whole array if there is none; for
        /// example {'a','b','\0','c'} gives "ab". A null array throws when Length is read.
        /// </summary>
        public static string SafeConvertCharArrayToString(char[] charArray)
        {
            int n = charArray.Length;
            for (int i = 0; i < charArray.Length; i++ )
            {
                if (charArray[i] == '\0')
                {
                    n = i;
                    break;
                }
            }

            return new string(charArray, 0, n);
        }

        /// <summary>
        /// The anchored pattern with + needs at least one character and allows only ASCII letters,
        /// digits, '_' and '-'. So "my-app_1" passes, while "my.app" and an empty string fail.
        /// </summary>
        public static bool checkAppID(string appid)
        {
            Regex rx = new Regex("^[a-zA-Z0-9_-]+$");
    
            return rx.IsMatch(appid);
        }

        /// <summary>
        /// Builds the executable path from type, starts it with arg and can block until it exits.
        /// Any exception is printed and null is returned, including the one from an empty path when
        /// type matches neither case, so callers must check the result.
        /// </summary>
        public static Process  CmdStart(CommandType type, string arg, bool wait, bool another)
        {
            Process p = null;
            try
            {
                string Fname = "";

                if (type == CommandType.Adb)
                {
                    Assembly a = Assembly.GetEntryAssembly();
                    string file = a.Location;

                    // For example, an entry assembly at C:\tool\bin\app.exe gives
                    // C:\tool\bin\..\adb\adb.exe.
                    Fname += Path.GetDirectoryName(file) + "\\..\\adb\\adb.exe";
                }
                else if (type == CommandType.PsmDevice)
                {
                    Assembly a = Assembly.GetEntryAssembly();
                    string file = a.Location;

                    Fname += file;
                } 
            

                System.Diagnostics.ProcessStartInfo info = new System.Diagnostics.ProcessStartInfo();

                info.FileName = Fname;
                info.Arguments = arg;
                // When another is set, the child runs through the shell with a hidden window and
                // no redirection. Otherwise it has no window, and its standard input and output
                // are redirected for the caller.
                if (another)
                {
                    info.CreateNoWindow = false;
                    info.UseShellExecute = true;
                    info.RedirectStandardOutput = false;
                    info.RedirectStandardInput = false;
                    info.WindowStyle = System.Diagnostics.ProcessWindowStyle.Hidden;
                }
                else
                {
                    info.CreateNoWindow = true;
                    info.UseShellExecute = false;    // リダイレクトするなら必要
                    info.RedirectStandardOutput = true;    // 標準出力のリダイレクト出力
                    info.RedirectStandardInput = true;    // 標準入力のリダイレクト出力
                }

                p = System.Diagnostics.Process.Start(info);
                if (wait)
                {
                    p.WaitForExit();
                }
            }
            catch (Exception e)
            {
                Console.WriteLine(e.ToString());
            }

            return p;
        }

        public static void CmdEnd(Process p)
        {
            // instace to close
            if (p != null)
            {
                try
                {
                    // HasExited is checked first, so an exited process is not asked to close. If
                    // CloseMainWindow returns false, for example because there is no main window,
                    // the process is killed; a true result does not wait for the process to exit.
                    if ( (!p.HasExited) && (!p.CloseMainWindow()))
                    {
                        p.Kill();
                    }
                }
                catch (Exception ex)
                {
                    Console.WriteLine(ex.ToString() + p.StartInfo.Arguments);
                }
                finally
                {
                    // Runs even after an error, so the handle is released in every case.
                    p.Close();
                    p.Dispose();
                }
            }
        }

        public static void SendLogCat(string tag, string message)
        {
            // tag and message are placed into the extras as given; for example, tag T and message
            // hi give --es TAG T --es MESSAGE hi.
            Command cmd = new Command(CommandType.Adb, "", "", "shell am broadcast -a com.playstation.psmdevassistant.intent.action.MESSAGE",
                string.Format("--es TAG {0} --es MESSAGE {1}", tag, message), true, false);

            cmd.Execute();
        }
    }

    public class LogBuff
    {
        public LogBuff(System.Net.Sockets.NetworkStream ns)
        {
            this.ns = ns;
        }

        public void PushLogData(string msg)
        {
            Utility.Socket.Begin(ns);
            Utility.Socket.WriteString(msg);
            Utility.Socket.End();
        }

        System.Net.Sockets.NetworkStream ns;
    }

    public class LogBuffA
    {
        public LogBuffA(System.Net.Sockets.NetworkStream ns)
        {
            this.ns = ns;
        }

        public void PushLogData(string msg)
        {
            Utility.Socket.Begin(ns);
            Utility.Socket.WriteString(msg);
            Utility.Socket.End();
        }

        System.Net.Sockets.NetworkStream ns;
    }
}
