/*
 * Modal warning that a key password is weak or is the default one, offering Change
 * (DialogResult.Yes) or Keep (DialogResult.No) within a deadline. The constructor fixes the
 * message variant and the deadline. Shown starts a 500 ms timer that counts down on the Keep
 * button and cancels with a timeout error when time runs out. FormClosing turns any other cancel
 * into a refusal error. When Keep is chosen with the checkbox ticked, FormClosing stores UtcNow
 * plus one day in the registry value that UI.WeakPasswordWarning reads to skip this dialog.
 */
using GARDELIX.Forms;
using Microsoft.Win32;
using System;
using System.Drawing;
using System.Windows.Forms;

namespace GARDELIX.Forms
{
    public partial class WeakPasswordForm : LocalizableForm
    {
        /// <summary>
        /// Selects the trivial-password text over the weak-password text in SwitchLanguage.
        /// </summary>
        bool trivial;
        bool changing;
        public string Error { get; set; }
        DateTime Deadline;
        public WeakPasswordForm(bool passwordIsTrivial, DateTime deadline, bool changingPassword = false)
        {
            InitializeComponent();
            trivial = passwordIsTrivial;
            changing = changingPassword;
            Deadline = deadline;
            // The designer hides the checkbox; it is shown here.
            cbDontAsk.Visible = true;
            cbDontAsk.Checked = false;
            // Called after the fields are set, because the warning text depends on trivial.
            SwitchLanguage();
        }

        private void WeakPasswordForm_Shown(object sender, EventArgs e)
        {            
            WindowsAPI.SetClassLong(Handle, Const.GCLP_HICON, UI.Icon);
            WindowsAPI.BringWindowToFront(Handle);
            // The timer starts only once the window is visible, but the deadline is absolute, so
            // time spent before showing still counts.
            timerDeadline.Enabled = true;
        }
        #region Локализация

        string LS(Forms.WeakPasswordForm_loc.I id)
        {
            return Forms.WeakPasswordForm_loc.LS(id);
        }
        public override void SwitchLanguage()
        {
            Text = LS(WeakPasswordForm_loc.I.STR_WINDOW_TITLE);
            lblWarningText.Text = LS(trivial ? WeakPasswordForm_loc.I.STR_PASSWORD_IS_TRIVIAL : WeakPasswordForm_loc.I.STR_PASSWORD_IS_WEAK);
            btnChange.Text = LS(WeakPasswordForm_loc.I.STR_BTN_CHANGE);
            btnKeep.Text = LS(WeakPasswordForm_loc.I.STR_BTN_KEEP);
            cbDontAsk.Text = LS(WeakPasswordForm_loc.I.STR_DONT_ASK);
        }
        #endregion

        private void timerDeadline_Tick(object sender, EventArgs e)
        {
            TimeSpan ts = Deadline - DateTime.Now;
            double sec = ts.TotalSeconds;
            //если тик произойдет в тот момент, когда время выйдет - будет отрицательное число
            if (sec <= 0)
            {
                btnKeep.Text = LS(WeakPasswordForm_loc.I.STR_BTN_KEEP);
                timerDeadline.Enabled = false;
                // Error is set before DialogResult and Close so that FormClosing, which runs
                // during Close, keeps the timeout message instead of replacing it with the refusal
                // one.
                Error = Shared.LS(Shared.I.ERR_USER_TIMEOUT);
                DialogResult = DialogResult.Cancel;
                Close();
            }
            else if (sec < 10)
            //или до конца ответа пользователя добавляем в название кнопки время
            {
                // The countdown appears only in the last ten seconds and is truncated, so 7.8
                // seconds left shows "Keep (7)".
                btnKeep.Text = string.Format("{0} ({1})", LS(WeakPasswordForm_loc.I.STR_BTN_KEEP), (int)sec);
            }
        }

        private void WeakPasswordForm_FormClosed(object sender, FormClosedEventArgs e)
        {
        }

        private void WeakPasswordForm_FormClosing(object sender, FormClosingEventArgs e)
        {
            // Cancel with no earlier error means the window was closed without a button (closing a
            // modal form from its title bar yields Cancel), and this is reported as a refusal.
            if (DialogResult == DialogResult.Cancel && Error == null)
                Error = Shared.LS(Shared.I.ERR_USER_REFUSED_TO_SELECT);

            // Если пользователь нажал "Не спрашивать в течение 24 часов",
            // Устанавливаем в реестре крайнее время до которого не спрашивать
            if (cbDontAsk.Checked && DialogResult == DialogResult.No)
            {
                using (var reg = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser,
                    Environment.Is64BitOperatingSystem ? Microsoft.Win32.RegistryView.Registry64 : Microsoft.Win32.RegistryView.Registry32))
                {
                    using (var key = reg.CreateSubKey(Shared.RegKeyPath))
                    {
                        if (key != null)
                        {
                            // Stored as the DateTime.ToBinary of UTC now plus one day.
                            // UI.WeakPasswordWarning decodes it with FromBinary and compares it to
                            // UtcNow.
                            key.SetValue(Shared.RegWeakPwdFormDisabledUntil, ((DateTime.UtcNow).AddDays(1)).ToBinary());
                            
                        }
                    }
                }
            }
            // Stopped on every close path, so no tick runs after a button press has started
            // closing.
            timerDeadline.Enabled = false;
        }

        private void cbDontAsk_CheckedChanged(object sender, EventArgs e)
        {

        }
    }
}
