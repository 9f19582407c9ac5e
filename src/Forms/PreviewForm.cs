/*
 * Builds a read-only preview of the document's text and file names inside the deadline dialog; the
 * caller reads DialogResult, Error and NoPreviewChecked after it closes.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Windows.Forms;
using GARDELIX.Data;

namespace GARDELIX.Forms
{
	/// <summary>
	/// Shows what is about to be signed: the content as text and the names of the files.
	/// </summary>
	public class PreviewForm : DialogForm
	{
		private readonly TextBox tbContent = new TextBox();
		private readonly CheckBox cbNoPreview = new CheckBox();

		public PreviewForm(DataToSign dataToSign)
			: base(dataToSign.Deadline, Shared.LS(Shared.I.ERR_USER_REFUSED_TO_SIGN))
		{
			// Content, then a blank line, then one name per line: content "abc" with files a.pdf
			// and b.pdf gives "abc", an empty line, "a.pdf", "b.pdf", and with no content the text
			// opens with an empty line.
			var text = new StringBuilder();
			if (dataToSign.HasContent)
				text.Append(Encoding.UTF8.GetString(dataToSign.Data)).Append("\r\n");
			foreach (FileToSign file in dataToSign.FilesToSign)
				text.Append("\r\n").Append(file.FileName);
			tbContent.Multiline = true;
			tbContent.ReadOnly = true;
			tbContent.ScrollBars = ScrollBars.Vertical;
			tbContent.Text = text.ToString();
			tbContent.SetBounds(20, 20, 484, 160);
			cbNoPreview.SetBounds(20, 190, 484, 30);
			Controls.Add(tbContent);
			Controls.Add(cbNoPreview);
			// Called last, once every control exists; it also sets CancelText, which the base
			// countdown writes on the Cancel button.
			SwitchLanguage();
		}

		public bool NoPreviewChecked => cbNoPreview.Checked;

		public override void SwitchLanguage()
		{
			Text = PreviewForm_loc.LS(PreviewForm_loc.I.STR_WINDOW_TITLE);
			cbNoPreview.Text = PreviewForm_loc.LS(PreviewForm_loc.I.STR_NO_PREVIEW);
			btnOK.Text = PreviewForm_loc.LS(PreviewForm_loc.I.STR_BTN_SIGN);
			btnCancel.Text = CancelText = PreviewForm_loc.LS(PreviewForm_loc.I.STR_BTN_CANCEL);
		}
	}

	class PreviewForm_loc
	{
		public enum I
		{
			STR_WINDOW_TITLE,
			STR_NO_PREVIEW,
			STR_BTN_SIGN,
			STR_BTN_CANCEL,
		}

		/// <summary>
		/// Throws KeyNotFoundException when the current language has no table, and only RU and EN
		/// are present.
		/// </summary>
		public static string LS(I id)
		{ return strings[LocalizableForm.language][id]; }

		public static Dictionary<Language, Dictionary<I, string>> strings = new Dictionary<Language, Dictionary<I, string>>
		{
			{Language.RU, new Dictionary<I, string>
			{
				{ I.STR_WINDOW_TITLE, "Подписание документа"},
				{ I.STR_NO_PREVIEW, "Больше не показывать это окно"},
				{ I.STR_BTN_SIGN, "Подписать"},
				{ I.STR_BTN_CANCEL, "Отмена"},
			}},
			{Language.EN, new Dictionary<I, string>
			{
				{ I.STR_WINDOW_TITLE, "Signing a document"},
				{ I.STR_NO_PREVIEW, "Do not show this window again"},
				{ I.STR_BTN_SIGN, "Sign"},
				{ I.STR_BTN_CANCEL, "Cancel"},
			}},
		};
	}
}
