/*
 * Holds two separate helpers. SelectButton is a WinForms button with the command-link style, whose
 * Note property keeps its text and sends it to the native control with BCM_SETNOTE. SocketStream
 * frames values on a per-thread NetworkStream: ints as 4 BitConverter bytes, GUIDs as 16 raw
 * bytes, strings as a 4-byte byte count followed by UTF-16 bytes, and list entries as a 4-byte
 * number followed by a framed string. A caller attaches a stream with Begin, makes reads and
 * writes in the same order as the peer, then calls End. Failed or unattached reads return 0, "",
 * default(Guid) or num -1.
 */
using System;
using System.Windows.Forms;
using System.Runtime.InteropServices;
using System.Net.Sockets;
using System.Text;
using System.IO;
using System.Threading;

namespace PsmDeviceExe
{
	public class SelectButton : Button
	{
		//機能を拡張した Button コントロールのプロパティ CreateParams のオーバーライド
		protected override CreateParams CreateParams
		{
			get
			{
				var prms = base.CreateParams;
				// OR-ing keeps the styles set by the base class and adds this one.
				prms.Style |= 0x0E; // コマンド リンク スタイル (BS_COMMANDLINK)
				return prms;
			}
		}

		// コントロールに対応する Button.Note プロパティの生成開始
		public const int BCM_SETNOTE = 0x1609;                  // 注釈設定のマジック ナンバー
		[DllImport("user32.dll", CharSet = CharSet.Unicode)]    // ユーザー計画挿入依存性宣言 unicode 文字セット
		public static extern System.IntPtr SendMessage(
			System.IntPtr hWnd, int Msg, System.IntPtr wParam, string lParam);  // ウィンドウにメッセージを送信する

		private string _Note = null;    // 注釈保存用

		// プロパティ Note の拡張
		public string Note
		{
			get { return _Note; }       // 保存値を取得
			set
			{
				_Note = value;          // 要求の保存
				// Reading Handle creates the native window if needed; this class sends the note
				// only here and does not send it again later.
				SendMessage(            // 保存した値を設定して API を呼び出す
					Handle,
					BCM_SETNOTE,
					System.IntPtr.Zero,
					value);
			}
		}

		// コンストラクタ
		public SelectButton()
		{
			FlatStyle = FlatStyle.System;   // イクスプローラのコンテント表示に則ったスタイル
		}
	}

	/// <summary>
	/// Writes and reads length-prefixed values on a NetworkStream; every call does nothing while no
	/// stream is attached. The stream is attached per thread, so server workers that share one
	/// SocketStream each write to their own client.
	/// </summary>
	public class SocketStream
	{
		[ThreadStatic]
		private static NetworkStream		stream;

		//########################################################################

		public SocketStream(string name)
		{
		}

		//########################################################################

		~SocketStream()
		{
			stream = null;
		}

		//########################################################################

		public void Begin(NetworkStream stream)
		{
			// Sets the field only for the calling thread, since the field is ThreadStatic.
			SocketStream.stream = stream;
		}

		//########################################################################

		public void End()
		{
			stream	= null;
		}

		//########################################################################

		public void WaitReceiveData(NetworkStream stream)
		{
			// Polls the stream it is given, not the attached one, every millisecond with no
			// timeout.
			while(!stream.DataAvailable)
			{
				Thread.Sleep(1);
			}
		}

		//########################################################################

		public struct ListData
		{
			public int		num;
			public string	informations;
		}

		//########################################################################

		public void WriteGuid(string strGuid)
		{
			try
			{
				if(stream != null)
				{
					Guid guid = new Guid(strGuid);
					// ToByteArray gives the same 16-byte layout that new Guid(byte[]) in ReadGuid
					// reads back.
					stream.Write(guid.ToByteArray(), 0, guid.ToByteArray().Length);
				}
			}
			catch(Exception e)
			{
				Console.WriteLine(e.ToString());
			}
		}

		//########################################################################

		public void WriteInt(int num)
		{
			try
			{
				if(stream != null)
				{
					// BitConverter uses host byte order; on a little-endian host 1 is sent as 01
					// 00 00 00.
					stream.Write(BitConverter.GetBytes(num), 0, 4);
				}
			}
			catch(Exception e)
			{
				Console.WriteLine(e.ToString());
			}
		}

		//########################################################################

		public void WriteString(string str)
		{
			try
			{
				if(stream != null)
				{
					// Length times 2 is the UTF-16 byte count: "ab" gives size 4 and an 8-byte
					// frame, 04 00 00 00 61 00 62 00.
					int			size = str.Length * 2;
					byte[]		data = new byte[size + 4];
					int			p = 0;

					Array.Copy(BitConverter.GetBytes(size), data, 4);
					p += 4;

					Array.Copy(Encoding.Unicode.GetBytes(str), 0, data, p, size);
					p += size;

					// Prefix and text go out in a single Write call.
					stream.Write(data, 0, p);
				}
			}
			catch(Exception e)
			{
				Console.WriteLine(e.ToString());
			}
		}

		//########################################################################

		public void WriteList(ListData listData)
		{
			try
			{
				// Frame is num, byte count, then UTF-16 text, matching the read order in ReadList.
				int			size = listData.informations.Length * 2;
				byte[]		data = new byte[8 + size];
				int			p = 0;

				Array.Copy(BitConverter.GetBytes(listData.num), data, 4);
				p += 4;

				Array.Copy(BitConverter.GetBytes(size), 0, data, p, 4);
				p += 4;

				Array.Copy(Encoding.Unicode.GetBytes(listData.informations), 0, data, p, size);
				p += size;

				stream.Write(data, 0, p);
			}
			catch(Exception e)
			{
				Console.WriteLine(e.ToString());
			}
		}

		//########################################################################

		public Guid ReadGuid()
		{
			try
			{
				if(stream != null)
				{
					byte[] bytes = new byte[Utility.GUID_LEN];
					// ReadBytes waits for all 16 bytes, which may come in more than one segment; if
					// the stream closes first, the unfilled bytes stay zero.
					ReadBytes(Utility.GUID_LEN).CopyTo(bytes, 0);
					Guid guid = new Guid(bytes);
					return guid;
				}
			}
			catch(Exception e)
			{
				Console.WriteLine(e.ToString());
			}

			return default(Guid);
		}

		//########################################################################

		public int ReadInt()
		{
			try
			{
				if(stream != null)
				{
					byte[] bytes = new byte[10];
					ReadBytes(4).CopyTo(bytes, 0);
					// Only the first 4 bytes are filled and decoded, even when they come in more than
					// one segment; a return of 0 is also what is returned on failure.
					return BitConverter.ToInt32(bytes, 0);
				}
			}
			catch(Exception e)
			{
				Console.WriteLine(e.ToString());
			}

			return 0;
		}

		//########################################################################

		public byte[] ReadBytes(int size)
		{
			using(MemoryStream buffer = new MemoryStream())
			{
				// The chunk is capped at 4096 bytes; a size of 0 skips the loop and returns an
				// empty array.
				byte[] chunk = new byte[Math.Min(size, 4096)];
				int remaining = size;

				while(0 < remaining)
				{
					int read = stream.Read(chunk, 0, Math.Min(remaining, chunk.Length));
					// A read of 0 means the peer closed, so the returned array is shorter than
					// size.
					if(read <= 0)
					{
						break;
					}
					buffer.Write(chunk, 0, read);
					remaining -= read;
				}

				return buffer.ToArray();
			}
		}

		//########################################################################

		public string ReadString()
		{
			try
			{
				if(stream != null)
				{
					string str = "";

					// A size of 0 or below yields "" without reading further.
					int	size = ReadInt();

					if(0 < size)
					{
						byte[] bytes = ReadBytes(size);
						str = Encoding.Unicode.GetString(bytes);
					}

					return str;
				}
			}
			catch(Exception e)
			{
				Console.WriteLine(e.ToString());
			}

			return "";
		}

		//########################################################################

		public ListData ReadList()
		{
			ListData listData;
			// num stays -1 when no stream is attached or an exception comes before the first
			// ReadInt.
			listData.num = -1;
			listData.informations = "";

			try
			{
				if(stream != null)
				{
					listData.num = ReadInt();

					int	size = ReadInt();

					if(0 < size)
					{
						byte[] bytes = ReadBytes(size);
						listData.informations = Encoding.Unicode.GetString(bytes);
					}

					return listData;
				}
			}
			catch(Exception e)
			{
				Console.WriteLine(e.ToString());
			}

			return listData;
		}
	}
}
