/*
 * A modal WinForms dialog that collects a password or token PIN into a masked buffer, either once
 * or as a new value with a confirmation field, and can check it against a password policy. Texts
 * come from a static table keyed by the current LocalizableForm language. Each edit in either
 * field runs ValidInput, which enables Continue; in two-field mode PolicyOK also lays out red hint
 * labels and grows the window. A deadline timer cancels the dialog when time runs out, and Error
 * records why the dialog ended.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using GARDELIX.Data;
using GARDELIX.Passwords;
using GARDELIX.Properties;

namespace GARDELIX.Forms
{
	internal class PasswordForm_loc
	{
		public enum I
		{
			STR_WINDOW_TITLE,   // Ключ электронной подписи
			STR_BOX_TEXT,       // Введите пароль ключа ЭП
			STR_NEW_PASS,       // Новый пароль
			STR_ENTER_PASS,     // Введите пароль
			STR_ENTER_PASS2,    // Введите еще раз
			STR_BTN_CONTINUE,   // Продолжить
			STR_BTN_CANCEL,     // Отмена
			STR_BOX_PIN_TEXT,   // Введите PIN-код токена
			STR_NEW_PIN,        // Новый PIN-код
			STR_ENTER_PIN,      // Введите PIN-код
			STR_ENTER_PIN2,     // Введите еще раз
			STR_MIN_LENGTH,
			STR_MIN_SYMBOL_GROUPS,
			STR_ADJACENT_KEYS,
			STR_RECURRING_KEYS,
			STR_PASSWORD_POLICY_FAIL,
			STR_CURRENT_PIN,	// Текущий PIN-код
			STR_CURRENT_PASS,	// Текущий пароль
			STR_WRONG_PIN,      // Неверный PIN-код
			STR_ATTEMPTS_REMAIN,    // Осталось попыток ввода до блокировки токена {0}
		}

		/// <summary>
		/// Looks up the current language's table first, then the id; a missing language or id
		/// throws KeyNotFoundException, so every enum value needs an entry in each language.
		/// </summary>
		public static string LS(I id) { return (strings[LocalizableForm.language])[id]; }
		public static Dictionary<Language, Dictionary<I, string>> strings = new Dictionary<Language, Dictionary<I, string>>()
		{
			{
				Language.RU, new Dictionary<I, string>()
				{
					{I.STR_WINDOW_TITLE, "Ключ электронной подписи"},
					{I.STR_BOX_TEXT, "Введите пароль ключа ЭП"},
					{I.STR_NEW_PASS, "Новый пароль"},
					{I.STR_ENTER_PASS, "Введите пароль"},
					{I.STR_ENTER_PASS2, "Введите еще раз"},
					{I.STR_BOX_PIN_TEXT, "Введите PIN-код токена"},
					{I.STR_NEW_PIN, "Новый PIN-код"},
					{I.STR_ENTER_PIN, "Введите PIN-код"},
					{I.STR_ENTER_PIN2, "Введите еще раз"},
					{I.STR_BTN_CONTINUE, "Продолжить"},
					{I.STR_BTN_CANCEL, "Отмена"},
					{I.STR_MIN_LENGTH, "Пароль слишком короткий" },
					{I.STR_MIN_SYMBOL_GROUPS, "Должны быть символы {0}" },
					{I.STR_ADJACENT_KEYS, "Много соседних клавиш" },
					{I.STR_RECURRING_KEYS, "Много повторяющихся подряд символов" },
					{I.STR_PASSWORD_POLICY_FAIL, "Пароль не соответствует условиям" },
					{I.STR_CURRENT_PIN, "Текущий PIN-код"},
					{I.STR_CURRENT_PASS, "Текущий пароль"},
					{I.STR_WRONG_PIN, "Неверный PIN-код"},
					{I.STR_ATTEMPTS_REMAIN, "Осталось попыток ввода до блокировки токена: {0}"},
				}
			},
			{
				Language.EN, new Dictionary<I, string>()
				{
					{I.STR_WINDOW_TITLE, "Digital signature key"},
					{I.STR_BOX_TEXT, "Enter key password"},
					{I.STR_NEW_PASS, "New password"},
					{I.STR_ENTER_PASS, "Enter password"},
					{I.STR_ENTER_PASS2, "Confirm password"},
					{I.STR_BOX_PIN_TEXT, "Enter token PIN code"},
					{I.STR_NEW_PIN, "New PIN code"},
					{I.STR_ENTER_PIN, "Enter PIN code "},
					{I.STR_ENTER_PIN2, "Confirm PIN code"},
					{I.STR_BTN_CONTINUE, "Continue"},
					{I.STR_BTN_CANCEL, "Cancel"},
					{I.STR_MIN_LENGTH, "The password is too short" },
					{I.STR_MIN_SYMBOL_GROUPS, "Password must contain {0}" },
					{I.STR_ADJACENT_KEYS, "Too many adjacent keys" },
					{I.STR_RECURRING_KEYS, "Too many recurrent keys" },
					{I.STR_PASSWORD_POLICY_FAIL, "The password is not good enough" },
					{I.STR_CURRENT_PIN, "Current PIN code"},
					{I.STR_CURRENT_PASS, "Current password"},
					{I.STR_WRONG_PIN, "Wrong PIN code"},
					{I.STR_ATTEMPTS_REMAIN, "Remaining login attempts before the token is blocked: {0}" },
				}
			},
		};

	}

	public class PasswordForm : LocalizableForm
	{
		/// <summary>
		/// True for new-password mode, which shows the confirmation field and applies the policy.
		/// </summary>
		bool twoPasswords;
		PasswordEdit passwordEdit;
		PasswordEdit passwordEditCopy;
		/// <summary>
		/// Absolute time when the dialog cancels itself, checked by timerDeadline_Tick.
		/// </summary>
		DateTime Deadline;
		bool hardware;
		bool changePasswordInit = false;
		PasswordPolicy passwordPolicy = null;
		/// <summary>
		/// 10, the constructor default, means no warning; any lower value shows the wrong-PIN and
		/// attempts-left messages.
		/// </summary>
		int attemptsRemain;
		private GroupBox groupBox1;
		private Label label1;
		private Button btnContinue;
		private Button btnCancel;
		private Label lblCAPS;
		private Label lblRU;
		private Timer keyStateTimer;
		private Label label2;
		private ToolTip toolTip1;
		private PictureBox hintAnchor;
		private Timer timerDeadline;
		private PictureBox pictureBox1;
		private Label lblSymbols;
		private Label lblMinLength;
		private Label lblBadPassword;
		private Label lblAdjacentKeys;
		private Label lblRecurringKeys;
		string LS(PasswordForm_loc.I id) { return PasswordForm_loc.LS(id); }

		/// <summary>
		/// Rebuilds every text from the table, so a caption or prompt passed to the constructor is
		/// replaced by the defaults. The labels are AutoSize, so Width follows the new text, and
		/// setting Left to 250 minus Width right-aligns them at x=250: a 130-pixel label gets Left
		/// 120.
		/// </summary>
		public override void SwitchLanguage()
		{
			Text = LS(PasswordForm_loc.I.STR_WINDOW_TITLE);
			
			groupBox1.Text = LS(hardware ? PasswordForm_loc.I.STR_BOX_PIN_TEXT : PasswordForm_loc.I.STR_BOX_TEXT);
			if (twoPasswords)
			{
				label1.Text = LS(hardware ? PasswordForm_loc.I.STR_NEW_PIN : PasswordForm_loc.I.STR_NEW_PASS);
			}
			else
			{
				if (changePasswordInit)
				{
					label1.Text = LS(hardware ? PasswordForm_loc.I.STR_CURRENT_PIN : PasswordForm_loc.I.STR_CURRENT_PASS);
				}
				else
				{
					label1.Text = LS(hardware ? PasswordForm_loc.I.STR_ENTER_PIN : PasswordForm_loc.I.STR_ENTER_PASS);
				}
			}
			int w = label1.Width;
			label1.Left = 250 - w;

			label2.Text = LS(hardware ? PasswordForm_loc.I.STR_ENTER_PIN2 : PasswordForm_loc.I.STR_ENTER_PASS2);
			w = label2.Width;
			label2.Left = 250 - w;

			btnCancel.Text = LS(PasswordForm_loc.I.STR_BTN_CANCEL);
			btnContinue.Text = LS(PasswordForm_loc.I.STR_BTN_CONTINUE);
			if (attemptsRemain < 10)
			{
				lblMinLength.Text = LS(PasswordForm_loc.I.STR_WRONG_PIN);
				lblSymbols.Text = string.Format(LS(PasswordForm_loc.I.STR_ATTEMPTS_REMAIN), attemptsRemain);
				lblMinLength.Visible = true;
				lblSymbols.Visible = true;
			}
		}

		private IContainer components = null;

		/// <summary>
		/// A null caption or prompt falls back to the localized defaults. In two-field mode the top
		/// row moves up by 15 or 16 pixels, making room for the confirmation field at y=65.
		/// </summary>
		public PasswordForm(string caption, string prompt, bool hardware, bool twoPass, DateTime deadline, PasswordPolicy passwordPolicy = null, bool ChangePasswordInit = false,
			int AttemptsRemain = 10)
		{
			InitializeComponent();

			Deadline = deadline;

			changePasswordInit = ChangePasswordInit;
			attemptsRemain = AttemptsRemain;

			twoPasswords = twoPass;
			this.passwordPolicy = passwordPolicy;
			this.hardware = hardware;

			pictureBox1.Image = hardware ? Resources.pinpad_64 : Resources.lock_64;

			label2.Visible = twoPass;

			label1.Top = twoPasswords ? 36 : 52;
			lblCAPS.Top = twoPasswords ? 10 : 25;
			lblRU.Top = twoPasswords ? 10 : 25;
			hintAnchor.Top = twoPasswords ? 20 : 35;

			this.Text = caption ?? LS(PasswordForm_loc.I.STR_WINDOW_TITLE);
			groupBox1.Text = prompt ?? LS(hardware ? PasswordForm_loc.I.STR_BOX_PIN_TEXT : PasswordForm_loc.I.STR_BOX_TEXT);

			// Both fields report edits to PasswordChange and keystrokes to FormKeyPreview.
			passwordEdit = new PasswordEdit
			{
				Parent = groupBox1, 
				Name = "passwordEdit",
				OnChange = PasswordChange, 
				KeyPreview = FormKeyPreview, 
				Left = 260, 
				Top = twoPasswords ? 33 : 49, 
				Width = 204, 
				Height = 25,
				MaxLength = 64,
				Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
			};

			passwordEditCopy = new PasswordEdit
			{
				Parent = groupBox1,
				Name = "passwordEditCopy",
				OnChange = PasswordChange,
				KeyPreview = FormKeyPreview, 
				Left = 260,
				Top = 65, 
				Width = 204, 
				Height = 25, 
				Visible = twoPasswords,
				MaxLength = 64,
				Anchor = AnchorStyles.Top | AnchorStyles.Left | AnchorStyles.Right
			};

			label2.Top = 65;

			lblBadPassword.Visible = false;
			lblBadPassword.Top = 12;
			lblBadPassword.Left = 260;

			lblMinLength.Visible = false;
			lblMinLength.Top = 62;
			lblMinLength.Left = 260;
			lblMinLength.Anchor = AnchorStyles.Top | AnchorStyles.Left;

			lblSymbols.Visible = false;
			lblSymbols.Top = 79;
			lblSymbols.Left = 260;
			lblSymbols.Anchor = AnchorStyles.Top | AnchorStyles.Left;

			lblAdjacentKeys.Visible = false;
			lblAdjacentKeys.Top = 96;
			lblAdjacentKeys.Left = 260;

			lblRecurringKeys.Visible = false;
			lblRecurringKeys.Top = 113;
			lblRecurringKeys.Left = 260;

			// With failed attempts, lblMinLength and lblSymbols are reused for the wrong-PIN and
			// attempts-left messages, right-aligned to the field's right edge (260+204=464): a
			// 150-pixel label gets Left 314.
			if (attemptsRemain < 10)
			{
				lblMinLength.Top = 78;
				lblMinLength.Text = LS(PasswordForm_loc.I.STR_WRONG_PIN);
				lblMinLength.Anchor = AnchorStyles.Top | AnchorStyles.Right;
				lblMinLength.Left = passwordEdit.Right - lblMinLength.Width;

				lblSymbols.Top = 95;
				lblSymbols.Text = string.Format(LS(PasswordForm_loc.I.STR_ATTEMPTS_REMAIN), attemptsRemain);
				lblSymbols.Anchor = AnchorStyles.Top | AnchorStyles.Right;
				lblSymbols.Left = passwordEdit.Right - lblSymbols.Width;
			}
			// Replaces the designer's 524x235 size; PolicyOK grows the height from this 220 base.
			ClientSize = new Size(560, 220);
		}

		private void PasswordChange(object sender, EventArgs e)
		{
			btnContinue.Enabled = ValidInput();
		}

		/// <summary>
		/// A null policy always passes. An empty password gets EmptyPassword without calling
		/// CheckPassword. Each failed check places its label 17 pixels below the previous one,
		/// starting at y=62. Example: minimum length and symbol groups fail, so lblMinLength sits
		/// at 62, lblSymbols at 79, and yOffset ends at 96; the confirmation field and label2 move
		/// to 96 and the height becomes 220+34=254. With no failures they return to 65 and height
		/// 220.
		/// </summary>
		bool PolicyOK()
		{
			if (passwordPolicy == null) return true;
			else
			{
				PolicyCheckResult PI = passwordEdit.Password.Length() > 0 ? passwordPolicy.CheckPassword(passwordEdit.Password) : PolicyCheckResult.EmptyPassword;
				lblBadPassword.Text = LS(PasswordForm_loc.I.STR_PASSWORD_POLICY_FAIL);
				lblBadPassword.Visible = !PI.OK;

				int yOffset = 62;
				if (!PI.minLengthOk)
				{
					lblMinLength.Top = yOffset;
					lblMinLength.Text = LS(PasswordForm_loc.I.STR_MIN_LENGTH);
					yOffset += 17;
				}
				lblMinLength.Visible = !PI.minLengthOk;

				if (!PI.maxRecurringOk)
				{
					lblRecurringKeys.Top = yOffset;
					lblRecurringKeys.Text = LS(PasswordForm_loc.I.STR_RECURRING_KEYS);
					yOffset += 17;
				}
				lblRecurringKeys.Visible = !PI.maxRecurringOk;

				if (!PI.symbolGroupsOk)
				{
					lblSymbols.Top = yOffset;
					lblSymbols.Text = string.Format(LS(PasswordForm_loc.I.STR_MIN_SYMBOL_GROUPS), passwordPolicy.symbolGroups);
					yOffset += 17;
				}
				lblSymbols.Visible = !PI.symbolGroupsOk;

				if (!PI.adjacentKeysOk)
				{
					lblAdjacentKeys.Top = yOffset;
					lblAdjacentKeys.Text = LS(PasswordForm_loc.I.STR_ADJACENT_KEYS);
					yOffset += 17;
				}
				lblAdjacentKeys.Visible = !PI.adjacentKeysOk;

				if (passwordEditCopy != null && passwordEditCopy.Visible)
				{
					passwordEditCopy.Top = yOffset > 62 ? yOffset : 65;
					label2.Top = yOffset > 62 ? yOffset : 65;
					ClientSize = new Size(560, 220 + (yOffset - 62));
				}
				
				return PI.OK;
			}
		}

		/// <summary>
		/// Single-field mode accepts any non-empty input without a policy check. In two-field mode
		/// the policy must pass and Compare must succeed on the confirmation buffer.
		/// </summary>
		bool ValidInput()
		{
			if (passwordEdit.Password.isEmpty) return false;
			else if (twoPasswords)
			{
				if (PolicyOK())
					return passwordEdit.Password.Compare(passwordEditCopy.Password);
				else return false;
			}
			else return true;
		}

		/// <summary>
		/// A key code above 127, outside ASCII, moves the mouse cursor onto the 1x1 hintAnchor, so
		/// its tooltip asking for Latin letters, digits and symbols pops up.
		/// </summary>
		private void FormKeyPreview(object sender, EventArgs e)
		{
			KeyPreviewArgs args = e as KeyPreviewArgs;
			if (args.intKeyCode > 127)
			{
				var loc = hintAnchor.PointToScreen(new Point(0, 0));
				Cursor.Position = loc;
			}
		}

		/// <summary>
		/// Polls every 200 ms. LCID 1033 is US English, so the RU warning shows for any other
		/// keyboard layout.
		/// </summary>
		private void keyStateTimer_Tick(object sender, EventArgs e)
		{
			lblCAPS.Visible = Control.IsKeyLocked(Keys.Capital);
			lblRU.Visible = !(InputLanguage.CurrentInputLanguage.Culture.LCID == 1033);
		}

		/// <summary>
		/// The text gets 5 pixels of padding on each side. The outline rectangle shrinks by one
		/// pixel because DrawRectangle would otherwise put its right and bottom edges outside the
		/// bounds.
		/// </summary>
		private void toolTip1_Draw(object sender, DrawToolTipEventArgs e)
		{
			Rectangle outerBounds = e.Bounds;
			Rectangle innerBounds = new Rectangle(
				outerBounds.Left + 5,
				outerBounds.Top + 5,
				outerBounds.Width - 10,
				outerBounds.Height - 10);

			outerBounds.Width -= 1;
			outerBounds.Height -= 1;

			e.Graphics.FillRectangle(Brushes.White, outerBounds);
			e.Graphics.DrawRectangle(Pens.Black, outerBounds);
			TextRenderer.DrawText(
				e.Graphics,
				e.ToolTipText,
				Font,
				innerBounds,
				Color.Black,
				TextFormatFlags.HorizontalCenter | TextFormatFlags.VerticalCenter | TextFormatFlags.WordBreak);
		}

		/// <summary>
		/// Adds the same 10 pixels of padding that toolTip1_Draw leaves around the text.
		/// </summary>
		private void toolTip1_Popup(object sender, PopupEventArgs e)
		{
			Size SZ = TextRenderer.MeasureText(toolTip1.GetToolTip(e.AssociatedControl), Font);
			SZ.Width += 10;
			SZ.Height += 10;
			e.ToolTipSize = SZ;
		}

		/// <summary>
		/// Returns null whenever the input is invalid. Each read re-runs ValidInput, and in
		/// two-field mode that also re-runs the policy layout.
		/// </summary>
		public MaskedBuffer Password
		{
			get { return ValidInput() ? passwordEdit.Password : null; }
		}

		public string Error { get; set; }

		/// <summary>
		/// Passes class index -14, GCL_HICON in Win32, with UI.Icon, then raises the window.
		/// </summary>
		private void PasswordForm_Shown(object sender, EventArgs e)
		{
			WindowsAPI.SetClassLong(Handle, -14, UI.Icon);
			WindowsAPI.BringWindowToFront(Handle);
		}

		/// <summary>
		/// Runs every 500 ms. In the last 10 seconds the Cancel button shows a countdown with the
		/// seconds truncated: 7.6 seconds left gives "Cancel (7)". On expiry, Error is set before
		/// Close, so FormClosing keeps the timeout reason rather than writing the refusal.
		/// </summary>
		private void timerDeadline_Tick(object sender, EventArgs e)
		{
			var ts = Deadline - DateTime.Now;
			double seconds = ts.TotalSeconds;
			if (seconds <= 0)
			{
				btnCancel.Text = LS(PasswordForm_loc.I.STR_BTN_CANCEL);

				timerDeadline.Enabled = false;
				Error = Shared.LS(Shared.I.ERR_USER_TIMEOUT);
				DialogResult = DialogResult.Cancel;
				Close();
			}
			else if (seconds < 10)
			{
				btnCancel.Text = string.Format("{0} ({1})", LS(PasswordForm_loc.I.STR_BTN_CANCEL), (int)seconds);
			}
		}

		/// <summary>
		/// Both buttons have a DialogResult set in InitializeComponent, so the form closes after
		/// these Click handlers set Error.
		/// </summary>
		private void btnCancel_Click(object sender, EventArgs e)
		{
			Error = Shared.LS(Shared.I.ERR_USER_REFUSED_PASSWORD);
		}

		private void btnContinue_Click(object sender, EventArgs e)
		{
			Error = null;
		}

		/// <summary>
		/// Covers any close that ends as Cancel with no reason yet, for example from the title-bar
		/// button, and records it as a refusal.
		/// </summary>
		private void PasswordForm_FormClosing(object sender, FormClosingEventArgs e)
		{
			if (DialogResult == DialogResult.Cancel && Error == null)
				btnCancel_Click(null, null);
		}

		private void PasswordForm_Resize(object sender, EventArgs e)
		{

		}

		private void PasswordForm_SizeChanged(object sender, EventArgs e)
		{

		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}
			base.Dispose(disposing);
		}

		/// <summary>
		/// Both timers start enabled here, so the deadline countdown and key polling begin at
		/// construction. The bracketed texts are placeholders that the constructor and
		/// SwitchLanguage replace.
		/// </summary>
		private void InitializeComponent()
		{
			components = new Container();
			groupBox1 = new GroupBox();
			lblRecurringKeys = new Label();
			lblAdjacentKeys = new Label();
			lblBadPassword = new Label();
			lblSymbols = new Label();
			lblMinLength = new Label();
			pictureBox1 = new PictureBox();
			hintAnchor = new PictureBox();
			label2 = new Label();
			lblCAPS = new Label();
			lblRU = new Label();
			label1 = new Label();
			btnContinue = new Button();
			btnCancel = new Button();
			keyStateTimer = new Timer(components);
			toolTip1 = new ToolTip(components);
			timerDeadline = new Timer(components);
			groupBox1.SuspendLayout();
			((ISupportInitialize)pictureBox1).BeginInit();
			((ISupportInitialize)hintAnchor).BeginInit();
			SuspendLayout();
			// 
			// groupBox1
			// 
			groupBox1.Anchor = AnchorStyles.Top | AnchorStyles.Bottom | AnchorStyles.Left | AnchorStyles.Right;
			groupBox1.Controls.Add(lblRecurringKeys);
			groupBox1.Controls.Add(lblAdjacentKeys);
			groupBox1.Controls.Add(lblBadPassword);
			groupBox1.Controls.Add(lblSymbols);
			groupBox1.Controls.Add(lblMinLength);
			groupBox1.Controls.Add(pictureBox1);
			groupBox1.Controls.Add(hintAnchor);
			groupBox1.Controls.Add(label2);
			groupBox1.Controls.Add(lblCAPS);
			groupBox1.Controls.Add(lblRU);
			groupBox1.Controls.Add(label1);
			groupBox1.Location = new Point(20, 20);
			groupBox1.Margin = new Padding(4);
			groupBox1.Name = "groupBox1";
			groupBox1.Padding = new Padding(4);
			groupBox1.Size = new Size(480, 138);
			groupBox1.TabIndex = 0;
			groupBox1.TabStop = false;
			groupBox1.Text = "[STR_BOX_TEXT]";
			// 
			// lblRecurringKeys
			// 
			lblRecurringKeys.AutoSize = true;
			lblRecurringKeys.Font = new Font("Verdana", 8F);
			lblRecurringKeys.ForeColor = Color.Red;
			lblRecurringKeys.Location = new Point(202, 61);
			lblRecurringKeys.Name = "lblRecurringKeys";
			lblRecurringKeys.Size = new Size(117, 17);
			lblRecurringKeys.TabIndex = 11;
			lblRecurringKeys.Text = "[recurringKeys]";
			// 
			// lblAdjacentKeys
			// 
			lblAdjacentKeys.AutoSize = true;
			lblAdjacentKeys.Font = new Font("Verdana", 8F);
			lblAdjacentKeys.ForeColor = Color.Red;
			lblAdjacentKeys.Location = new Point(107, 94);
			lblAdjacentKeys.Name = "lblAdjacentKeys";
			lblAdjacentKeys.Size = new Size(76, 17);
			lblAdjacentKeys.TabIndex = 10;
			lblAdjacentKeys.Text = "[adjKeys]";
			// 
			// lblBadPassword
			// 
			lblBadPassword.AutoSize = true;
			lblBadPassword.Font = new Font("Verdana", 8F);
			lblBadPassword.ForeColor = Color.Red;
			lblBadPassword.Location = new Point(312, 20);
			lblBadPassword.Name = "lblBadPassword";
			lblBadPassword.Size = new Size(113, 17);
			lblBadPassword.TabIndex = 9;
			lblBadPassword.Text = "[badPassword]";
			// 
			// lblSymbols
			// 
			lblSymbols.AutoSize = true;
			lblSymbols.Font = new Font("Verdana", 8F);
			lblSymbols.ForeColor = Color.Red;
			lblSymbols.Location = new Point(107, 76);
			lblSymbols.Name = "lblSymbols";
			lblSymbols.Size = new Size(122, 17);
			lblSymbols.TabIndex = 8;
			lblSymbols.Text = "[symbolGroups]";
			// 
			// lblMinLength
			// 
			lblMinLength.AutoSize = true;
			lblMinLength.Font = new Font("Verdana", 8F);
			lblMinLength.ForeColor = Color.Red;
			lblMinLength.Location = new Point(107, 59);
			lblMinLength.Name = "lblMinLength";
			lblMinLength.Size = new Size(94, 17);
			lblMinLength.TabIndex = 7;
			lblMinLength.Text = "[minLength]";
			// 
			// pictureBox1
			// 
			pictureBox1.Image = Resources.lock_64;
			pictureBox1.Location = new Point(16, 36);
			pictureBox1.Name = "pictureBox1";
			pictureBox1.Size = new Size(64, 64);
			pictureBox1.TabIndex = 6;
			pictureBox1.TabStop = false;
			// 
			// hintAnchor
			// 
			hintAnchor.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			hintAnchor.Location = new Point(470, 20);
			hintAnchor.Name = "hintAnchor";
			hintAnchor.Size = new Size(1, 1);
			hintAnchor.TabIndex = 5;
			hintAnchor.TabStop = false;
			toolTip1.SetToolTip(hintAnchor, "Вводите\r\nтолько\r\nлатинские\r\nбуквы,\r\nцифры и спец.\r\nсимволы");
			// 
			// label2
			// 
			label2.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			label2.AutoSize = true;
			label2.Location = new Point(106, 111);
			label2.Name = "label2";
			label2.Size = new Size(215, 23);
			label2.TabIndex = 4;
			label2.Text = "[STR_ENTER_PASS2]";
			label2.TextAlign = ContentAlignment.TopRight;
			// 
			// lblCAPS
			// 
			lblCAPS.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			lblCAPS.AutoSize = true;
			lblCAPS.Font = new Font("Verdana", 11F, FontStyle.Bold, GraphicsUnit.Point, 204);
			lblCAPS.ForeColor = Color.Red;
			lblCAPS.Location = new Point(373, 10);
			lblCAPS.Name = "lblCAPS";
			lblCAPS.Size = new Size(67, 23);
			lblCAPS.TabIndex = 3;
			lblCAPS.Text = "CAPS";
			lblCAPS.Visible = false;
			// 
			// lblRU
			// 
			lblRU.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			lblRU.AutoSize = true;
			lblRU.Font = new Font("Verdana", 11F, FontStyle.Bold, GraphicsUnit.Point, 204);
			lblRU.ForeColor = Color.Red;
			lblRU.Location = new Point(432, 10);
			lblRU.Name = "lblRU";
			lblRU.Size = new Size(40, 23);
			lblRU.TabIndex = 2;
			lblRU.Text = "RU";
			lblRU.Visible = false;
			// 
			// label1
			// 
			label1.Anchor = AnchorStyles.Top | AnchorStyles.Right;
			label1.AutoSize = true;
			label1.Location = new Point(115, 36);
			label1.Name = "label1";
			label1.Size = new Size(203, 23);
			label1.TabIndex = 1;
			label1.Text = "[STR_ENTER_PASS]";
			label1.TextAlign = ContentAlignment.TopRight;
			// 
			// btnContinue
			// 
			btnContinue.Anchor = AnchorStyles.Bottom | AnchorStyles.Left;
			btnContinue.DialogResult = DialogResult.OK;
			btnContinue.Enabled = false;
			btnContinue.Location = new Point(100, 184);
			btnContinue.Margin = new Padding(4);
			btnContinue.Name = "btnContinue";
			btnContinue.Size = new Size(140, 36);
			btnContinue.TabIndex = 1;
			btnContinue.Text = "[STR_BTN_CONTINUE]";
			btnContinue.UseVisualStyleBackColor = true;
			btnContinue.Click += btnContinue_Click;
			// 
			// btnCancel
			// 
			btnCancel.Anchor = AnchorStyles.Bottom | AnchorStyles.Right;
			btnCancel.DialogResult = DialogResult.Cancel;
			btnCancel.Location = new Point(300, 184);
			btnCancel.Margin = new Padding(4);
			btnCancel.Name = "btnCancel";
			btnCancel.Size = new Size(140, 36);
			btnCancel.TabIndex = 2;
			btnCancel.Text = "[STR_BTN_CANCEL]";
			btnCancel.UseVisualStyleBackColor = true;
			btnCancel.Click += btnCancel_Click;
			// 
			// keyStateTimer
			// 
			keyStateTimer.Enabled = true;
			keyStateTimer.Interval = 200;
			keyStateTimer.Tick += keyStateTimer_Tick;
			// 
			// toolTip1
			// 
			toolTip1.AutoPopDelay = 5000;
			toolTip1.InitialDelay = 10;
			toolTip1.OwnerDraw = true;
			toolTip1.ReshowDelay = 100;
			toolTip1.UseAnimation = false;
			toolTip1.UseFading = false;
			toolTip1.Draw += toolTip1_Draw;
			toolTip1.Popup += toolTip1_Popup;
			// 
			// timerDeadline
			// 
			timerDeadline.Enabled = true;
			timerDeadline.Interval = 500;
			timerDeadline.Tick += timerDeadline_Tick;
			// 
			// PasswordForm
			// 
			AcceptButton = btnContinue;
			AutoScaleDimensions = new SizeF(11F, 22F);
			AutoScaleMode = AutoScaleMode.Font;
			CancelButton = btnCancel;
			ClientSize = new Size(524, 235);
			Controls.Add(btnCancel);
			Controls.Add(btnContinue);
			Controls.Add(groupBox1);
			Font = new Font("Verdana", 11F, FontStyle.Regular, GraphicsUnit.Point, 204);
			FormBorderStyle = FormBorderStyle.FixedSingle;
			Margin = new Padding(4);
			MaximizeBox = false;
			MinimizeBox = false;
			Name = "PasswordForm";
			ShowIcon = false;
			StartPosition = FormStartPosition.CenterScreen;
			Text = "[STR_WINDOW_TITLE]";
			TopMost = true;
			FormClosing += PasswordForm_FormClosing;
			Shown += PasswordForm_Shown;
			SizeChanged += PasswordForm_SizeChanged;
			Resize += PasswordForm_Resize;
			groupBox1.ResumeLayout(false);
			groupBox1.PerformLayout();
			((ISupportInitialize)pictureBox1).EndInit();
			((ISupportInitialize)hintAnchor).EndInit();
			ResumeLayout(false);
		}
	}
}
