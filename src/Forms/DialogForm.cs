using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace GARDELIX.Forms
{
	/// <summary>
	/// A dialog with OK and Cancel that waits for the user until a deadline. OK leaves Error null;
	/// a timeout or a refusal closes it as Cancel with the reason in Error.
	/// </summary>
	public class DialogForm : LocalizableForm
	{
		protected readonly Button btnOK = new Button();
		protected readonly Button btnCancel = new Button();
		private readonly Timer timerDeadline = new Timer();
		private readonly DateTime deadline;
		private readonly string refusal;

		public string Error { get; set; }

		public DialogForm(DateTime deadline, string refusal)
		{
			this.deadline = deadline;
			this.refusal = refusal;
			Font = new Font("Verdana", 11F, FontStyle.Regular, GraphicsUnit.Point, 204);
			FormBorderStyle = FormBorderStyle.FixedSingle;
			MaximizeBox = false;
			MinimizeBox = false;
			ShowIcon = false;
			StartPosition = FormStartPosition.CenterScreen;
			TopMost = true;
			ClientSize = new Size(524, 280);
			btnOK.DialogResult = DialogResult.OK;
			btnOK.SetBounds(204, 230, 140, 36);
			btnCancel.DialogResult = DialogResult.Cancel;
			btnCancel.SetBounds(364, 230, 140, 36);
			AcceptButton = btnOK;
			CancelButton = btnCancel;
			Controls.Add(btnOK);
			Controls.Add(btnCancel);
			timerDeadline.Interval = 500;
			timerDeadline.Tick += timerDeadline_Tick;
			Shown += DialogForm_Shown;
			FormClosing += DialogForm_FormClosing;
		}

		/// <summary>
		/// A prompt above a list of choices, the first one selected; Selected is the choice.
		/// </summary>
		protected void AddList(Label prompt, ListBox list, IEnumerable<string> items)
		{
			prompt.SetBounds(20, 20, 484, 24);
			list.SetBounds(20, 56, 484, 150);
			list.Items.AddRange(new List<string>(items).ToArray());
			if (list.Items.Count > 0)
				list.SelectedIndex = 0;
			Controls.Add(prompt);
			Controls.Add(list);
		}

		/// <summary>
		/// The Cancel text without the countdown.
		/// </summary>
		protected string CancelText { get; set; }

		private void DialogForm_Shown(object sender, EventArgs e)
		{
			WindowsAPI.SetClassLong(Handle, WindowsAPI.GCL_HICON, UI.Icon);
			WindowsAPI.BringWindowToFront(Handle);
			timerDeadline.Enabled = true;
		}

		private void timerDeadline_Tick(object sender, EventArgs e)
		{
			double seconds = (deadline - DateTime.Now).TotalSeconds;
			if (seconds <= 0)
			{
				btnCancel.Text = CancelText;
				timerDeadline.Enabled = false;
				Error = Shared.LS(Shared.I.ERR_USER_TIMEOUT);
				DialogResult = DialogResult.Cancel;
				Close();
			}
			else if (seconds < 10)
			{
				btnCancel.Text = string.Format("{0} ({1})", CancelText, (int)seconds);
			}
		}

		private void DialogForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			timerDeadline.Enabled = false;
			if (DialogResult != DialogResult.OK && Error == null)
				Error = refusal;
		}
	}
}
