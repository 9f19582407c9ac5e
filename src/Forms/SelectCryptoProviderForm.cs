/*
 * Lists provider display names in the deadline dialog, with the first one preselected, and after
 * OK turns the chosen name back into a provider type through CryptoRegistry.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.Data;

namespace GARDELIX.Forms
{
	/// <summary>
	/// Choice of the crypto provider for a new key, among the display names given.
	/// </summary>
	public class SelectCryptoProviderForm : DialogForm
	{
		private readonly Label lblPrompt = new Label();
		private readonly ListBox lbProviders = new ListBox();

		public SelectCryptoProviderForm(List<string> providerNames, DateTime deadline)
			: base(deadline, Shared.LS(Shared.I.ERR_USER_REFUSED_TO_SELECT))
		{
			// The names must be the Info.Name values of registered providers, because ProviderType
			// looks them up by that name.
			AddList(lblPrompt, lbProviders, providerNames);
			SwitchLanguage();
		}

		public CryptoProviderType ProviderType
		{
			// Unknown when the list was empty, or when the name matches no registered provider,
			// since ByName falls back to Unknown.
			get { return lbProviders.SelectedItem == null ? CryptoProviderType.Unknown : CryptoRegistry.ByName((string)lbProviders.SelectedItem); }
		}

		public override void SwitchLanguage()
		{
			Text = SelectCryptoProviderForm_loc.LS(SelectCryptoProviderForm_loc.I.STR_WINDOW_TITLE);
			lblPrompt.Text = SelectCryptoProviderForm_loc.LS(SelectCryptoProviderForm_loc.I.STR_PROMPT);
			btnOK.Text = SelectCryptoProviderForm_loc.LS(SelectCryptoProviderForm_loc.I.STR_BTN_OK);
			// CancelText keeps the plain label so that the countdown can append the remaining
			// seconds, for example "Cancel (7)".
			btnCancel.Text = CancelText = SelectCryptoProviderForm_loc.LS(SelectCryptoProviderForm_loc.I.STR_BTN_CANCEL);
		}
	}

	class SelectCryptoProviderForm_loc
	{
		public enum I
		{
			STR_WINDOW_TITLE,
			STR_PROMPT,
			STR_BTN_OK,
			STR_BTN_CANCEL,
		}

		/// <summary>
		/// Looks up the current language first and then the string, so a language without a table
		/// throws.
		/// </summary>
		public static string LS(I id)
		{ return strings[LocalizableForm.language][id]; }

		public static Dictionary<Language, Dictionary<I, string>> strings = new Dictionary<Language, Dictionary<I, string>>
		{
			{Language.RU, new Dictionary<I, string>
			{
				{ I.STR_WINDOW_TITLE, "Ключ электронной подписи"},
				{ I.STR_PROMPT, "Выберите криптопровайдер для нового ключа"},
				{ I.STR_BTN_OK, "Выбрать"},
				{ I.STR_BTN_CANCEL, "Отмена"},
			}},
			{Language.EN, new Dictionary<I, string>
			{
				{ I.STR_WINDOW_TITLE, "Digital signature key"},
				{ I.STR_PROMPT, "Choose the crypto provider for the new key"},
				{ I.STR_BTN_OK, "Select"},
				{ I.STR_BTN_CANCEL, "Cancel"},
			}},
		};
	}
}
