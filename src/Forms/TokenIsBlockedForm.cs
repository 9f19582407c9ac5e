/*
 * Shows a blocked-token notice in the deadline dialog with only its OK button visible, and the
 * caller gets no error text from it.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace GARDELIX.Forms
{
	/// <summary>
	/// Tells that the token is blocked: no password attempts are left. It waits for the user
	/// without a deadline and has only the button that closes it.
	/// </summary>
	public class TokenIsBlockedForm : DialogForm
	{
		private readonly Label lblMessage = new Label();

		/// <summary>
		/// DateTime.MaxValue keeps the remaining seconds far above ten, so the timer never counts
		/// down or times out, and a null refusal leaves Error null however the form closes.
		/// </summary>
		public TokenIsBlockedForm() : base(DateTime.MaxValue, null)
		{
			lblMessage.SetBounds(20, 20, 484, 180);
			Controls.Add(lblMessage);
			// Hidden rather than removed, the Cancel button stays the form's CancelButton;
			// CancelText is never set here because no countdown is shown.
			btnCancel.Visible = false;
			SwitchLanguage();
		}

		public override void SwitchLanguage()
		{
			Text = TokenIsBlockedForm_loc.LS(TokenIsBlockedForm_loc.I.STR_WINDOW_TITLE);
			lblMessage.Text = TokenIsBlockedForm_loc.LS(TokenIsBlockedForm_loc.I.STR_TOKEN_IS_BLOCKED);
			btnOK.Text = TokenIsBlockedForm_loc.LS(TokenIsBlockedForm_loc.I.STR_BTN_OK);
		}
	}

	class TokenIsBlockedForm_loc
	{
		public enum I
		{
			STR_WINDOW_TITLE,
			STR_TOKEN_IS_BLOCKED,
			STR_BTN_OK,
		}

		public static string LS(I id)
		{ return strings[LocalizableForm.language][id]; }

		public static Dictionary<Language, Dictionary<I, string>> strings = new Dictionary<Language, Dictionary<I, string>>
		{
			{Language.RU, new Dictionary<I, string>
			{
				{ I.STR_WINDOW_TITLE, "Ключ электронной подписи"},
				{ I.STR_TOKEN_IS_BLOCKED, "Токен заблокирован: попытки ввода PIN-кода исчерпаны."},
				{ I.STR_BTN_OK, "Закрыть"},
			}},
			{Language.EN, new Dictionary<I, string>
			{
				{ I.STR_WINDOW_TITLE, "Digital signature key"},
				{ I.STR_TOKEN_IS_BLOCKED, "The token is blocked: no PIN attempts are left."},
				{ I.STR_BTN_OK, "Close"},
			}},
		};
	}
}
