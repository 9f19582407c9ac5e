/*
 * Keeps a per-user exchange directory in the current user's registry and moves files through it.
 * Set1CPath lets the user pick the directory in a folder dialog and stores it under a value named
 * by the user id. Get1CPath reads that value back. Read1CFile and Write1CFile depend on it to
 * return the inbound file as Base64 and to write the outbound file, and both throw when no
 * directory is stored.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;

namespace GARDELIX
{
	public class Integrate1C
	{
		enum I
		{
			STR_1C_PATH,
			STR_SELECT_1C_PATH,
			ERR_PATH_NOT_SET,
			ERR_PATH_NOT_EXISTS,
		}

		readonly static Dictionary<Language, Dictionary<I, string>> strings = new Dictionary<Language, Dictionary<I, string>>
		{
			{
				Language.RU, new Dictionary<I, string>
				{
					{I.STR_1C_PATH, "Каталог для обмена с 1С" },
					{I.STR_SELECT_1C_PATH, "Выберите или укажите каталог для обмена с 1С" },
					{I.ERR_PATH_NOT_SET, "Не установлен каталог обмена с 1С" },
					{I.ERR_PATH_NOT_EXISTS, "Каталог обмена с 1С не существует" },
				}
			},
			{
				Language.EN, new Dictionary<I, string>
				{
					{I.STR_1C_PATH, "Catalog for exchange with 1C" },
					{I.STR_SELECT_1C_PATH, "Select or specify a directory for exchange with 1C" },
					{I.ERR_PATH_NOT_SET, "The exchange directory with 1C is not set" },
					{I.ERR_PATH_NOT_EXISTS, "The exchange directory with 1C does not exist" },
				}
			}
		};

		/// <summary>
		/// Same fallback as the other string tables: NO_LANGUAGE gives the Russian text.
		/// </summary>
		static string LS(I id)
		{
			Language lang = LocalizableForm.language == Language.NO_LANGUAGE ? Language.RU : LocalizableForm.language;
			return strings[lang][id];
		}

		const string GARDELIX_1C_REG_KEY = @"Software\GARDELIX\1CExchange";
		const string READ_FILE_NAME = @"1c_to_kl.txt";
		const string WRITE_FILE_NAME = @"kl_to_1c.txt";

		public static string Get1CPath(string userId)
		{
			// Uses the 64-bit registry view on a 64-bit system, so a 32-bit process reads and
			// writes the same key as a 64-bit one.
			using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
			{
				using (RegistryKey key = baseKey.OpenSubKey(GARDELIX_1C_REG_KEY))
                {
					// Returns null when either the key or the value for this user id is absent.
					// Each user id maps to its own value under the shared key.
					return key == null ? null : (string)key.GetValue(userId);
                }
			}
		}
		public static string Set1CPath(string userId)
		{
			using (RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.CurrentUser, Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32))
			{
				// Opens the key writable, or creates it on first use, so that SetValue below can
				// store the choice.
				using (RegistryKey key = baseKey.OpenSubKey(GARDELIX_1C_REG_KEY, true) ?? baseKey.CreateSubKey(GARDELIX_1C_REG_KEY))
				{
					string path = key == null ? null : (string)key.GetValue(userId);
					// The stored path, or null, is offered as the starting folder. A null result
					// leaves the registry untouched and is returned as is.
					string newPath = Forms.UI.BrowseForFolder(path, LS(I.STR_1C_PATH), LS(I.STR_SELECT_1C_PATH));
					if (newPath != null)
						key.SetValue(userId, newPath);
					return newPath;
				}
			}
		}

		public static string Read1CFile(string userId)
		{
            string path = Get1CPath(userId);
            if (path == null)
                throw new GARDELIXException(LS(I.ERR_PATH_NOT_SET));

            // A missing file is not an error and gives an empty string. Unlike the write path, the
            // directory itself is not checked here.
            string retVal = "";
			string fn = Path.Combine(path, READ_FILE_NAME);
			if (File.Exists(fn))
			{
				retVal = Convert.ToBase64String(File.ReadAllBytes(fn));
			}
			return retVal;
		}

		public static void Write1CFile(string userId, byte[] data)
		{
			string path = Get1CPath(userId);
			if (path == null) 
				throw new GARDELIXException(LS(I.ERR_PATH_NOT_SET));
			else if (!Directory.Exists(path)) 
				throw new GARDELIXException(LS(I.ERR_PATH_NOT_EXISTS));
            string fn = Path.Combine(path, WRITE_FILE_NAME);
            // Replaces any earlier outbound file with the given bytes.
            File.WriteAllBytes(fn, data);
		}
	}
}
