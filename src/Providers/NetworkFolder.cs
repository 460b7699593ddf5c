/*
 * Builds a two-level tree from the Windows networking enumeration in mpr.dll. The parameterless
 * root lists servers as NetworkFolders, and each server lists its shares as plain
 * FileSystemFolders that then browse like local folders. Subfolders makes one EnumerateNetwork
 * call per folder. That call walks the containers it meets recursively, collecting remote names of
 * the wanted display type. m_Server tells the root, which is null, from a server, and chooses both
 * what is listed and what child type is made.
 */
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Cyrofen.Utilities;
using Cyrofen.Utilities.NativeTypes;

namespace Providers
{
    /// <summary>
    /// Virtual root that lists the network's servers, each a NetworkFolder for "\\SERVER" whose
    /// children are its shares. It is read-only, takes no file drops and does not watch for changes.
    /// </summary>
    public class NetworkFolder : FileSystemFolder
    {
        /// <summary>
        /// Values for the enumeration: GLOBALNET scope over the whole network, disk resources only,
        /// the container usage bit, and the server and share display types. The buffer size is in
        /// bytes per WNetEnumResource call.
        /// </summary>
        private const int RESOURCE_GLOBALNET = 0x00000002;
        private const int RESOURCETYPE_DISK = 0x00000001;
        private const int RESOURCEUSAGE_CONTAINER = 0x00000002;
        private const int RESOURCEDISPLAYTYPE_SERVER = 0x00000002;
        private const int RESOURCEDISPLAYTYPE_SHARE = 0x00000003;
        private const int kEnumBufferSize = 16384;

        /// <summary>
        /// A class rather than a struct so a null reference can be passed to WNetOpenEnum to mean
        /// the network root. Its Unicode sequential layout matches the native wide NETRESOURCE.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class NETRESOURCE
        {
            public int dwScope;
            public int dwType;
            public int dwDisplayType;
            public int dwUsage;
            public string lpLocalName;
            public string lpRemoteName;
            public string lpComment;
            public string lpProvider;
        }

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetOpenEnum(int dwScope, int dwType, int dwUsage, NETRESOURCE lpNetResource, out IntPtr lphEnum);

        [DllImport("mpr.dll", CharSet = CharSet.Unicode)]
        private static extern int WNetEnumResource(IntPtr hEnum, ref int lpcCount, IntPtr lpBuffer, ref int lpBufferSize);

        [DllImport("mpr.dll")]
        private static extern int WNetCloseEnum(IntPtr hEnum);

        // Null for the network root, else the server's resource.
        private NETRESOURCE m_Server = null;

        #region Constructor
        /// <summary>
        /// The root's path is a fixed marker rather than a real folder; Title is overridden so it
        /// never shows.
        /// </summary>
        public NetworkFolder()
            : base("CONNECT_VIRTUAL_PATH_NETWORK")
        {
        }

        private NetworkFolder(string server)
            : base(server)
        {
            // Only container usage and the remote name, such as "\\SERVER", are filled in; that is
            // enough for WNetOpenEnum to start below the server.
            m_Server = new NETRESOURCE() { dwUsage = RESOURCEUSAGE_CONTAINER, lpRemoteName = server };
        }

        #endregion

        #region Properties
        public override string Title
        {
            get
            {
                // The root takes the shell's name for the network folder, or null if the shell
                // call fails. A server keeps the base title, so "\\SERVER" shows as "SERVER".
                return m_Server == null ? ShellUtils.GetFolderName(CSIDL.CSIDL_NETWORK) : base.Title;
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
                // Always true, so a view can offer to expand the folder without enumerating the
                // network first.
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
        /// The root's servers, or a server's shares, read on the first access. A failed listing
        /// leaves the list as far as it got.
        /// </summary>
        public override SearchList<ISearchFolder> Subfolders
        {
            get
            {
                if (!AreChildrenLoaded)
                {
                    try
                    {
                        List<string> names = new List<string>();
                        // The root collects servers and a server collects its shares.
                        EnumerateNetwork(m_Server, m_Server == null ? RESOURCEDISPLAYTYPE_SERVER : RESOURCEDISPLAYTYPE_SHARE, names);
                        foreach (string name in names)
                        {
                            // Share names arrive as full paths such as "\\SERVER\share". The
                            // children are kept in enumeration order and are not sorted as local
                            // subfolders are.
                            m_subFolders.Add(m_Server == null ? new NetworkFolder(name) : new FileSystemFolder(name));
                        }
                    }
                    catch (Exception) { }
                    // Set even after a failure, so the network is not asked again until
                    // RefreshSubFolders clears the list.
                    AreChildrenLoaded = true;
                }
                return m_subFolders;
            }
        }

        public override object Icon
        {
            get
            {
                // Each access asks the shell again; a failed index of -1 makes GetFolderIcon
                // return null.
                int iconIndex = Cyrofen.Utilities.ShellUtils.GetFolderIconIndex(CSIDL.CSIDL_NETWORK);
                return Cyrofen.Utilities.ShellUtils.GetFolderIcon(iconIndex, SHIL.SHIL_SMALL);
            }
        }

        #endregion

        /// <summary>
        /// Adds the remote names of the resources of the display type below the container (the
        /// whole network for null), looking into the containers in between.
        /// </summary>
        private static void EnumerateNetwork(NETRESOURCE container, int displayType, List<string> names)
        {
            IntPtr hEnum;
            // Usage 0 asks for every kind of resource, containers included. If the enumeration
            // cannot be opened, nothing is added.
            if (WNetOpenEnum(RESOURCE_GLOBALNET, RESOURCETYPE_DISK, 0, container, out hEnum) != 0)
                return;

            // One buffer is reused for every batch, and the finally block frees it and closes the
            // handle on every path out.
            IntPtr buffer = Marshal.AllocHGlobal(kEnumBufferSize);
            try
            {
                while (true)
                {
                    // A count of -1 asks for as many entries as fit; size gives the buffer size in
                    // bytes and is reset before each call.
                    int count = -1;
                    int size = kEnumBufferSize;
                    // Anything but success, ERROR_NO_MORE_ITEMS included, ends the listing.
                    if (WNetEnumResource(hEnum, ref count, buffer, ref size) != 0)
                        break;

                    for (int i = 0; i < count; i++)
                    {
                        // Entries lie back to back at the start of the buffer. Each is copied out,
                        // strings included, before the next WNetEnumResource call overwrites the
                        // buffer.
                        NETRESOURCE resource = (NETRESOURCE)Marshal.PtrToStructure(buffer + i * Marshal.SizeOf(typeof(NETRESOURCE)), typeof(NETRESOURCE));
                        if (resource.dwDisplayType == displayType)
                        {
                            names.Add(resource.lpRemoteName);
                        }
                        else if ((resource.dwUsage & RESOURCEUSAGE_CONTAINER) != 0)
                        {
                            // A container of another display type, such as a domain holding
                            // servers, is searched with its own handle and buffer, and its matches
                            // go into the same list.
                            EnumerateNetwork(resource, displayType, names);
                        }
                    }
                }
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
                WNetCloseEnum(hEnum);
            }
        }
    }
}
