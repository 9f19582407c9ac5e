/*
 * Holds the Russian and English texts for the folder picker's title and prompt, keyed first by
 * language and then by StringId, and looks them up using the current LocalizableForm.language.
 */
using System.Collections.Generic;

namespace GARDELIX.Forms
{
	class BrowseForFolderDialog_loc
	{
		public static Dictionary<Language, Dictionary<StringId, string>> strings = new Dictionary
			<Language, Dictionary<StringId, string>>
			{
				{
					Language.RU, new Dictionary<StringId, string>
									   {
										   { StringId.STR_TITLE, "Выберите каталог" },
				                           { StringId.STR_TEXT, "Выберите или укажите каталог" }
									   }
				},
				{
					Language.EN, new Dictionary<StringId, string>
									   {
										   { StringId.STR_TITLE, "Select directory" },
				                           { StringId.STR_TEXT, "Please select a directory" }
									   }
				}
			};

		public enum StringId
		{
			STR_TITLE,
			STR_TEXT
		}

		public static string LocalizeString(StringId id)
		{
			// Throws KeyNotFoundException if the current language is neither RU nor EN.
			return strings[LocalizableForm.language][id];
		}
	}
}
