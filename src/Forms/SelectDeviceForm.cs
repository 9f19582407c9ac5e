/*
 * Lists the entries Media offers for a provider and, after OK, maps the chosen entry back to
 * either a PhysicalToken or a root folder. The provider's Hardware flag, fixed at construction,
 * decides which of the two getters answers and which prompt is shown.
 */
using System;
using System.Collections.Generic;
using System.Windows.Forms;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.Data;
using GARDELIX.Tokens;

namespace GARDELIX.Forms
{
	/// <summary>
	/// Choice of where a new key goes: a plugged token of a hardware provider, or else a disk.
	/// The entries are those that InsertMediaForm watches: "name [serial]" or "root [size, label]".
	/// </summary>
	public class SelectDeviceForm : DialogForm
	{
		private readonly Label lblPrompt = new Label();
		private readonly ListBox lbDevices = new ListBox();
		/// <summary>
		/// When true, Disk is always null; when false, Token is always null.
		/// </summary>
		private readonly bool hardware;

		public SelectDeviceForm(CryptoProviderType type, DateTime deadline)
			: base(deadline, Shared.LS(Shared.I.ERR_USER_REFUSED_TO_SELECT))
		{
			CryptoProviderInfo info = CryptoRegistry.CryptoProviders[type];
			hardware = info.Hardware;
			// An empty known list is passed and only the out list is used; the changed flag is
			// dropped.
			Media.CheckIfListHasChanged(info, new List<string>(), out List<string> devices);
			AddList(lblPrompt, lbDevices, devices);
			SwitchLanguage();
		}

		private string Selected => (string)lbDevices.SelectedItem;

		/// <summary>
		/// The plugged token whose serial the chosen entry shows.
		/// </summary>
		public PhysicalToken Token
		{
			get
			{
				if (!hardware || Selected == null)
					return null;
				// The plugged tokens are read at access time, so a token removed after the choice
				// yields null. For example, the entry "Token [12345]" matches the token whose
				// serial is "12345".
				foreach (PhysicalToken token in NativeMessagingHost.getTokenManager().PluggedTokens)
					if (Selected.EndsWith("[" + token.Serial + "]"))
						return token;
				return null;
			}
		}

		/// <summary>
		/// The root folder of the chosen disk.
		/// </summary>
		public string Disk
		{
			// Keeps the text before the last " [", so "E:\ [16 GB, DATA]" gives "E:\".
			get { return hardware || Selected == null ? null : Selected.Substring(0, Selected.LastIndexOf(" [")); }
		}

		public override void SwitchLanguage()
		{
			Text = SelectDeviceForm_loc.LS(SelectDeviceForm_loc.I.STR_WINDOW_TITLE);
			lblPrompt.Text = SelectDeviceForm_loc.LS(hardware ? SelectDeviceForm_loc.I.STR_SELECT_TOKEN : SelectDeviceForm_loc.I.STR_SELECT_DISK);
			btnOK.Text = SelectDeviceForm_loc.LS(SelectDeviceForm_loc.I.STR_BTN_OK);
			btnCancel.Text = CancelText = SelectDeviceForm_loc.LS(SelectDeviceForm_loc.I.STR_BTN_CANCEL);
		}
	}

	class SelectDeviceForm_loc
	{
		public enum I
		{
			STR_WINDOW_TITLE,
			STR_SELECT_TOKEN,
			STR_SELECT_DISK,
			STR_BTN_OK,
			STR_BTN_CANCEL,
		}

		public static string LS(I id)
		{ return strings[LocalizableForm.language][id]; }

		public static Dictionary<Language, Dictionary<I, string>> strings = new Dictionary<Language, Dictionary<I, string>>
		{
			{Language.RU, new Dictionary<I, string>
			{
				{ I.STR_WINDOW_TITLE, "Ключ электронной подписи"},
				{ I.STR_SELECT_TOKEN, "Выберите токен для нового ключа"},
				{ I.STR_SELECT_DISK, "Выберите диск для нового ключа"},
				{ I.STR_BTN_OK, "Выбрать"},
				{ I.STR_BTN_CANCEL, "Отмена"},
			}},
			{Language.EN, new Dictionary<I, string>
			{
				{ I.STR_WINDOW_TITLE, "Digital signature key"},
				{ I.STR_SELECT_TOKEN, "Choose the token for the new key"},
				{ I.STR_SELECT_DISK, "Choose the disk for the new key"},
				{ I.STR_BTN_OK, "Select"},
				{ I.STR_BTN_CANCEL, "Cancel"},
			}},
		};
	}
}
