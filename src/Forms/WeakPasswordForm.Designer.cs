namespace GARDELIX.Forms
{
    partial class WeakPasswordForm
    {
        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components = null;

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.components = new System.ComponentModel.Container();
            this.pictureBox1 = new System.Windows.Forms.PictureBox();
            this.lblWarningText = new System.Windows.Forms.Label();
            this.btnKeep = new System.Windows.Forms.Button();
            this.btnChange = new System.Windows.Forms.Button();
            this.timerDeadline = new System.Windows.Forms.Timer(this.components);
            this.cbDontAsk = new System.Windows.Forms.CheckBox();
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).BeginInit();
            this.SuspendLayout();
            // 
            // pictureBox1
            // 
            this.pictureBox1.Image = global::GARDELIX.Properties.Resources.pinpad_64;
            this.pictureBox1.Location = new System.Drawing.Point(12, 16);
            this.pictureBox1.Name = "pictureBox1";
            this.pictureBox1.Size = new System.Drawing.Size(64, 64);
            this.pictureBox1.TabIndex = 9;
            this.pictureBox1.TabStop = false;
            // 
            // lblWarningText
            // 
            this.lblWarningText.Anchor = ((System.Windows.Forms.AnchorStyles)(((System.Windows.Forms.AnchorStyles.Top | System.Windows.Forms.AnchorStyles.Left) 
            | System.Windows.Forms.AnchorStyles.Right)));
            this.lblWarningText.Font = new System.Drawing.Font("Verdana", 10.2F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.lblWarningText.Location = new System.Drawing.Point(96, 16);
            this.lblWarningText.Name = "lblWarningText";
            this.lblWarningText.Size = new System.Drawing.Size(663, 42);
            this.lblWarningText.TabIndex = 10;
            this.lblWarningText.Text = "[STR_WARNING]";
            // 
            // btnKeep
            // 
            this.btnKeep.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnKeep.DialogResult = System.Windows.Forms.DialogResult.No;
            this.btnKeep.Location = new System.Drawing.Point(413, 115);
            this.btnKeep.Margin = new System.Windows.Forms.Padding(4);
            this.btnKeep.Name = "btnKeep";
            this.btnKeep.Size = new System.Drawing.Size(140, 36);
            this.btnKeep.TabIndex = 11;
            this.btnKeep.Text = "[STR_BTN_KEEP]";
            this.btnKeep.UseVisualStyleBackColor = true;
            // 
            // btnChange
            // 
            this.btnChange.Anchor = ((System.Windows.Forms.AnchorStyles)((System.Windows.Forms.AnchorStyles.Bottom | System.Windows.Forms.AnchorStyles.Right)));
            this.btnChange.DialogResult = System.Windows.Forms.DialogResult.Yes;
            this.btnChange.Location = new System.Drawing.Point(203, 115);
            this.btnChange.Margin = new System.Windows.Forms.Padding(4);
            this.btnChange.Name = "btnChange";
            this.btnChange.Size = new System.Drawing.Size(140, 36);
            this.btnChange.TabIndex = 12;
            this.btnChange.Text = "[STR_BTN_CHANGE]";
            this.btnChange.UseVisualStyleBackColor = true;
            // 
            // timerDeadline
            // 
            this.timerDeadline.Interval = 500;
            this.timerDeadline.Tick += new System.EventHandler(this.timerDeadline_Tick);
            // 
            // cbDontAsk
            // 
            this.cbDontAsk.AutoSize = true;
            this.cbDontAsk.Font = new System.Drawing.Font("Verdana", 10.2F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(204)));
            this.cbDontAsk.ForeColor = System.Drawing.SystemColors.GrayText;
            this.cbDontAsk.Location = new System.Drawing.Point(100, 61);
            this.cbDontAsk.Name = "cbDontAsk";
            this.cbDontAsk.Size = new System.Drawing.Size(188, 24);
            this.cbDontAsk.TabIndex = 13;
            this.cbDontAsk.Text = "[STR_DONT_ASK]";
            this.cbDontAsk.UseVisualStyleBackColor = true;
            this.cbDontAsk.Visible = false;
            this.cbDontAsk.CheckedChanged += new System.EventHandler(this.cbDontAsk_CheckedChanged);
            // 
            // WeakPasswordForm
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(11F, 22F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(771, 164);
            this.Controls.Add(this.cbDontAsk);
            this.Controls.Add(this.btnChange);
            this.Controls.Add(this.btnKeep);
            this.Controls.Add(this.lblWarningText);
            this.Controls.Add(this.pictureBox1);
            this.Font = new System.Drawing.Font("Verdana", 11F);
            this.FormBorderStyle = System.Windows.Forms.FormBorderStyle.FixedSingle;
            this.Margin = new System.Windows.Forms.Padding(4);
            this.MaximizeBox = false;
            this.MinimizeBox = false;
            this.Name = "WeakPasswordForm";
            this.ShowIcon = false;
            this.StartPosition = System.Windows.Forms.FormStartPosition.CenterScreen;
            this.Text = "[STR_WINDOW_TITLE]";
            this.TopMost = true;
            this.FormClosing += new System.Windows.Forms.FormClosingEventHandler(this.WeakPasswordForm_FormClosing);
            this.FormClosed += new System.Windows.Forms.FormClosedEventHandler(this.WeakPasswordForm_FormClosed);
            this.Shown += new System.EventHandler(this.WeakPasswordForm_Shown);
            ((System.ComponentModel.ISupportInitialize)(this.pictureBox1)).EndInit();
            this.ResumeLayout(false);
            this.PerformLayout();

        }

        #endregion
        private System.Windows.Forms.PictureBox pictureBox1;
        private System.Windows.Forms.Label lblWarningText;
        private System.Windows.Forms.Button btnKeep;
        private System.Windows.Forms.Button btnChange;
        private System.Windows.Forms.Timer timerDeadline;
        private System.Windows.Forms.CheckBox cbDontAsk;
    }
}
