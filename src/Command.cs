/*
 * Runs one command line through Utility.CmdStart, stores a result code, and raises events in a
 * fixed order: PreExecute before the launch, then StartExecuting and Executed, then Finished after
 * the finished flag is set. When waitCommand is true, Result takes the process exit code and
 * Cancel runs after Finished to end the process through Utility.CmdEnd. Otherwise Result becomes
 * the OK status and the process is kept until Cancel or the finalizer. Exceptions from the launch
 * or from any handler are printed and swallowed, so later events are skipped and IsFinished can
 * stay false.
 */
using System;
using System.Diagnostics;

namespace PsmDeviceExe
{
	public class Command
	{
		public event EventHandler					PreExecute;
		public event EventHandler					StartExecuting;
		public event EventHandler					Executed;
		public event EventHandler					Finished;

		private Utility.CommandType					type;
		private string								guid;
		private string								deviceID;
		private string								command;
		private string								option;
		private bool								waitCommand;
		private bool								another;

		private	Process								process = null;
		private CommandEventArgs					commandArgs;
		/// <summary>
		/// Stays -1 until Execute runs a command line, and when its process fails to start.
		/// </summary>
		private int									result = -1;
		/// <summary>
		/// Volatile so a thread polling IsFinished or IsCancelled sees the writes made by Execute
		/// or Cancel on another thread.
		/// </summary>
		private volatile bool						finished = false;
		private volatile bool						cancelled = false;

		public int Result
		{
			get { return result; }
			// The setter is empty, so the value changes only through the backing field.
			private set { }
		}
		public bool IsFinished
		{
			get { return finished; }
			private set { }
		}
		public bool IsCancelled
		{
			get { return cancelled; }
			private set { }
		}

		//####################################################################

		/**
         * @brief	Constructor
		 */
		public Command(Utility.CommandType type, string guid, string deviceID, string command, string option, bool waitCommand, bool another)
		{
			this.type = type;
			this.guid = guid;
			this.deviceID = deviceID;
			this.command = command;
			this.option = option;
			this.waitCommand = waitCommand;
			this.another = another;
		}

		//####################################################################

		/**
         * @brief	デストラクタ
		 */
		~Command()
		{
			// Ends a process still held when the object is collected, such as one started with
			// waitCommand false.
			Cancel();
		}

		//####################################################################

		/**
         * @brief	コマンド実行
		 */
		public void Execute()
		{
			try
			{
				if(PreExecute != null)
				{
					PreExecute(this, EventArgs.Empty);
				}

				if(!string.IsNullOrEmpty(command))
				{
					string exe = command;

					if(!string.IsNullOrEmpty(option))
					{
						// Command "tool" with option "-v" gives "tool -v"; an empty option leaves
						// the command unchanged.
						exe += " ";
						exe += option;
					}

					process = Utility.CmdStart(type, exe, waitCommand, another);

					if(process == null)
					{
						// The process did not start, so Result keeps -1.
					}
					else if(waitCommand)
					{
						result = process.ExitCode;
					}
					else
					{
						// Without waiting there is no exit code yet, so a started process counts
						// as OK, which is 0.
						result = (int)PsmDeviceStatus.BELRAVEL_PSM_DEVICE_OK;
					}
				}

				if(StartExecuting != null)
				{
					// A new args object wraps the current process, which is null if nothing
					// started or the command was empty.
					commandArgs = new CommandEventArgs(process);
					StartExecuting(this, commandArgs);
				}

				if(Executed != null)
				{
					commandArgs = new CommandEventArgs(process);
					Executed(this, commandArgs);
				}

				// Set before Finished is raised so handlers already see IsFinished as true.
				finished = true;

				if(Finished != null)
				{
					Finished(this, EventArgs.Empty);
				}

				if(waitCommand)
				{
					Cancel();
				}
			}
			catch(Exception e)
			{
				Console.WriteLine(e.ToString());
			}
		}

		//####################################################################

		/**
         * @brief	コマンドキャンセル
		 */
		public void Cancel()
		{
			// Set even when no process is held, so IsCancelled records the request rather than
			// whether a process was ended.
			cancelled = true;

			if(process != null)
			{
				try
				{
					Utility.CmdEnd(process);
					// Cleared only after CmdEnd returns without throwing, so a failed end leaves
					// the process for a later Cancel.
					process = null;
				}
				catch(Exception e)
				{
					Console.WriteLine(e.ToString());
				}
			}
		}
	}
}
