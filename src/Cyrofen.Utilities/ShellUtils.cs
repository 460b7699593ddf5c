/*
 * Wraps shell32, comctl32 and user32 calls. GetFolderInfo turns a CSIDL into a shell item ID list
 * and asks SHGetFileInfo for the field the flags select. GetFolderName and GetFolderIconIndex are
 * thin readers of that result. GetFolderIcon takes such an index, fetches the icon from the system
 * image list of the wanted size and converts it to a WPF bitmap. An icon therefore needs
 * GetFolderIconIndex first, as NetworkFolder.Icon does.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Cyrofen.Utilities.NativeTypes;

namespace Cyrofen.Utilities
{
    /// <summary>
    /// Names and icons of the shell's special folders. A failed shell call gives null, or -1 for
    /// an icon index.
    /// </summary>
    public static class ShellUtils
    {
        /// <summary>
        /// SHGetFileInfo flags: SYSICONINDEX fills iIcon, DISPLAYNAME fills szDisplayName, and PIDL
        /// says the first argument is an item ID list rather than a path.
        /// </summary>
        private const uint SHGFI_SYSICONINDEX = 0x000004000;
        private const uint SHGFI_DISPLAYNAME = 0x000000200;
        private const uint SHGFI_PIDL = 0x000000008;
        private const int ILD_TRANSPARENT = 0x00000001;
        /// <summary>
        /// Not readonly because SHGetImageList takes it by ref.
        /// </summary>
        private static Guid IID_IImageList = new Guid("46EB5926-582E-4017-9FDF-E8998DAA0950");

        /// <summary>
        /// The sequential Unicode layout, with fixed buffers of 260 and 80 characters, has to match
        /// the native wide-character SHFILEINFO. Marshal.SizeOf of it is the size passed to the
        /// shell.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private struct SHFILEINFO
        {
            public IntPtr hIcon;
            public int iIcon;
            public uint dwAttributes;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)]
            public string szDisplayName;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)]
            public string szTypeName;
        }

        [DllImport("shell32.dll")]
        private static extern int SHGetSpecialFolderLocation(IntPtr hwndOwner, CSIDL nFolder, out IntPtr ppidl);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr SHGetFileInfo(IntPtr pidl, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

        [DllImport("shell32.dll")]
        private static extern int SHGetImageList(SHIL iImageList, ref Guid riid, out IntPtr ppv);

        [DllImport("comctl32.dll")]
        private static extern IntPtr ImageList_GetIcon(IntPtr himl, int i, int flags);

        [DllImport("user32.dll")]
        private static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// The shell's display name of the folder, such as "Computer".
        /// </summary>
        public static string GetFolderName(CSIDL folder)
        {
            SHFILEINFO info;
            return GetFolderInfo(folder, SHGFI_DISPLAYNAME, out info) ? info.szDisplayName : null;
        }

        /// <summary>
        /// The folder's index in the system image list.
        /// </summary>
        public static int GetFolderIconIndex(CSIDL folder)
        {
            SHFILEINFO info;
            return GetFolderInfo(folder, SHGFI_SYSICONINDEX, out info) ? info.iIcon : -1;
        }

        /// <summary>
        /// The system image list's icon at the index, in the given size, as a frozen WPF image.
        /// </summary>
        public static ImageSource GetFolderIcon(int index, SHIL size)
        {
            try
            {
                IntPtr imageList;
                // The -1 from a failed GetFolderIconIndex returns null without calling the shell;
                // a nonzero HRESULT from SHGetImageList also gives null.
                if (index < 0 || SHGetImageList(size, ref IID_IImageList, out imageList) != 0)
                    return null;

                // An IImageList pointer serves as an HIMAGELIST.
                IntPtr hIcon = ImageList_GetIcon(imageList, index, ILD_TRANSPARENT);
                if (hIcon == IntPtr.Zero)
                    return null;

                // DestroyIcon releases the handle that ImageList_GetIcon created. Freeze makes the
                // bitmap read-only so threads other than this one can use it.
                BitmapSource icon = Imaging.CreateBitmapSourceFromHIcon(hIcon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                DestroyIcon(hIcon);
                icon.Freeze();
                return icon;
            }
            catch (Exception)
            {
                return null;
            }
        }

        private static bool GetFolderInfo(CSIDL folder, uint flags, out SHFILEINFO info)
        {
            info = new SHFILEINFO();
            try
            {
                IntPtr pidl;
                // A nonzero HRESULT leaves no ID list, so there is nothing to free.
                if (SHGetSpecialFolderLocation(IntPtr.Zero, folder, out pidl) != 0)
                    return false;

                // The caller's flags are combined with PIDL. The ID list is freed before the
                // result is checked so it is released on failure too; a zero return means failure.
                IntPtr result = SHGetFileInfo(pidl, 0, ref info, (uint)Marshal.SizeOf(info), SHGFI_PIDL | flags);
                Marshal.FreeCoTaskMem(pidl);
                return result != IntPtr.Zero;
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
