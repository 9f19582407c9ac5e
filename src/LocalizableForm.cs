/*
 * Gives forms a way to redraw their text when the application language changes, and exposes the
 * Language enum to other files through a global alias. A static language value and a static list
 * of live forms tie the instances together. A form joins the list when it is first shown, which
 * applies the current language at once, and leaves the list when closed. SetLanguage stores the
 * new language and calls SwitchLanguage on every listed form. Subclasses override SwitchLanguage
 * and LS to supply their text.
 */
global using Language = GARDELIX.LocalizableForm.Language;
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace GARDELIX
{
    interface ILocalizable
    {
        void SwitchLanguage();
        String LS(int i);
    }


    public class LocalizableForm : Form, ILocalizable
    {
        public enum Language { NO_LANGUAGE, RU, EN }

        internal static Language language = Language.NO_LANGUAGE;
        private static readonly List<LocalizableForm> forms = new List<LocalizableForm>();

        public LocalizableForm()
        {
            this.FormClosed += new FormClosedEventHandler(this.LocalizableForm_FormClosed);
            this.Shown += new EventHandler(this.LocalizableForm_Shown);
        }

        private static void DoSwitchLanguage(Language lang)
        {
            language = lang;
            foreach (LocalizableForm form in forms)
            {
                form.SwitchLanguage();
            }
        }
        internal void RegisterForm(LocalizableForm form)
        {
            forms.Add(form);
            form.SwitchLanguage();
        }
        internal void DeregisterForm(LocalizableForm form)
        {
            forms.Remove(form);
        }
        /// <summary>
        /// Does nothing when lang equals the current value, so repeated calls don't re-run every
        /// form's SwitchLanguage.
        /// </summary>
        public static void SetLanguage(Language lang)
        {
            if (language != lang)
            {
                DoSwitchLanguage(lang);
            }
        }
        public virtual void SwitchLanguage()
        {
        }

        public virtual string LS(int i)
        {
            return "";
        }

        private void LocalizableForm_FormClosed(object sender, FormClosedEventArgs e)
        {
            this.DeregisterForm(this);
        }

        private void LocalizableForm_Shown(object sender, EventArgs e)
        {
            this.RegisterForm(this);
        }
    }
}
