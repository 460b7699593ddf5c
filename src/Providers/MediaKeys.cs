/*
 * Reads each subkey of the machine-wide Media registry key once, when the class is first used, and
 * fills KeyMap with pairs of volume label and drive path. Errors are swallowed both for each disk
 * and around the whole scan, so a registry failure leaves KeyMap empty or partly filled instead of
 * throwing.
 */
using System;
using System.Collections;
using Microsoft.Win32;

namespace Providers
{
    public class MediaKeys
    {
        #region Public Fields

        /// <summary>
        /// Key = Volume label (or to be equal to RegistryKey.Name = Cyrofen Content) / Value = Path to drive
        /// </summary>
		public static Hashtable KeyMap;

        #endregion

        /// <summary>
        /// Runs once before the first access to KeyMap. The map is assigned before the try, so
        /// callers never see it as null.
        /// </summary>
        static MediaKeys()
        {
            KeyMap = new Hashtable();

            try
            {
                string strMedia = @"SOFTWARE\Cyrofen\Media";

                string strCyrofenContent = @"Cyrofen Content";

                RegistryKey media = Registry.LocalMachine.OpenSubKey(strMedia);
                if (media != null)
                {
                    string[] disks = media.GetSubKeyNames();
                    foreach (string diskName in disks)
                    {
                        try
                        {
                            // using closes the key also where reading its values throws
                            using (RegistryKey diskKey = media.OpenSubKey(diskName))
                            if (diskKey != null)
                            {
                                string sLabel = (string)diskKey.GetValue("VolumeLabel");
                                // TrimEnd removes every trailing backslash, so a stored "E:\"
                                // becomes "E:".
                                string sPath = ((string)diskKey.GetValue("Path")).TrimEnd(new char[] { '\\' });
                                // The first subkey with a given label wins, and later subkeys with
                                // the same label fall to the else branch.
                                if (sLabel != null && sPath != null &&
                                    !KeyMap.ContainsKey(sLabel))
                                {
                                    KeyMap.Add(sLabel, sPath);
                                }
                                else
                                {
                                    // Maintain Legacy R16 Key
                                    if (diskName == strCyrofenContent &&
                                        !KeyMap.ContainsKey(strCyrofenContent))
                                    {
                                        // The legacy name becomes a key only when the subkey
                                        // itself has that name and its label was missing or
                                        // already taken.
                                        KeyMap.Add(strCyrofenContent, sPath);
                                    }
                                }
                                diskKey.Close();
                            }
                        }
                        catch { }
                    }
                    media.Close();
                }
            }
            catch { }
        }
    }
}
