/*
 * Shows the machine's logical drives as one read-only virtual folder, whose name and icon come
 * from the shell's drives folder. Its children are built lazily on the first read of Subfolders,
 * one FileSystemFolder per drive root. Change listening is off, so they are not refreshed
 * afterwards.
 */
using System;
using System.IO;
using Cyrofen.Utilities;
using Cyrofen.Utilities.NativeTypes;

namespace Providers
{
    public class MyComputerFolder : FileSystemFolder
    {
        #region Constructor
        public MyComputerFolder()
            : base("CONNECT_VIRTUAL_PATH_MYCOMPUTER")
        {
        }

        #endregion

        #region Properties
        public override string Title
        {
            get
            {
                return ShellUtils.GetFolderName(CSIDL.CSIDL_DRIVES);
            }
        }

        public override string FullDisplayName
        {
            get
            {
                return Title;
            }
        }

        public override bool HasChildren
        {
            get
            {
                return true;
            }
        }


        public override bool IsListenForFolderChangesSupported
        {
            get
            {
                return false;
            }
        }

        public override bool CanAcceptFileDrops
        {
            get
            {
                return false;
            }
        }

        public override bool IsReadOnly
        {
            get
            {
                return true;
            }
        }

        /// <summary>
        /// Fills the inherited m_subFolders only once. AreChildrenLoaded is set even when
        /// GetLogicalDrives throws, so a failed scan is not retried and keeps whatever was added
        /// before the failure.
        /// </summary>
        public override SearchList<ISearchFolder> Subfolders
        {
            get
            {
                if (!AreChildrenLoaded)
                {
                    try
                    {
                        string[] drives = Directory.GetLogicalDrives();
                        foreach (string strDrive in drives)
                        {
                            // Each entry is a drive root string such as "C:\".
                            m_subFolders.Add(new FileSystemFolder(strDrive));
                        }
                    }
                    catch (Exception) { }
                    AreChildrenLoaded = true;
                }
                return m_subFolders;
            }
        }

        public override object Icon
        {
            get
            {
                // The icon index and image are looked up again on every read; nothing is cached
                // here.
                int iconIndex = Cyrofen.Utilities.ShellUtils.GetFolderIconIndex(CSIDL.CSIDL_DRIVES);
                return Cyrofen.Utilities.ShellUtils.GetFolderIcon(iconIndex, SHIL.SHIL_SMALL);
            }
        }


        #endregion
    }
}
