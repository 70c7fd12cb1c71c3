using System;
using System.Drawing;
using System.Windows.Forms;

namespace PsmDeviceExe
{
	/// <summary>
	/// Asks whether the other SDK's tools may be closed. The first choice answers Yes, the second
	/// No; closing the window answers Cancel, which ProcessCheck treats as No.
	/// </summary>
	public class SelectForm : Form
	{
		public SelectForm(string sdkName, string unityName)
		{
			Text = sdkName;
			FormBorderStyle = FormBorderStyle.FixedDialog;
			MaximizeBox = false;
			MinimizeBox = false;
			StartPosition = FormStartPosition.CenterScreen;
			ClientSize = new Size(480, 230);

			Label message = new Label();
			message.Text = String.Format("The tools of {0} are running. {1} cannot use the device while they run.", unityName, sdkName);
			message.SetBounds(12, 12, 456, 40);

			SelectButton yes = new SelectButton();
			yes.Text = String.Format("Close the tools of {0} and continue", unityName);
			yes.Note = String.Format("{0} is ended and this command goes on.", unityName);
			yes.DialogResult = DialogResult.Yes;
			yes.SetBounds(12, 60, 456, 76);

			SelectButton no = new SelectButton();
			no.Text = String.Format("Keep the tools of {0} running", unityName);
			no.Note = "This command is not run.";
			no.DialogResult = DialogResult.No;
			no.SetBounds(12, 144, 456, 76);

			Controls.AddRange(new Control[] { message, yes, no });
			CancelButton = no;
		}
	}
}
