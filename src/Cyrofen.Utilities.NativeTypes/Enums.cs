/*
 * Declares Win32 and shell constants, structures and a callback signature so managed code can pass
 * them to native calls and read what native calls return. Because these values cross the interop
 * boundary as raw integers or memory, each enum value and each struct's field order and size must
 * match the native definition exactly. Most enums are flag sets meant to be combined with bitwise
 * OR.
 */
using System;
using System.Runtime.InteropServices;

namespace Cyrofen.Utilities.NativeTypes
{
	[Flags]
	public enum SHOP_Flags : int
	{
		SHOP_PRINTERNAME = 0x00000001,
		SHOP_FILEPATH = 0x00000002,
		SHOP_VOLUMEGUID = 0x00000004
	}

	[Flags]
	public enum XTYP_Flags : int
	{
		XCLASS_FLAGS = 0x4000,
		/// <summary>
		/// XCLASS_FLAGS is already set in 0x4050, so the OR leaves the value unchanged: 0x4050 |
		/// 0x4000 = 0x4050.
		/// </summary>
		XTYP_EXECUTE = 0x4050 | XCLASS_FLAGS
	}

	[Flags]
	public enum WM_Messages : int
	{
		WM_PAINT = 0x000F,
		WM_ERASEBKGND = 0x0014,
		WM_ACTIVATEAPP = 0x001C,
		WM_FONTCHANGE = 0x001D,
		WM_WINDOWPOSCHANGING = 0x0046,
		WM_COPYDATA = 0x004A,
		WM_NCPAINT = 0x0085,
		WM_NCLBUTTONDOWN = 0x00A1,
		WM_MDIMAXIMIZE = 0x0225,
		/// <summary>
		/// 0xb001 is above WM_APP (0x8000), so this is an application-defined message, not one the
		/// system sends.
		/// </summary>
		CM_THEMECHANGED = 0xb001
	}

	[Flags]
	public enum WTNCA_FLAGS : int
	{
		WTNCA_NODRAWCAPTION = 0x00000001,
		WTNCA_NODRAWICON = 0x00000002,
		WTNCA_NOSYSMENU = 0x00000004,
		WTNCA_NOMIRRORHELP = 0x00000008,
		/// <summary>
		/// Covers exactly the four flags above: 0x1 | 0x2 | 0x4 | 0x8 = 0xF.
		/// </summary>
		WTNCA_VALIDBITS = 0x0000000F
	}

	[Flags]
	public enum WINDOWTHEMEATTRIBUTETYPE : int
	{
		WTA_NONCLIENT = 1,
	}

    [Flags]
    public enum SendMessageTimeoutFlags : uint
    {
        /// <summary>
        /// Zero, so OR-ing it into a combination changes nothing, and HasFlag(SMTO_NORMAL) is true
        /// for any value.
        /// </summary>
        SMTO_NORMAL = 0x0,
        SMTO_BLOCK = 0x1,
        SMTO_ABORTIFHUNG = 0x2,
        SMTO_NOTIMEOUTIFNOTHUNG = 0x8,
        SMTO_ERRORONEXIT = 0x20
    }

    /// <summary>
    /// uType, then the union at pointer alignment: offset 4 in a 32-bit process, 8 in a 64-bit
    /// one. uType decides which union member is meaningful.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct STRRET
    {
        public uint uType;
        public STRRET_UNION Data;
    }

    /// <summary>
    /// Explicit layout mirrors the native union: the four fields overlap, and reading the others
    /// gives the same bytes reinterpreted. The size holds cStr's inline text of MAX_PATH bytes.
    /// </summary>
    [StructLayout(LayoutKind.Explicit, Size = 260, Pack = 8)]
    public struct STRRET_UNION
    {
        [FieldOffset(0)]
        public IntPtr pOleStr;  // Must be freed with CoTaskMemFree.
        [FieldOffset(0)]
        public IntPtr pStr;
        [FieldOffset(0)]
        public uint uOffset;
        [FieldOffset(0)]
        public IntPtr cStr;
    }

    /// <summary>
    /// C# structs default to sequential layout, so these fields map in declared order onto the
    /// native record that WM_WINDOWPOSCHANGING's lParam points to.
    /// </summary>
    public struct WINDOWPOS
    {
        public IntPtr hWnd;
        public IntPtr hwndInsertAfter;
        public int x;
        public int y;
        public int cx;
        public int cy;
        public SWP_Flags flags;
    }

	public struct RECT
	{
		/// <summary>
		/// Native rectangles treat right and bottom as exclusive, so width is right - left: left 10
		/// and right 110 give 100.
		/// </summary>
		public int left;
		public int top;
		public int right;
		public int bottom;
	}

	[Flags]
	public enum SIIGBF : int
	{
		/// <summary>
		/// Zero, so HasFlag(SIIGBF_RESIZETOFIT) returns true for every value; test for it by
		/// equality instead.
		/// </summary>
		SIIGBF_RESIZETOFIT = 0x00,
		SIIGBF_BIGGERSIZEOK = 0x01,
		SIIGBF_MEMORYONLY = 0x02,
		SIIGBF_ICONONLY = 0x04,
		SIIGBF_THUMBNAILONLY = 0x08,
		SIIGBF_INCACHEONLY = 0x10
	}

	[Flags]
	public enum SHGDN : int
	{
		SHGDN_NORMAL = 0x0000,
		/// <summary>
		/// Flags combine: SHGDN_INFOLDER | SHGDN_FORPARSING gives 0x8001.
		/// </summary>
		SHGDN_INFOLDER = 0x0001,
		SHGDN_FOREDITING = 0x1000,
		SHGDN_FORADDRESSBAR = 0x4000,
		SHGDN_FORPARSING = 0x8000
	}

	[Flags]
	public enum SHIL : uint
	{
		SHIL_LARGE = 0x00000000,
		SHIL_SMALL = 0x00000001,
		SHIL_EXTRALARGE = 0x00000002,
		SHIL_SYSSMALL = 0x00000003,
		SHIL_JUMBO = 0x00000004,
	}

    /// <summary>
    /// Native code may call an instance after the call that received it returns, so the delegate
    /// must stay referenced until then, or the garbage collector may reclaim it and leave a
    /// dangling pointer.
    /// </summary>
    [UnmanagedFunctionPointer(CallingConvention.StdCall)]
    public delegate IntPtr PFNCALLBACK(uint wType, uint wFmt, IntPtr hConv, IntPtr hsz1, IntPtr hsz2, IntPtr hData, uint dwData1, uint dwData2);

    [Flags]
    public enum MF_FLAGS : uint
    {
        /// <summary>
        /// Zero, so by-command is what remains whenever MF_BYPOSITION is not set.
        /// </summary>
        MF_BYCOMMAND = 0x00000000,
        MF_BYPOSITION = 0x00000400,
        MF_SEPARATOR = 0x00000800
    }

    [Flags]
    public enum MFT_FLAGS : uint
    {
        /// <summary>
        /// Same bit as MF_SEPARATOR, so the two values convert to each other directly.
        /// </summary>
        MFT_SEPARATOR = 0x00000800
    }

    [Flags]
    public enum SFGAO : uint
    {
        /// <summary>
        /// Several members share values: CANMONIKER, HASSTORAGE and STREAM are all 0x00400000, and
        /// CONTENTSMASK equals HASSUBFOLDER. Such members compare equal, and ToString may print any
        /// of their names.
        /// </summary>
        SFGAO_BROWSABLE = 0x08000000,
        SFGAO_CANCOPY = 0x00000001,
        SFGAO_CANDELETE = 0x00000020,
        SFGAO_CANLINK = 0x00000004,
        SFGAO_CANMONIKER = 0x00400000,
        SFGAO_CANMOVE = 0x00000002,
        SFGAO_CANRENAME = 0x00000010,
        SFGAO_CAPABILITYMASK = 0x177,
        SFGAO_COMPRESSED = 0x04000000,
        SFGAO_CONTENTSMASK = 0x80000000,
        SFGAO_DISPLAYATTRMASK = 0x000FC000,
        SFGAO_DROPTARGET = 0x00000100,
        SFGAO_ENCRYPTED = 0x00002000,
        SFGAO_FILESYSANCESTOR = 0x10000000,
        SFGAO_FILESYSTEM = 0x40000000,
        SFGAO_FOLDER = 0x20000000,
        SFGAO_GHOSTED = 0x00008000,
        SFGAO_HASPROPSHEET = 0x00000040,
        SFGAO_HASSTORAGE = 0x00400000,
        SFGAO_HASSUBFOLDER = 0x80000000,
        SFGAO_HIDDEN = 0x00080000,
        SFGAO_ISSLOW = 0x00004000,
        SFGAO_LINK = 0x00010000,
        SFGAO_NEWCONTENT = 0x00200000,
        SFGAO_NONENUMERATED = 0x00100000,
        SFGAO_READONLY = 0x00040000,
        SFGAO_REMOVABLE = 0x02000000,
        SFGAO_SHARE = 0x00020000,
        SFGAO_STORAGE = 0x00000008,
        SFGAO_STORAGEANCESTOR = 0x00800000,
        SFGAO_STORAGECAPMASK = 0x70C50008,
        SFGAO_STREAM = 0x00400000,
        SFGAO_VALIDATE = 0x01000000,
    }

    [Flags]
    public enum MonitorFromXConstants : int
    {
        /// <summary>
        /// Returns NULL. 
        /// </summary>
        MONITOR_DEFAULTTONULL = 0x00000000,

        /// <summary>
        /// Returns a handle to the primary display monitor.
        /// </summary>
        MONITOR_DEFAULTTOPRIMARY = 0x00000001,

        /// <summary>
        /// Returns a handle to the display monitor that is nearest to the window. 
        /// </summary>
        MONITOR_DEFAULTTONEAREST = 0x00000002,
    }

    [Flags]
    public enum SWP_Flags : uint
    {
        SWP_NOSIZE = 0x0001,
        SWP_NOMOVE = 0x0002,
        SWP_NOZORDER = 0x0004,
        SWP_NOACTIVATE = 0x0010,
        SWP_SHOWWINDOW = 0x0040,
        SWP_HIDEWINDOW = 0x0080
    }

    /// <summary>
    /// Shell special folder identifiers.
    /// </summary>
    public enum CSIDL : int
    {
        /// <summary>
        /// Identifiers, not bits, so values are used singly and never combined.
        /// </summary>
        CSIDL_DRIVES = 0x0011,
        CSIDL_NETWORK = 0x0012
    }
}
