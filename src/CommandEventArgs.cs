/*
 * Carries the Process a Command launched to its StartExecuting and Executed handlers; it is null
 * if nothing started.
 */
using System;
using System.Diagnostics;

namespace PsmDeviceExe
{
	public class CommandEventArgs : EventArgs
	{
		public Process CommandProcess
		{
			get { return commandProcess; }
			private set { }
		}

		private Process commandProcess;

		//####################################################################

		public CommandEventArgs(Process process)
		{
			commandProcess = process;
		}
	}
}
