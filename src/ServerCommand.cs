/*
 * Handles the commands of a TCP device server, with one static method per command that talks to
 * devices through PsmDeviceFuncBinding. Every handler follows the same path: it reads its
 * arguments from the client inside a Utility.Socket.Begin/End pair, checks them, wraps the device
 * call in LockConnection/UnlockConnection, and writes an int result back in a second Begin/End
 * pair. UpdateDeviceList refreshes the shared device table and keeps ConnectionList and
 * VersionChecked in step with it, and the other handlers look devices up in that table by Guid.
 * GetLog differs from the rest: it keeps the connection open and streams log output until the
 * client sends a stop signal.
 */
using System;
using System.Collections;
using System.Net.Sockets;
using System.Threading;
using System.Runtime.InteropServices;

using PsmDeviceDll;
using static PsmDeviceExe.SocketStream;

namespace PsmDeviceExe {
    class ServerCommand {
        /// <summary>
        /// Holds device records from the last refresh. Only the first devicenums entries are
        /// current. UpdateDeviceList replaces the whole array through the out parameter of
        /// PsmDeviceFuncBinding.ListDevices.
        /// </summary>
        private static BelravelPsmDevice[] devices = new BelravelPsmDevice[PsmDeviceFuncBinding.DEVICE_MAXNUM];
        /// <summary>
        /// Holds the count returned by the last PsmDeviceFuncBinding.ListDevices call. ListDevices
        /// echoes it to the client, so it bounds the loops that walk devices.
        /// </summary>
        private static int devicenums;
        /// <summary>
        /// Maps the Guid of each connected device to a placeholder string. Only the key's presence
        /// is ever tested, so it serves as the set of devices that Connect succeeded for and that
        /// are not yet disconnected.
        /// </summary>
        private static Hashtable ConnectionList = new Hashtable();
        /// <summary>
        /// Maps a device Guid to the int result of PsmDeviceFuncBinding.Version, taken once per
        /// connection. Entries are added only for devices of type BELRAVEL_PSM_TARGET_VITA and are
        /// dropped when the device disconnects.
        /// </summary>
        private static Hashtable VersionChecked = new Hashtable();
        /// <summary>
        /// Holds the current debug-forwarding listener. DebugFwd terminates it before it installs a
        /// new one, so at most one listener started by this class is kept referenced.
        /// </summary>
        private static HTListenerSender listener;
        /// <summary>
        /// Serialises UpdateDeviceList with ListDevices, so a listing never reads devices and
        /// devicenums while a refresh is half applied.
        /// </summary>
        private static Mutex mMutex = new Mutex();

        /// <summary>
        /// Scans every DEVICE_MAXNUM slot, not just devicenums. A slot holding default(Guid) never
        /// matches, so passing Guid.Empty returns false even when empty slots exist.
        /// </summary>
        private static bool isExistGuid(Guid guid) {
            bool rc = false;
            for (int i = 0; i < PsmDeviceFuncBinding.DEVICE_MAXNUM; ++i) {
                Guid target = devices[i].guid;
                if ((target != default(Guid)) && (target == guid)) {
                    rc = true;
                    break;
                }
            }
            return rc;
        }

        /// <summary>
        /// Uses the same scan as isExistGuid and returns -1 when no slot matches. The callers
        /// compare the result with target constants, so an unknown Guid matches none of them.
        /// </summary>
        private static int GetDeviceType(Guid guid) {
            int rc = -1;
            for (int i = 0; i < PsmDeviceFuncBinding.DEVICE_MAXNUM; ++i) {
                Guid target = devices[i].guid;
                if ((target != default(Guid)) && (target == guid)) {
                    rc = devices[i].type;
                    break;
                }
            }
            return rc;
        }

        /// <summary>
        /// Returns the device ID characters of the matching slot as a string, or an empty string
        /// when no slot holds the Guid.
        /// </summary>
        private static string GetDeviceID(Guid guid) {
            string rc = "";
            for (int i = 0; i < PsmDeviceFuncBinding.DEVICE_MAXNUM; ++i) {
                Guid target = devices[i].guid;
                if ((target != default(Guid)) && (target == guid)) {
                    rc = Utility.SafeConvertCharArrayToString(devices[i].deviceID);
                    break;
                }
            }
            return rc;
        }

        /// <summary>
        /// Resolves both paths to full form and tests whether path starts with the base directory.
        /// A separator is appended to the base first, so with base /a/b a path /a/bc/x is rejected
        /// while /a/b/x is accepted. The comparison ignores case.
        /// </summary>
        private static bool IsInsideFolder(string baseDir, string path) {
            string root = System.IO.Path.GetFullPath(baseDir);
            if (!root.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString())) {
                root += System.IO.Path.DirectorySeparatorChar;
            }
            string full = System.IO.Path.GetFullPath(path);
            return full.StartsWith(root, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Gives the shape every command handler shares: it receives the client's TcpClient and
        /// returns the result code it produced.
        /// </summary>
        public delegate int Command(TcpClient tcp);

        /// <summary>
        /// Holds mMutex for the whole listing. When devices exist, the client receives a ListData
        /// record with one tab-separated line per device (guid, target name, on/off, device ID).
        /// With no devices it receives just the int count.
        /// </summary>
        public static int ListDevices(TcpClient tcp) {
            mMutex.WaitOne();
            NetworkStream ns = null;
            try {
                ns = tcp.GetStream();
                
                string list = "";
                if (devicenums > 0) {
                    for (int i = 0; i < devicenums; ++i) {
                        Console.WriteLine(String.Format("No.{0}, Guid:{1}, Type:{2}, Online:{3}, DeviceID:{4}",
                                                        i,
                                                        devices[i].guid,
                                                        PsmDeviceFuncBinding.TARGET_NAME[devices[i].type],
                                                        (devices[i].online == 1) ? "on" : "off",
                                                        Utility.SafeConvertCharArrayToString(devices[i].deviceID)));
                        // A device the table reports as online is still shown as off when its
                        // cached version query ended in BELRAVEL_PSM_DEVICE_TIMEOUT. So online 1
                        // with a cached timeout value produces "off" in the reply, while the
                        // console line above still prints "on".
                        int online = devices[i].online;
                        if (VersionChecked.ContainsKey(devices[i].guid)) {
                            int version = (int)VersionChecked[devices[i].guid];
                            if (version == (int)PsmDeviceStatus.BELRAVEL_PSM_DEVICE_TIMEOUT) {
                                online = 0;
                            }
                        }
                        list += devices[i].guid + "\t" + PsmDeviceFuncBinding.TARGET_NAME[devices[i].type] + "\t" + 
                                ((online == 1) ? "on" : "off") + "\t" + Utility.SafeConvertCharArrayToString(devices[i].deviceID) + "\n";
                    }
                    ListData list_data;
                    list_data.num = devicenums;
                    list_data.informations = list;
                    Utility.Socket.Begin(ns);
                    Utility.Socket.WriteList(list_data);
                    Utility.Socket.End();
                }
                else {
                    Utility.Socket.Begin(ns);
                    Utility.Socket.WriteInt(devicenums);
                    Utility.Socket.End();
                }
            }
            catch (Exception e) {
                // After any exception the stream is closed out with End and the client gets
                // BELRAVEL_PSM_ERROR instead of the list. The mutex is released afterwards,
                // because the catch does not rethrow.
                Console.WriteLine(e.ToString());
                Utility.Socket.End();
                Utility.Socket.Begin(ns);
                Utility.Socket.WriteInt(PsmDeviceFuncBinding.BELRAVEL_PSM_ERROR);
                Utility.Socket.End();
            }
            mMutex.ReleaseMutex();

            return devicenums;
        }

        /// <summary>
        /// Re-reads the device list and reconciles connections while holding mMutex, so ListDevices
        /// never sees the new array paired with the old count.
        /// </summary>
        public static void UpdateDeviceList() {
            mMutex.WaitOne();

            devicenums = PsmDeviceFuncBinding.ListDevices(out devices);
            UpdateConnectionList(devicenums);

            mMutex.ReleaseMutex();
        }

        /// <summary>
        /// Connects devices that are online but not yet in ConnectionList, then disconnects every
        /// listed device that is missing from the first num entries or is now offline. For example,
        /// if device A goes offline and device B appears online, B is connected (and its version
        /// cached if it is a Vita target) and A is disconnected and forgotten.
        /// </summary>
        private static void UpdateConnectionList(int num) {
            for (int i = 0; i < num; ++i) {
                if (!ConnectionList.ContainsKey(devices[i].guid) && (devices[i].online == 1)) {
                    // A failed Connect leaves the device out of ConnectionList, so the next
                    // refresh tries it again.
                    int rc = PsmDeviceFuncBinding.Connect(devices[i].guid);
                    if (rc == PsmDeviceFuncBinding.BELRAVEL_PSM_OK) {
                        ConnectionList[devices[i].guid] = "tmp";
                        // The version is queried only once per connection, while the connection is
                        // locked. Its result, which may be an error or timeout code, is cached for
                        // ListDevices and Version.
                        if (!VersionChecked.ContainsKey(devices[i].guid) && (devices[i].type == PsmDeviceFuncBinding.BELRAVEL_PSM_TARGET_VITA)) {
                            PsmDeviceFuncBinding.LockConnection(devices[i].guid);
                            int version = PsmDeviceFuncBinding.Version(devices[i].guid);
                            PsmDeviceFuncBinding.UnlockConnection(devices[i].guid);
                            VersionChecked[devices[i].guid] = version;
                        }
                    }
                    else {
                        Console.WriteLine("Error. Connect to {0} failed with 0x{1:X8}", devices[i].guid, rc);
                    }
                }
            }
            // Entries to drop are collected first and removed in a second loop, because removing
            // keys from a Hashtable while enumerating it makes the enumerator throw.
            Hashtable disconnected = new Hashtable();
            foreach (DictionaryEntry item in ConnectionList) {
                bool exists = false;
                for (int i = 0; i < num; ++i) {
                    if ((devices[i].guid == (Guid)item.Key) && (devices[i].online == 1)) {
                        exists = true;
                        break;
                    }
                }
                if (!exists) {
                    int rc = PsmDeviceFuncBinding.Disconnect((Guid)item.Key);
                    if (rc != PsmDeviceFuncBinding.BELRAVEL_PSM_OK) {
                        Console.WriteLine("Error. Disconnect to {0} failed with 0x{1:X8}", item.Key, rc);
                    }
                    // The entry is marked for removal even when Disconnect fails, so a failing
                    // device is not retried from ConnectionList.
                    disconnected[item.Key] = item.Value;
                }
            }
            foreach (DictionaryEntry item in disconnected) {
                ConnectionList.Remove(item.Key);
                if (VersionChecked.ContainsKey(item.Key)) {
                    VersionChecked.Remove(item.Key);
                }
            }
        }

        /// <summary>
        /// Reads the target Guid, a file path and an application name, then checks them in order:
        /// the file exists on this machine, the name passes checkAppID, and the Guid is known. The
        /// first failed check decides the code, so a missing file reports
        /// BELRAVEL_PSM_E_NO_SUCH_FILE even when the Guid is unknown too.
        /// </summary>
        public static int Install(TcpClient tcp) {
            int rc = PsmDeviceFuncBinding.BELRAVEL_PSM_ERROR;

            // The arguments must be read in the order the client writes them: Guid, path, then
            // name.
            NetworkStream ns = tcp.GetStream();
            Utility.Socket.Begin(ns);
            Guid guid = Utility.Socket.ReadGuid();
            Console.WriteLine("GUID:" + guid.ToString());
            string path = Utility.Socket.ReadString();
            Console.WriteLine("FILE:" + path);
            string r_name = Utility.Socket.ReadString();
            Console.WriteLine("NAME:" + r_name);
            Utility.Socket.End();
            if (!System.IO.File.Exists(path)) {
                Console.WriteLine("Error. File not found '{0}'", path);
                rc = PsmDeviceFuncBinding.BELRAVEL_PSM_E_NO_SUCH_FILE;
            }
            else if (!Utility.checkAppID(r_name)) {
                Console.WriteLine("Error. Only the character string in '{0}' can be used for Application ID.", Utility.REGEX_STRING);
                rc = PsmDeviceFuncBinding.BELRAVEL_PSM_E_INVALID_ARGUMENT;
            }
            else if (!isExistGuid(guid)) {
                Console.WriteLine("Error. Guid not found '{0}'", guid);
                rc = PsmDeviceFuncBinding.BELRAVEL_PSM_E_DEVICE_NOT_CONNECTED;
            }
            else {
                PsmDeviceFuncBinding.LockConnection(guid);
                rc = PsmDeviceFuncBinding.Install(guid, path, r_name);
                PsmDeviceFuncBinding.UnlockConnection(guid);
            }

            Utility.Socket.Begin(ns);
            Utility.Socket.WriteInt(rc);
            Utility.Socket.End();

            return rc;
        }

        /// <summary>
        /// Works like Install without the file check. It validates the application name, then the
        /// Guid, and replies with the result of the locked Uninstall call.
        /// </summary>
        public static int Uninstall(TcpClient tcp) {
            int rc = PsmDeviceFuncBinding.BELRAVEL_PSM_ERROR;

            NetworkStream ns = tcp.GetStream();
            Utility.Socket.Begin(ns);
            Guid guid = Utility.Socket.ReadGuid();
            Console.WriteLine("GUID:" + guid.ToString());
            string name = Utility.Socket.ReadString();
            Console.WriteLine("NAME:" + name);
            Utility.Socket.End();
            if (!Utility.checkAppID(name)) {
                Console.WriteLine("Error. Only the character string in '{0}' can be used for Application ID.", Utility.REGEX_STRING);
                rc = PsmDeviceFuncBinding.BELRAVEL_PSM_E_INVALID_ARGUMENT;
            }
            else if (!isExistGuid(guid)) {
                Console.WriteLine("Error. Guid not found '{0}'", guid);
                rc = PsmDeviceFuncBinding.BELRAVEL_PSM_E_DEVICE_NOT_CONNECTED;
            }
            else {
                PsmDeviceFuncBinding.LockConnection(guid);
                rc = PsmDeviceFuncBinding.Uninstall(guid, name);
                PsmDeviceFuncBinding.UnlockConnection(guid);
            }

            Utility.Socket.Begin(ns);
            Utility.Socket.WriteInt(rc);
            Utility.Socket.End();

            return rc;
        }

        /// <summary>
        /// Reads four flags as strings, and only the exact text "True" (the form bool.ToString
        /// produces) turns a flag on. It then reads an int and, only when that int is nonzero, a
        /// further argument string. The client must send that string only in that case, or the
        /// fields read after it fall out of step.
        /// </summary>
        public static int Launch(TcpClient tcp) {
            int rc = PsmDeviceFuncBinding.BELRAVEL_PSM_ERROR;

            NetworkStream ns = tcp.GetStream();
            Utility.Socket.Begin(ns);
            Guid guid = Utility.Socket.ReadGuid();
            Console.WriteLine("GUID:" + guid.ToString());
            string apid = Utility.Socket.ReadString();
            Console.WriteLine("APID:" + apid);
            bool debug = Utility.Socket.ReadString() == "True";
            Console.WriteLine("DEBG:" + debug);
            bool prof = Utility.Socket.ReadString() == "True";
            Console.WriteLine("PROF:" + prof);
            bool keep = Utility.Socket.ReadString() == "True";
            Console.WriteLine("KEEP:" + keep);
            bool wait = Utility.Socket.ReadString() == "True";
            Console.WriteLine("WAIT:" + wait);
            int outputFlag = Utility.Socket.ReadInt();
            String opt = "";
            if (outputFlag != 0) {
                opt = Utility.Socket.ReadString();
            }
            Console.WriteLine("ARGS:" + opt);
            Utility.Socket.End();
            if (!Utility.checkAppID(apid)) {
                Console.WriteLine("Error. Only the character string in '{0}' can be used for Application ID.", Utility.REGEX_STRING);
                rc = PsmDeviceFuncBinding.BELRAVEL_PSM_E_INVALID_ARGUMENT;
            }
            else if (!isExistGuid(guid)) {
                Console.WriteLine("Error. Guid not found '{0}'", guid);
                rc = PsmDeviceFuncBinding.BELRAVEL_PSM_E_DEVICE_NOT_CONNECTED;
            }
            else {
                PsmDeviceFuncBinding.LockConnection(guid);
                // The flags are passed in the order debug, prof, keep, wait, followed by the
                // optional argument string, which is empty when none was sent.
                rc = PsmDeviceFuncBinding.Launch(guid, apid, debug, prof, keep, wait, opt);
                PsmDeviceFuncBinding.UnlockConnection(guid);
            }

            Utility.Socket.Begin(ns);
            Utility.Socket.WriteInt(rc);
            Utility.Socket.End();

            return rc;
        }
        /// <summary>
        /// Follows Launch's validation and optional-argument handling, but takes no flags from the
        /// client and fixes debug and prof off and keep and wait on.
        /// </summary>
        public static int LaunchDev(TcpClient tcp) {
            int rc = PsmDeviceFuncBinding.BELRAVEL_PSM_ERROR;

            NetworkStream ns = tcp.GetStream();
            Utility.Socket.Begin(ns);
            Guid guid = Utility.Socket.ReadGuid();
            Console.WriteLine("GUID:" + guid.ToString());
            string apid = Utility.Socket.ReadString();
            Console.WriteLine("APID:" + apid);
            int outputFlag = Utility.Socket.ReadInt();
            String opt = "";
            if (outputFlag != 0) {
                opt = Utility.Socket.ReadString();
            }
            Console.WriteLine("ARG:" + opt);
            Utility.Socket.End();
            if (!Utility.checkAppID(apid)) {
                Console.WriteLine("Error. Only the character string in '{0}' can be used for Application ID.", Utility.REGEX_STRING);
                rc = PsmDeviceFuncBinding.BELRAVEL_PSM_E_INVALID_ARGUMENT;
            }
            else if (!isExistGuid(guid)) {
                Console.WriteLine("Error. Guid not found '{0}'", guid);
                rc = PsmDeviceFuncBinding.BELRAVEL_PSM_E_DEVICE_NOT_CONNECTED;
            }
            else {
                PsmDeviceFuncBinding.LockConnection(guid);
                rc = PsmDeviceFuncBinding.Launch(guid, apid, false, false, true, true, opt);
                PsmDeviceFuncBinding.UnlockConnection(guid);
            }

            Utility.Socket.Begin(ns);
            Utility.Socket.WriteInt(rc);
            Utility.Socket.End();

            return rc;
        }


        /// <summary>
        /// Reads only the Guid. After the Kill call it waits two seconds before UnlockConnection,
        /// so the connection stays locked through that pause before the result is sent.
        /// </summary>
        public static int Kill(TcpClient tcp) {
            int rc = PsmDeviceFuncBinding.BELRAVEL_PSM_ERROR;

            NetworkStream ns = tcp.GetStream();
            Utility.Socket.Begin(ns);
            Guid guid = Utility.Socket.ReadGuid();
            Console.WriteLine("GUID:" + guid.ToString());
            Utility.Socket.End();
            if (!isExistGuid(guid)) {
                Console.WriteLine("Error. Guid not found '{0}'", guid);
                rc = PsmDeviceFuncBinding.BELRAVEL_PSM_E_DEVICE_NOT_CONNECTED;
            }
            else {
                PsmDeviceFuncBinding.LockConnection(guid);
                rc = PsmDeviceFuncBinding.Kill(guid);
                Thread.Sleep(2000);
                PsmDeviceFuncBinding.UnlockConnection(guid);
            }

            Utility.Socket.Begin(ns);
            Utility.Socket.WriteInt(rc);
            Utility.Socket.End();

            return rc;
        }

        /// <summary>
        /// The device call's return value has two meanings. A positive value is the number of
        /// entries filled in application, and an error code otherwise. For example, a return of 3
        /// sends a ListData record with three "name\tsize" lines, while an unknown Guid sends only
        /// the int BELRAVEL_PSM_E_DEVICE_NOT_CONNECTED.
        /// </summary>
        public static int ListApps(TcpClient tcp) {
            int rc = PsmDeviceFuncBinding.BELRAVEL_PSM_ERROR;
            NetworkStream ns = null;
            try {
                ns = tcp.GetStream();
                Utility.Socket.Begin(ns);
                Guid guid = Utility.Socket.ReadGuid();
                Console.WriteLine("GUID:" + guid.ToString());
                Utility.Socket.End();

                // The buffer is sized to LIST_APPLICATION_MAXNUM entries, and the native call
                // fills it in place.
                BelravelPsmApplication[] application = new BelravelPsmApplication[PsmDeviceFuncBinding.LIST_APPLICATION_MAXNUM];

                if (!isExistGuid(guid)) {
                    Console.WriteLine("Error. Guid not found '{0}'", guid);
                    rc = PsmDeviceFuncBinding.BELRAVEL_PSM_E_DEVICE_NOT_CONNECTED;
                }
                else {
                    PsmDeviceFuncBinding.LockConnection(guid);
                    rc = PsmDeviceFuncBinding.ListApplications(guid, application);
                    PsmDeviceFuncBinding.UnlockConnection(guid);
                }

                string list = "";
                if (rc > 0) {
                    for (int i = 0; i < rc; ++i) {
                        Console.WriteLine(String.Format("No.{0}, Name:{1}, Size:{2}",
                                                        i,
                                                        Utility.SafeConvertCharArrayToString(application[i].name),
                                                        application[i].size));
                        list += Utility.SafeConvertCharArrayToString(application[i].name) + "\t" + application[i].size + "\n";
                    }
                    ListData list_data;
                    list_data.num = rc;
                    list_data.informations = list;
                    Utility.Socket.Begin(ns);
                    Utility.Socket.WriteList(list_data);
                    Utility.Socket.End();
                }
                else {
                    Utility.Socket.Begin(ns);
                    Utility.Socket.WriteInt(rc);
                    Utility.Socket.End();
                }
            }
            catch (Exception e) {
                // Any exception in reading, listing or replying ends the stream and sends
                // BELRAVEL_PSM_ERROR. The method still returns whatever rc held at that point.
                Console.WriteLine(e.ToString());
                Utility.Socket.End();
                Utility.Socket.Begin(ns);
                Utility.Socket.WriteInt(PsmDeviceFuncBinding.BELRAVEL_PSM_ERROR);
                Utility.Socket.End();
            }

            return rc;
        }

        /// <summary>
        /// Reads a Guid and a name string and forwards the name to the device under the connection
        /// lock. Unlike Install, the name is not checked with checkAppID here.
        /// </summary>
        public static int GetDeviceSeed(TcpClient tcp) {
            int rc = PsmDeviceFuncBinding.BELRAVEL_PSM_ERROR;

            NetworkStream ns = tcp.GetStream();
            Utility.Socket.Begin(ns);
            Guid guid = Utility.Socket.ReadGuid();
            Console.WriteLine("GUID:" + guid.ToString());
            string r_name = Utility.Socket.ReadString();
            Console.WriteLine("NAME:" + r_name);
            Utility.Socket.End();
            if (!isExistGuid(guid)) {
                Console.WriteLine("Error. Guid not found '{0}'", guid);
                rc = PsmDeviceFuncBinding.BELRAVEL_PSM_E_DEVICE_NOT_CONNECTED;
            }
            else {
                PsmDeviceFuncBinding.LockConnection(guid);
                rc = PsmDeviceFuncBinding.GetDeviceSeed(guid, r_name);
                PsmDeviceFuncBinding.UnlockConnection(guid);
            }

            Utility.Socket.Begin(ns);
            Utility.Socket.WriteInt(rc);
            Utility.Socket.End();

            return rc;
        }

        /// <summary>
        /// Has the same argument layout and flow as GetDeviceSeed. The name string goes unchecked
        /// to SetAppExeKey.
        /// </summary>
        public static int SetAppExeKey(TcpClient tcp) {
            int rc = PsmDeviceFuncBinding.BELRAVEL_PSM_ERROR;

            NetworkStream ns = tcp.GetStream();
            Utility.Socket.Begin(ns);
            Guid guid = Utility.Socket.ReadGuid();
            Console.WriteLine("GUID:" + guid.ToString());
            string r_name = Utility.Socket.ReadString();
            Console.WriteLine("NAME:" + r_name);
            Utility.Socket.End();
            if (!isExistGuid(guid)) {
                Console.WriteLine("Error. Guid not found '{0}'", guid);
                rc = PsmDeviceFuncBinding.BELRAVEL_PSM_E_DEVICE_NOT_CONNECTED;
            }
            else {
                PsmDeviceFuncBinding.LockConnection(guid);
                rc = PsmDeviceFuncBinding.SetAppExeKey(guid, r_name);
                PsmDeviceFuncBinding.UnlockConnection(guid);
            }

            Utility.Socket.Begin(ns);
            Utility.Socket.WriteInt(rc);
            Utility.Socket.End();

            return rc;
        }

        /// <summary>
        /// Reads the Guid, an account id as text, a title and a server title. The server title is
        /// logged only by its length.
        /// </summary>
        public static int ExistAppExeKey(TcpClient tcp) {
            int rc = PsmDeviceFuncBinding.BELRAVEL_PSM_ERROR;

            NetworkStream ns = tcp.GetStream();
            Utility.Socket.Begin(ns);
            Guid guid = Utility.Socket.ReadGuid();
            Console.WriteLine("GUID:" + guid.ToString());
            string id = Utility.Socket.ReadString();
            Console.WriteLine("ACID:" + id);
            string title = Utility.Socket.ReadString();
            Console.WriteLine("TITL:" + title);
            string serverTitle = Utility.Socket.ReadString();
            Console.WriteLine("SERV:" + serverTitle.Length);
            Utility.Socket.End();
            if (!isExistGuid(guid)) {
                Console.WriteLine("Error. Guid not found '{0}'", guid);
                rc = PsmDeviceFuncBinding.BELRAVEL_PSM_E_DEVICE_NOT_CONNECTED;
            }
            else {
                // long.Parse requires the account id to be decimal text that fits a long, for
                // example "12345". The conversion happens only after the Guid is found.
                long accountId = long.Parse(id);
                PsmDeviceFuncBinding.LockConnection(guid);
                rc = PsmDeviceFuncBinding.ExistAppExeKey(guid, accountId, title, serverTitle);
                PsmDeviceFuncBinding.UnlockConnection(guid);
            }

            Utility.Socket.Begin(ns);
            Utility.Socket.WriteInt(rc);
            Utility.Socket.End();

            return rc;
        }


        /// <summary>
        /// Starts from the not-running status, so a call that returns that code and a device that
        /// reports it look the same in the log. The reply is written before the status is logged,
        /// and the switch only affects console output.
        /// </summary>
        public static int GetPsmAppStatus(TcpClient tcp) {
            int rc = PsmDeviceFuncBinding.BELRAVEL_PSM_PSM_APP_STATUS_NOT_RUNNING;
            NetworkStream ns = null;
            try {
                ns = tcp.GetStream();
                Utility.Socket.Begin(ns);
                Guid guid = Utility.Socket.ReadGuid();
                Console.WriteLine("GUID:" + guid.ToString());
                Utility.Socket.End();

                if (isExistGuid(guid)) {
                    PsmDeviceFuncBinding.LockConnection(guid);
                    rc = PsmDeviceFuncBinding.GetPsmAppStatus(guid);
                    PsmDeviceFuncBinding.UnlockConnection(guid);
                }
                else {
                    Console.WriteLine("Error. Guid not found '{0}'", guid);
                    rc = PsmDeviceFuncBinding.BELRAVEL_PSM_E_DEVICE_NOT_CONNECTED;
                }
                Utility.Socket.Begin(ns);
                Utility.Socket.WriteInt(rc);
                Utility.Socket.End();

                switch(rc) {
                    case PsmDeviceFuncBinding.BELRAVEL_PSM_PSM_APP_STATUS_NOT_RUNNING:
                        Console.WriteLine("Status = Not running");
                        break;
                    case PsmDeviceFuncBinding.BELRAVEL_PSM_PSM_APP_STATUS_RUNNING:
                        Console.WriteLine("Status = Running");
                        break;
                    default:
                        Console.WriteLine("Status = Unknown");
                        break;
                }
            }
            catch (Exception e) {
                Console.WriteLine(e.ToString());
                Utility.Socket.End();
                Utility.Socket.Begin(ns);
                // Here the client gets a fixed code instead of BELRAVEL_PSM_ERROR. Cast unchecked
                // from 0x80ABCDEF, it is a negative int.
                Utility.Socket.WriteInt(unchecked((int)0x80ABCDEF));
                Utility.Socket.End();
            }

            return rc;
        }


        /// <summary>
        /// Starts from BELRAVEL_PSM_OK, then replaces it with the device's answer or with the
        /// not-connected code, and sends the final value.
        /// </summary>
        public static int RequestEndPsmApp(TcpClient tcp) {
            int rc = PsmDeviceFuncBinding.BELRAVEL_PSM_OK;

            NetworkStream ns = tcp.GetStream();
            Utility.Socket.Begin(ns);
            Guid guid = Utility.Socket.ReadGuid();
            Console.WriteLine("GUID:" + guid.ToString());
            string message = Utility.Socket.ReadString();
            Console.WriteLine("MSG:" + message);

            Utility.Socket.End();

            if (isExistGuid(guid)) {
                PsmDeviceFuncBinding.LockConnection(guid);
                rc = PsmDeviceFuncBinding.RequestEndPsmApp(guid, message);
                PsmDeviceFuncBinding.UnlockConnection(guid);
            }
            else {
                Console.WriteLine("Error. Guid not found '{0}'", guid);
                rc = PsmDeviceFuncBinding.BELRAVEL_PSM_E_DEVICE_NOT_CONNECTED;
            }
            Utility.Socket.Begin(ns);
            Utility.Socket.WriteInt(rc);
            Utility.Socket.End();

            return rc;
        }

        /// <summary>
        /// Reads a Guid, an int response and an option string. A response equal to
        /// BELRAVEL_PSM_PSM_APP_END_NO is passed to the device. A response of 1 is handled here on
        /// this machine, and any other value is rejected as an invalid argument.
        /// </summary>
        public static int ResponseEndPsmApp(TcpClient tcp) {
            int rc = PsmDeviceFuncBinding.BELRAVEL_PSM_OK;

            NetworkStream ns = tcp.GetStream();
            Utility.Socket.Begin(ns);
            Guid guid = Utility.Socket.ReadGuid();
            Console.WriteLine("GUID:" + guid.ToString());
            int response = Utility.Socket.ReadInt();
            Console.WriteLine("RESPONSE:" + response);
            string timeOutOption = Utility.Socket.ReadString();
            Console.WriteLine("OPTION:" + timeOutOption);
            Utility.Socket.End();

            if (isExistGuid(guid)) {
                if (response == PsmDeviceFuncBinding.BELRAVEL_PSM_PSM_APP_END_NO) {
                    PsmDeviceFuncBinding.LockConnection(guid);
                    rc = PsmDeviceFuncBinding.ResponseEndPsmApp(guid, response, timeOutOption);
                    PsmDeviceFuncBinding.UnlockConnection(guid);
                }
                else if (response == 1) {
                    try {
                        // For response 1 the option is used as a file name under the
                        // BELRAVEL_FS_ROOT environment directory. An option of "abc" creates an
                        // empty hidden file abc.tmp there, while an option like "../x" resolves
                        // outside that directory and is rejected.
                        string belravelFsRoot = Environment.GetEnvironmentVariable("BELRAVEL_FS_ROOT");
                        string tmpFilePath = belravelFsRoot + "/" + timeOutOption + ".tmp";
                        if (!IsInsideFolder(belravelFsRoot + "/", tmpFilePath)) {
                            Console.WriteLine("Error. Invalid option '{0}'", timeOutOption);
                            rc = PsmDeviceFuncBinding.BELRAVEL_PSM_E_INVALID_ARGUMENT;
                        }
                        else
                        using (System.IO.FileStream fs = System.IO.File.Create(tmpFilePath)) {
                            if (fs != null) {
                                System.IO.FileAttributes temfileattribs = System.IO.File.GetAttributes(tmpFilePath);
                                System.IO.File.SetAttributes(tmpFilePath, temfileattribs | System.IO.FileAttributes.Hidden);
                                fs.Close();
                            }
                        }
                    }
                    catch (Exception e) {
                        // Errors while creating the file or setting its attributes are logged and
                        // reported as BELRAVEL_PSM_ERROR, and the reply is still sent.
                        Console.WriteLine(e.ToString());
                        rc = PsmDeviceFuncBinding.BELRAVEL_PSM_ERROR;
                    }
                }
                else {
                    rc = PsmDeviceFuncBinding.BELRAVEL_PSM_E_INVALID_ARGUMENT;
                }

            }
            else {
                Console.WriteLine("Error. Guid not found '{0}'", guid);
                rc = PsmDeviceFuncBinding.BELRAVEL_PSM_E_DEVICE_NOT_CONNECTED;
            }
            Utility.Socket.Begin(ns);
            Utility.Socket.WriteInt(rc);
            Utility.Socket.End();

            return rc;

        }


        /// <summary>
        /// Holds the log worker and its thread for one Android log session, so GetLog can stop them
        /// once the client signals the end.
        /// </summary>
        private struct AndroidAdbLog {
            public AdbWorker worker;
            public Thread thread;
        }

        /// <summary>
        /// Keeps the log buffer, the delegate and its native function pointer together for one
        /// session, so the delegate stays referenced for as long as native code may call it.
        /// </summary>
        private struct VitaLog {
            public LogBuff buffer;
            public CallBackProc callback;
            public IntPtr func;
        }

        /// <summary>
        /// Runs adb logcat for one device and copies each non-blank output line to the client as a
        /// string, until the process output ends or the stream stops being writable.
        /// </summary>
        public class AdbWorker {
            private NetworkStream ns;
            private Guid guid;
            private System.Diagnostics.Process p;
            private String logcatOption;
            public AdbWorker(NetworkStream ns, Guid guid) {
                this.ns = ns;
                this.guid = guid;
                logcatOption = "";
            }
            public AdbWorker(NetworkStream ns, Guid guid, String logcatOption) {
                this.ns = ns;
                this.guid = guid;
                this.logcatOption = logcatOption;
            }
            public void DoWork() {
                string option = "logcat";
                // A null or empty option gives plain "logcat". Otherwise the option text is
                // appended after a space, for example "logcat -v time".
                if(logcatOption != null && logcatOption != "") {
                    option += " ";
                    option += logcatOption;
                }
                string device_id = GetDeviceID(guid);
                // The device is picked with adb's -s switch, using the device ID string stored for
                // the Guid. An unknown Guid yields an empty ID.
                p = Utility.CmdStart(Utility.CommandType.Adb, String.Format("-s {0} {1}", device_id, option), false, false);
                // An exception while reading or writing is logged and the loop continues. Only a
                // null process, the end of output, or a stream that can no longer be written stops
                // it.
                while (ns.CanWrite) {
                    try {
                        if (p == null) break;
                        string data = p.StandardOutput.ReadLine();
                        if (data == null) break;
                        if (data.Trim() == "") continue;
                        if (!ns.CanWrite) break;
                        Utility.Socket.Begin(ns);
                        Utility.Socket.WriteString(data);
                        Utility.Socket.End();
                    }
                    catch (Exception e) {
                        Console.WriteLine(e.ToString());
                        // クライアントが切断された
                    }
                }
            }

            /// <summary>
            /// Ends the adb process and closes any pending socket block. GetLog calls this before
            /// it joins the thread, because DoWork keeps looping while the process still produces
            /// output and the stream is writable.
            /// </summary>
            public void Terminate() {
                try {
                    Utility.CmdEnd(p);
                    p = null;
                    Utility.Socket.End();
                }
                catch (Exception e) {
                    Console.WriteLine(e.ToString());
                }
            }
        }


        /// <summary>
        /// Reads a Guid and an int. When the int is nonzero it also reads a log option string. It
        /// then streams the device's log to the client until the client sends data or closes. No
        /// result code is written to the client on any branch, including an unknown Guid, and the
        /// return value only reaches the caller.
        /// </summary>
        public static int GetLog(TcpClient tcp) {
            int rc = PsmDeviceFuncBinding.BELRAVEL_PSM_ERROR;

            NetworkStream ns = tcp.GetStream();
            Utility.Socket.Begin(ns);
            Guid guid = Utility.Socket.ReadGuid();
            Console.WriteLine("GUID:" + guid.ToString());
            //log option
            string logOption = null;
            int outputFlag = Utility.Socket.ReadInt();
            if (outputFlag != 0) {
                logOption = Utility.Socket.ReadString();
            }

            Utility.Socket.End();

            if (!isExistGuid(guid)) {
                Console.WriteLine("Error. Guid not found '{0}'", guid);
                rc = PsmDeviceFuncBinding.BELRAVEL_PSM_E_DEVICE_NOT_CONNECTED;
            }
            else {
                // Android targets get their log through a separate adb worker thread. Every other
                // target type gets it through a native console-write callback that pushes data
                // into LogBuff.
                if (GetDeviceType(guid) == PsmDeviceFuncBinding.BELRAVEL_PSM_TARGET_ANDROID) {
                    AndroidAdbLog log;
                    if (logOption != null && logOption != "") {
                        Console.WriteLine("OPTION:" + logOption);
                        log.worker = new AdbWorker(ns, guid, logOption);
                    }
                    else {
                        log.worker = new AdbWorker(ns, guid);

                    }

                    log.thread = new Thread(log.worker.DoWork);
                    log.thread.Start();
                    byte[] buf = new byte[10];
                    // This read blocks the handler until the client sends bytes or closes the
                    // connection, and that serves as the stop signal. The content of the up to
                    // four bytes read is ignored.
                    ns.Read(buf, 0, 4);

                    if (log.worker != null) {
                        log.worker.Terminate();
                        log.worker = null;
                    }
                    if (log.thread != null) {
                        log.thread.Join();
                        log.thread = null;
                    }
                }
                else {
                    VitaLog log;
                    // LogBuff receives the stream, and PushLogData becomes the callback that the
                    // native side calls for each piece of console output.
                    log.buffer = new LogBuff(ns);
                    log.callback = new CallBackProc(log.buffer.PushLogData);
                    log.func = Marshal.GetFunctionPointerForDelegate(log.callback);
                    // Registering the function pointer starts delivery for this Guid. Registering
                    // IntPtr.Zero afterwards turns it off again before the delegate may be
                    // released.
                    PsmDeviceFuncBinding.SetConsoleWrite(guid, log.func);
                    byte[] buf = new byte[10];
                    ns.Read(buf, 0, 4);

                    log.func = IntPtr.Zero;
                    PsmDeviceFuncBinding.SetConsoleWrite(guid, log.func);
                    // The native side calls the delegate until here, so it must not be collected before.
                    GC.KeepAlive(log.callback);
                }
                rc = PsmDeviceFuncBinding.BELRAVEL_PSM_OK;
            }

            return rc;

        }

        /// <summary>
        /// For Android targets it clears the device log by running "adb -s &lt;id&gt; logcat -c"
        /// and uses the process exit code as the result, or BELRAVEL_PSM_ERROR when no process was
        /// started. For other targets it does nothing and reports OK.
        /// </summary>
        public static int ClearLog(TcpClient tcp) {
            int rc = PsmDeviceFuncBinding.BELRAVEL_PSM_ERROR;

            NetworkStream ns = tcp.GetStream();
            Utility.Socket.Begin(ns);

            Guid guid = Utility.Socket.ReadGuid();
            Console.WriteLine("GUID:" + guid.ToString());

            Utility.Socket.End();

            if (!isExistGuid(guid)) {
                Console.WriteLine("Error. Guid not found '{0}'", guid);
                rc = PsmDeviceFuncBinding.BELRAVEL_PSM_E_DEVICE_NOT_CONNECTED;
            }
            else {
                if (GetDeviceType(guid) == PsmDeviceFuncBinding.BELRAVEL_PSM_TARGET_ANDROID) {
                    string device_id = GetDeviceID(guid);
                    System.Diagnostics.Process p = Utility.CmdStart(Utility.CommandType.Adb, String.Format("-s {0} logcat -c", device_id), true, false);
                    rc = (p != null) ? p.ExitCode : PsmDeviceFuncBinding.BELRAVEL_PSM_ERROR;
                    Utility.CmdEnd(p);
                }
                else {
                    rc = PsmDeviceFuncBinding.BELRAVEL_PSM_OK;
                }
            }

            Utility.Socket.Begin(ns);
            Utility.Socket.WriteInt(rc);
            Utility.Socket.End();

            return rc;
        }

        /// <summary>
        /// The reply layout depends on the branch. An unknown Guid gets just the error int, while a
        /// known device gets the error string followed by OK. The return value of the native
        /// GetErrStr call is overwritten, so the client always sees OK together with the string.
        /// </summary>
        public static int GetErrStr(TcpClient tcp) {
            int rc = PsmDeviceFuncBinding.BELRAVEL_PSM_ERROR;

            NetworkStream ns = tcp.GetStream();
            Utility.Socket.Begin(ns);

            Guid guid = Utility.Socket.ReadGuid();
            Console.WriteLine("GUID:" + guid.ToString());

            Utility.Socket.End();

            if (!isExistGuid(guid)) {
                Console.WriteLine("Error. Guid not found '{0}'", guid);
                rc = PsmDeviceFuncBinding.BELRAVEL_PSM_E_DEVICE_NOT_CONNECTED;
                Utility.Socket.Begin(ns);
                Utility.Socket.WriteInt(rc);
                Utility.Socket.End();
            }
            else {
                String result_string = "";

                rc = PsmDeviceFuncBinding.GetErrStr(guid, ref result_string);

                Console.WriteLine("ERRS:" + result_string);
                rc = PsmDeviceFuncBinding.BELRAVEL_PSM_OK;
                Utility.Socket.Begin(ns);
                Utility.Socket.WriteString(result_string);
                Utility.Socket.WriteInt(rc);
                Utility.Socket.End();
            }

            return rc;
        }

        /// <summary>
        /// Takes only a path string and passes it on unchanged. No Guid is read and no connection
        /// is locked.
        /// </summary>
        public static int SetAdbExePath(TcpClient tcp) {
            int rc = PsmDeviceFuncBinding.BELRAVEL_PSM_ERROR;

            NetworkStream ns = tcp.GetStream();
            Utility.Socket.Begin(ns);
            string adbPath = Utility.Socket.ReadString();

            Console.WriteLine("PATH:" + adbPath);

            Utility.Socket.End();

            rc = PsmDeviceFuncBinding.SetAdbExePath(adbPath);

            Utility.Socket.Begin(ns);
            Utility.Socket.WriteInt(rc);
            Utility.Socket.End();

            return rc;
        }

        /// <summary>
        /// Answers from the cache filled by UpdateConnectionList instead of asking the device. A
        /// known device with no cached entry, such as a non-Vita target, gets BELRAVEL_PSM_ERROR.
        /// </summary>
        public static int Version(TcpClient tcp) {

            int rc = PsmDeviceFuncBinding.BELRAVEL_PSM_ERROR;

            NetworkStream ns = tcp.GetStream();
            Utility.Socket.Begin(ns);
            Guid guid = Utility.Socket.ReadGuid();
            Console.WriteLine("GUID:" + guid.ToString());
            Utility.Socket.End();
            if (!isExistGuid(guid)) {
                Console.WriteLine("Error. Guid not found '{0}'", guid);
                rc = PsmDeviceFuncBinding.BELRAVEL_PSM_E_DEVICE_NOT_CONNECTED;
            }
            else {
                if (VersionChecked.ContainsKey(guid)) {
                    rc = (int)VersionChecked[guid];
                }
            }

            Utility.Socket.Begin(ns);
            Utility.Socket.WriteInt(rc);
            Utility.Socket.End();

            return rc;
        
        }

        /// <summary>
        /// Reads a port and a COM port name, stops any earlier listener, and starts a new
        /// HTListenerSender on its own thread. The reply depends only on the sign of the port, so
        /// port 0 reports OK and -1 reports an error even though a listener thread is started in
        /// both cases.
        /// </summary>
        public static int DebugFwd(TcpClient tcp) {
            int rc = PsmDeviceFuncBinding.BELRAVEL_PSM_ERROR;

            NetworkStream ns = tcp.GetStream();
            Utility.Socket.Begin(ns);
            Guid guid = Utility.Socket.ReadGuid();
            Console.WriteLine("GUID:" + guid.ToString());
            int port = Utility.Socket.ReadInt();
            Console.WriteLine("PORT:" + port);
            string comPort = Utility.Socket.ReadString();
            Console.WriteLine("COMP:" + comPort);

            Utility.Socket.End();
            if (listener != null) {
                listener.Terminate();
            }
            listener = new HTListenerSender(port, comPort);
            Thread listenerThread = new Thread(listener.DoWork);
            listenerThread.Start();

            rc = (port >= 0) ? PsmDeviceFuncBinding.BELRAVEL_PSM_OK : PsmDeviceFuncBinding.BELRAVEL_PSM_ERROR;

            Utility.Socket.Begin(ns);
            Utility.Socket.WriteInt(rc);
            Utility.Socket.End();

            return rc;
        
        }

        /// <summary>
        /// Disconnects every device in ConnectionList and drops its cached version, then replies
        /// OK. It pauses one second before Environment.Exit ends the whole process, so the final
        /// return is never reached.
        /// </summary>
        public static int KillService(TcpClient tcp) {
            int rc = PsmDeviceFuncBinding.BELRAVEL_PSM_ERROR;
            // ConnectionList is only read inside this loop. The keys are removed from
            // VersionChecked, a different table, so the enumeration is not disturbed.
            foreach (DictionaryEntry item in ConnectionList) {
                VersionChecked.Remove((Guid)item.Key);
                PsmDeviceFuncBinding.Disconnect((Guid)item.Key);
            }
            rc = PsmDeviceFuncBinding.BELRAVEL_PSM_OK;
            {
                NetworkStream ns = tcp.GetStream();
                Utility.Socket.Begin(ns);
                Utility.Socket.WriteInt(rc);
                Utility.Socket.End();
                Thread.Sleep(1000);
                System.Environment.Exit(PsmDeviceFuncBinding.BELRAVEL_PSM_OK);
            }
            return rc;
        }
    }
}
