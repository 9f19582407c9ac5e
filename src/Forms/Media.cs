/*
 * Builds a display list of the media that can hold a key and reports whether it differs from an
 * earlier list. For a hardware provider, each plugged token gives one entry. Otherwise, each ready
 * removable drive, plus the drive the program runs from, gives one entry with its localized
 * capacity. The new list is returned through the out parameter whatever the result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows.Forms;
using GARDELIX.CryptoProviders.Common;
using GARDELIX.Tokens;

namespace GARDELIX.Forms
{
    public class Media
    {
        private static readonly Dictionary<Language, Dictionary<int, string>> sizes = new Dictionary<Language, Dictionary<int, string>>
            {
                {Language.RU, new Dictionary<int, string>
                {
                    { 0,"байт"},
                    { 1, "Кб"},
                    { 2, "Мб"},
                    { 3, "Гб"},
                }},
                {Language.EN, new Dictionary<int, string>
                {
                    { 0, "bytes"},
                    { 1, "Kb"},
                    { 2, "Mb"},
                    { 3, "Gb"},
                }},
            };

        /// <summary>
        /// Rounds to the nearest unit by adding half a unit before the integer division: 1536 bytes
        /// gives (1536 + 512) / 1024 = 2 Kb, and 1535 gives 1 Kb. Only the byte case puts a space
        /// before the unit.
        /// </summary>
        private static string FormatFileSize(long fileSize)
        {
            if (fileSize < 1024)
                return string.Format("{0} {1}", fileSize, sizes[LocalizableForm.language][0]);
            else if (fileSize < 1024 * 1024)
                return string.Format("{0}{1}", (fileSize + 512) / 1024, sizes[LocalizableForm.language][1]);
            else if (fileSize < 1024 * 1024 * 1024)
                return string.Format("{0}{1}", (fileSize + 512 * 1024) / (1024 * 1024), sizes[LocalizableForm.language][2]);
            else
                return string.Format("{0}{1}", (fileSize + 512L * 1024 * 1024) / (1024L * 1024 * 1024), sizes[LocalizableForm.language][3]);
        }

        public static bool CheckIfListHasChanged(CryptoProviderInfo info, List<string> oldList, out List<string> list)
        {
            list = new List<string>();
            if (info.Hardware)
            {
                foreach (PhysicalToken token in NativeMessagingHost.getTokenManager().PluggedTokens)
                {
                    // A positive version becomes a suffix, so version 2 yields an entry like "Name
                    // 2.0 [serial]", while zero or less adds nothing.
                    string version = token.Token.Version > 0 ? $" {token.Token.Version}.0" : "";
                    list.Add(token.CryptoProvider.Info.Name + version + " [" + token.Serial + "]");
                }
            }
            else
            {
                System.IO.DriveInfo[] drives = System.IO.DriveInfo.GetDrives();
                string exePath = System.Reflection.Assembly.GetExecutingAssembly().Location;
                string exeDir = System.IO.Path.GetDirectoryName(exePath);
                foreach (System.IO.DriveInfo drive in drives)
                {
                    // Lists the drive the program runs from as well as every removable drive, so a
                    // key kept beside the program is still offered.
                    // A drive that is not ready, such as a card reader with no card, is left out.
                    if ((exeDir.ToUpper().StartsWith(drive.RootDirectory.Name) || (drive.DriveType == System.IO.DriveType.Removable)) && drive.IsReady)
                    {
                        // Falls back to the file system name, such as NTFS, when the volume label
                        // is empty.
                        string volume = drive.VolumeLabel != null && drive.VolumeLabel.Length > 0 ? (drive.VolumeLabel ?? "") : (drive.DriveFormat ?? "");
                        string text = drive.RootDirectory.Name + " [" + FormatFileSize(drive.TotalSize) + ", " + volume + "]";
                        list.Add(text);
                    }
                }

            }
            // Order is ignored: the lists count as changed only when their lengths differ or an
            // entry of one is missing from the other. With equal lengths, repeats are not counted,
            // so [a, a, b] and [a, b, b] compare as unchanged.
            if (list.Count != oldList.Count)
                return true;
            foreach (string s in oldList)
            {
                if (!list.Contains(s))
                    return true;
            }
            foreach (string s in list)
            {
                if (!oldList.Contains(s))
                    return true;
            }
            return false;
        }
    }
}
