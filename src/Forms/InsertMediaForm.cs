/*
 * Modal prompt that asks the user to insert the token or flash media holding a key's container.
 * timerMedia polls once a second and closes the form with OK as soon as the container is
 * available. timerDeadline ticks every 500 ms, shows a countdown in the last ten seconds and
 * closes with Cancel and a timeout Error when the deadline passes. Every Cancel close ends with
 * Error set.
 */
using System;
using System.Windows.Forms;
using System.Collections.Generic;
using GARDELIX.CryptoProviders.Common;

namespace GARDELIX.Forms
{
	public class InsertMediaForm : LocalizableForm
	{
		private System.DateTime Deadline;
		private KeyInstance key;
		
		public InsertMediaForm(KeyInstance instance, DateTime deadline)
		{
			InitializeComponent();

			Deadline = deadline;
			key = instance;
			// Hardware providers get the token prompt with the provider name; all others get the
			// flash prompt.
			lblPrompt.Text = key.CryptoProvider.Info.Hardware
				                 ? String.Format(LS(InsertMediaForm_loc.I.STR_INSERT_TOKEN),
				                                 key.CryptoProvider.Info.Name)
				                 : LS(InsertMediaForm_loc.I.STR_INSERT_FLASH);
			label2.Text = key.Container.UserId + " - " + key.Container.UserName;
			// Overrides the designer's 524x235 client size.
			ClientSize = new System.Drawing.Size(520, 220);
			// Media polling starts only here, after key is set, because timerMedia_Tick reads it;
			// the designer already enables timerDeadline.
			timerMedia.Enabled = true;

		}
        
		public string Error { get; set; }

		private void PasswordForm_Shown(object sender, EventArgs e)
		{
			WindowsAPI.SetClassLong(Handle, WindowsAPI.GCL_HICON, UI.Icon);
			WindowsAPI.BringWindowToFront(Handle);
		}

		// Deadline monitor

		private void timerDeadline_Tick(object sender, EventArgs e)
		{
			var timeLeft = Deadline - DateTime.Now;
			var secondsLeft = timeLeft.TotalSeconds;
			if (secondsLeft <= 0)
			{
				btnCancel.Text = LS(InsertMediaForm_loc.I.STR_BTN_CANCEL);
				timerDeadline.Enabled = false;
				Error = Shared.LS(Shared.I.ERR_USER_TIMEOUT);
				DialogResult = DialogResult.Cancel;
				Close();
			}
			else if (secondsLeft < 10)
			{
				// Example: 7.6 seconds left shows the cancel text followed by " (7)".
				btnCancel.Text = LS(InsertMediaForm_loc.I.STR_BTN_CANCEL) + " (" + ((int) secondsLeft) + ")";
			}
		}

		private void btnCancel_Click(object sender, EventArgs e)
		{
			// The button's DialogResult is Cancel, so the form closes after this handler.
			Error = Shared.LS(Shared.I.ERR_USER_REFUSED_TO_SELECT);
		}

		private void PasswordForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			// Covers Cancel closes without an Error, such as the window's close button; the null
			// check keeps the timeout message.
			if (DialogResult == DialogResult.Cancel && Error == null) btnCancel_Click(null, null);
		}

		/// <summary>
		/// Shared by every instance and replaced whenever CheckIfListHasChanged reports a change;
		/// the availability result below does not read it.
		/// </summary>
		private static List<string> devices = new List<string>();
		
		// Check if the crypto container is available

		public static bool MediaPresent(KeyInstance key)
		{
			List<string> newlist;
			if (Media.CheckIfListHasChanged(key.CryptoProvider.Info, devices, out newlist))
			{
				devices = newlist;
			}
			return key.CryptoProvider.CheckCryptoContainerAvailable(key.Context);
		}

		private void timerMedia_Tick(object sender, EventArgs e)
		{
			if (MediaPresent(key))
			{
				DialogResult = DialogResult.OK;
				Close();
			}
		}
		
		#region localizable

		private string LS(InsertMediaForm_loc.I id)
		{
			return InsertMediaForm_loc.LS(id);
		}
		
		public override void SwitchLanguage()
		{
			Text = LS(InsertMediaForm_loc.I.STR_WINDOW_TITLE);
			groupBox1.Text = LS(InsertMediaForm_loc.I.STR_BOX_TEXT);
			// If this runs after the constructor, it replaces the token- or flash-specific prompt
			// with the generic one.
			lblPrompt.Text = LS(InsertMediaForm_loc.I.STR_PROMPT);
			btnCancel.Text = LS(InsertMediaForm_loc.I.STR_BTN_CANCEL);
		}
		
		#endregion

	
        #region Windows Form Designer generated code
        private System.ComponentModel.IContainer components = null;
		
		private System.Windows.Forms.GroupBox groupBox1;
		private System.Windows.Forms.Label lblPrompt;
		private System.Windows.Forms.Button btnCancel;
		private System.Windows.Forms.Timer timerDeadline;
		private System.Windows.Forms.PictureBox pictureBox1;
		private System.Windows.Forms.Label label2;
		private System.Windows.Forms.Timer timerMedia;

		protected override void Dispose(bool disposing)
		{
			if( disposing )
			{
				if (components != null)
				{
					components.Dispose();
				}
			}
			base.Dispose( disposing );
		}
		
		private void InitializeComponent()
		{
			this.components = new System.ComponentModel.Container();
			this.groupBox1 = new System.Windows.Forms.GroupBox();
			this.label2 = new System.Windows.Forms.Label();
			this.pictureBox1 = new System.Windows.Forms.PictureBox();
			this.lblPrompt = new System.Windows.Forms.Label();
			this.btnCancel = new System.Windows.Forms.Button();
			this.timerDeadline = new System.Windows.Forms.Timer(this.components);
			this.timerMedia = new System.Windows.Forms.Timer(this.components);
			this.groupBox1.SuspendLayout();
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
			this.SuspendLayout();
			// 
			// groupBox1
			// 
			this.groupBox1.Anchor = ((System.Windows.Forms.AnchorStyles)((((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Bottom) 
            | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.groupBox1.Controls.Add(this.label2);
			this.groupBox1.Controls.Add(this.pictureBox1);
			this.groupBox1.Controls.Add(this.lblPrompt);
			this.groupBox1.Location = new System.Drawing.Point(20, 20);
			this.groupBox1.Margin = new System.Windows.Forms.Padding(4);
			this.groupBox1.Name = "groupBox1";
			this.groupBox1.Padding = new System.Windows.Forms.Padding(4);
			this.groupBox1.Size = new System.Drawing.Size(480, 138);
			this.groupBox1.TabIndex = 0;
			this.groupBox1.TabStop = false;
			this.groupBox1.Text = "[STR_BOX_TEXT]";
			// 
			// label2
			// 
			this.label2.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.label2.AutoEllipsis = true;
			this.label2.Location = new System.Drawing.Point(115, 74);
			this.label2.Name = "label2";
			this.label2.Size = new System.Drawing.Size(358, 18);
			this.label2.TabIndex = 7;
			this.label2.Text = "64CAA8F286B2";
			this.label2.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// pictureBox1
			// 
			this.pictureBox1.Image = global::GARDELIX.Properties.Resources.insert_64;
			this.pictureBox1.Location = new System.Drawing.Point(16, 36);
			this.pictureBox1.Name = "pictureBox1";
			this.pictureBox1.Size = new System.Drawing.Size(64, 64);
			this.pictureBox1.TabIndex = 6;
			this.pictureBox1.TabStop = false;
			// 
			// lblPrompt
			// 
			this.lblPrompt.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
			this.lblPrompt.Location = new System.Drawing.Point(115, 47);
			this.lblPrompt.Name = "lblPrompt";
			this.lblPrompt.Size = new System.Drawing.Size(358, 18);
			this.lblPrompt.TabIndex = 1;
			this.lblPrompt.Text = "[STR_PROMPT]";
			this.lblPrompt.TextAlign = System.Drawing.ContentAlignment.TopCenter;
			// 
			// btnCancel
			// 
			this.btnCancel.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
			this.btnCancel.DialogResult = System.Windows.Forms.DialogResult.Cancel;
			this.btnCancel.Location = new System.Drawing.Point(360, 186);
			this.btnCancel.Margin = new System.Windows.Forms.Padding(4);
			this.btnCancel.Name = "btnCancel";
			this.btnCancel.Size = new System.Drawing.Size(140, 36);
			this.btnCancel.TabIndex = 2;
			this.btnCancel.Text = "[STR_BTN_CANCEL]";
			this.btnCancel.UseVisualStyleBackColor = true;
			this.btnCancel.Click += new System.EventHandler(this.btnCancel_Click);
			// 
			// timerDeadline
			// 
			this.timerDeadline.Enabled = true;
			this.timerDeadline.Interval = 500;
			this.timerDeadline.Tick += new System.EventHandler(this.timerDeadline_Tick);
			// 
			// timerMedia
			// 
			this.timerMedia.Interval = 1000;
			this.timerMedia.Tick += new System.EventHandler(this.timerMedia_Tick);
			// 
			// InsertMediaForm
			// 
			this.AutoScaleDimensions = new System.Drawing.SizeF(9F, 18F);
			this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
			this.CancelButton = this.btnCancel;
			this.ClientSize = new System.Drawing.Size(524, 235);
			this.Controls.Add(this.btnCancel);
			this.Controls.Add(this.groupBox1);
			this.Font = new System.Drawing.Font("Verdana", 11F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
			this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
			this.Margin = new System.Windows.Forms.Padding(4);
			this.MaximizeBox = false;
			this.MinimizeBox = false;
			this.Name = "InsertMediaForm";
			this.ShowIcon = false;
			this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
			this.Text = "[STR_WINDOW_TITLE]";
			this.TopMost = true;
			this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.PasswordForm_FormClosing);
			this.Shown += new System.EventHandler(this.PasswordForm_Shown);
			this.groupBox1.ResumeLayout(false);
			((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
			this.ResumeLayout(false);

		}
		#endregion
	}
}
