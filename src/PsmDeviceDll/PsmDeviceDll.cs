/*
 * Declares the managed shapes used to call a native device library: a callback type that receives
 * console text, two structs copied to and from native memory, and one delegate per native
 * function, each returning an int status. Strings marked LPStr travel as ANSI char pointers, and
 * Guid parameters marked LPStruct are passed as a pointer to a 16-byte GUID. StringBuilder
 * parameters are in/out buffers the native side fills, so the caller sets their capacity before
 * the call. Array parameters are marshaled with fixed lengths taken from PsmDeviceFuncBinding
 * constants, so a passed array must hold that many elements. Most calls name their device by the
 * Guid found in a BelravelPsmDevice entry.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Text;

namespace PsmDeviceDll
{
	//########################################################################
	// コールバック
	internal delegate void CallBackProc([MarshalAs(UnmanagedType.LPStr)] string msg);

	//########################################################################
	// Appの情報
	public struct BelravelPsmApplication
	{
		/// <summary>
		/// Marshaled inline as a fixed 128-element char array; the struct sets no CharSet, so the
		/// default Ansi marshaling applies to these chars.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)] public char[] name;
		public int size;
	}

	//########################################################################
	// Deviceの情報
	public struct BelravelPsmDevice
	{
		/// <summary>
		/// Marshaled inline as 16 bytes; this is the value passed as deviceGuid to the per-device
		/// delegates.
		/// </summary>
		public Guid guid;
		public int type;
		public int online;
		/// <summary>
		/// Fixed 128-char buffer, laid out inline like name in BelravelPsmApplication.
		/// </summary>
		[MarshalAs(UnmanagedType.ByValArray, SizeConst = 128)] public char[] deviceID;
	}

	//########################################################################
	// Dllの関数

	// デバイスにコネクト
	internal delegate int belravelPsmDevConnect([In, MarshalAs(UnmanagedType.LPStruct)] Guid deviceGuid);

	// パッケージを作成
	internal delegate int belravelPsmDevCreatePackage([MarshalAs(UnmanagedType.LPStr)] string packageFile, [MarshalAs(UnmanagedType.LPStr)] string dirForPack);

	// デバイスからディスコネクト
	internal delegate int belravelPsmDevDisconnect([In, MarshalAs(UnmanagedType.LPStruct)] Guid deviceGuid);

	// デバイスのアプリ署名用公開鍵が存在するか
	internal delegate int belravelPsmDevExistAppExeKey([In, MarshalAs(UnmanagedType.LPStruct)] Guid deviceGuid, long accountId, [MarshalAs(UnmanagedType.LPStr)] string titleIdentifier, [MarshalAs(UnmanagedType.LPStr)] string env);

	// パッケージを展開
	internal delegate int belravelPsmDevExtractPackage([MarshalAs(UnmanagedType.LPStr)] string dirExtract, [MarshalAs(UnmanagedType.LPStr)] string packageFile);

	// デバイスからシードを取得
	internal delegate int belravelPsmDevGetDeviceSeed([In, MarshalAs(UnmanagedType.LPStruct)] Guid deviceGuid, [MarshalAs(UnmanagedType.LPStr)] string filename);

	// ログAPIの呼出しに関するエラーメッセージを取得する
	internal delegate int belravelPsmDevGetErrStr([In, MarshalAs(UnmanagedType.LPStruct)] Guid deviceGuid, [In, Out, MarshalAs(UnmanagedType.LPStr)] StringBuilder errstr);

	// ログを取得する
	internal delegate int belravelPsmDevGetLog([In, MarshalAs(UnmanagedType.LPStruct)] Guid deviceGuid, [In, Out, MarshalAs(UnmanagedType.LPStr)] StringBuilder logstr);

	// 実行中の最下層アプリケーションの状態取得
	internal delegate int belravelPsmDevGetPsmAppStatus([In, MarshalAs(UnmanagedType.LPStruct)] Guid deviceGuid);

	// パッケージのインストール
	internal delegate int belravelPsmDevInstall([In, MarshalAs(UnmanagedType.LPStruct)] Guid deviceGuid, [MarshalAs(UnmanagedType.LPStr)] string packageFile, [MarshalAs(UnmanagedType.LPStr)] string appId);

	// アプリケーションを終了
	internal delegate int belravelPsmDevKill([In, MarshalAs(UnmanagedType.LPStruct)] Guid deviceGuid);

	// アプリケーションを実行
	internal delegate int belravelPsmDevLaunch([In, MarshalAs(UnmanagedType.LPStruct)] Guid deviceGuid, [MarshalAs(UnmanagedType.LPStr)] string appId, bool debug, bool profile, bool keepnet, bool logwaiting, [MarshalAs(UnmanagedType.LPStr)] string arg);

	// アプリケーションリストを取り出す
	internal delegate int belravelPsmDevListApplications([In, MarshalAs(UnmanagedType.LPStruct)] Guid deviceGuid, [In, Out, MarshalAs(UnmanagedType.LPArray, SizeConst = PsmDeviceFuncBinding.LIST_APPLICATION_MAXNUM)] BelravelPsmApplication[] appArray);

	// デバイスリストを取り出す
	internal delegate int belravelPsmDevListDevices([In, Out, MarshalAs(UnmanagedType.LPArray, SizeConst = PsmDeviceFuncBinding.DEVICE_MAXNUM)] BelravelPsmDevice[] deviceArray);

	// パッケージから任意のファイルを取り出す
	internal delegate int belravelPsmDevPickFileFromPackage([MarshalAs(UnmanagedType.LPStr)] string outName, [MarshalAs(UnmanagedType.LPStr)] string packageFile, [MarshalAs(UnmanagedType.LPStr)] string inName);

	// 実行中の最下層アプリケーションに終了をリクエストする
	internal delegate int belravelPsmDevRequestEndPsmApp([In, MarshalAs(UnmanagedType.LPStruct)] Guid deviceGuid, string msg);

	// レスポンス
	internal delegate int belravelPsmDevResponseEndPsmApp([In, MarshalAs(UnmanagedType.LPStruct)] Guid deviceGuid, int response, string option);

	// adbの場所を設定する
	internal delegate int belravelPsmDevSetAdbExePath(string path);

	// デバイスのアプリ署名用公開鍵をセット
	internal delegate int belravelPsmDevSetAppExeKey([In, MarshalAs(UnmanagedType.LPStruct)] Guid deviceGuid, [MarshalAs(UnmanagedType.LPStr)] string filename);

	// コールバック登録
	internal delegate int belravelPsmDevSetConsoleWrite([In, MarshalAs(UnmanagedType.LPStruct)] Guid deviceGuid, IntPtr proc);

	// パッケージのアンインストール
	internal delegate int belravelPsmDevUninstall([In, MarshalAs(UnmanagedType.LPStruct)] Guid deviceGuid, [MarshalAs(UnmanagedType.LPStr)] string appId);

	// Version
	internal delegate int belravelPsmDevVersion([In, MarshalAs(UnmanagedType.LPStruct)] Guid deviceGuid);
}
