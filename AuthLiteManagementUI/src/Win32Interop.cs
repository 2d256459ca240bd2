using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace AuthLiteManagementUI {
    /// <summary>
    /// Calls into the Windows common controls for what WinForms does not expose.
    /// </summary>
    static class Win32Interop {
        const int LVM_GETHEADER = 0x101F;
        const int HDM_GETITEM = 0x120B;
        const int HDM_SETITEM = 0x120C;
        const int HDI_FORMAT = 0x4;
        const int HDF_SORTDOWN = 0x200;
        const int HDF_SORTUP = 0x400;

        [StructLayout(LayoutKind.Sequential)]
        struct HDITEM {
            public int mask;
            public int cxy;
            public IntPtr pszText;
            public IntPtr hbm;
            public int cchTextMax;
            public int fmt;
            public IntPtr lParam;
            public int iImage;
            public int iOrder;
        }

        [DllImport("user32.dll")]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        static extern IntPtr SendMessage(IntPtr hWnd, int msg, IntPtr wParam, ref HDITEM lParam);

        /// <summary>
        /// Shows the sort arrow for <paramref name="order"/> on the given column's header and
        /// clears it from the others.  Where the platform has no list-view header messages (Mono
        /// outside Windows) it does nothing.
        /// </summary>
        public static void SetSortIcon(ListView listView, int column, SortOrder order) {
            if (Environment.OSVersion.Platform != PlatformID.Win32NT) {
                return;
            }
            IntPtr header = SendMessage(listView.Handle, LVM_GETHEADER, IntPtr.Zero, IntPtr.Zero);
            for (int i = 0; i < listView.Columns.Count; i++) {
                HDITEM item = new HDITEM();
                item.mask = HDI_FORMAT;
                SendMessage(header, HDM_GETITEM, (IntPtr)i, ref item);
                item.fmt &= ~(HDF_SORTUP | HDF_SORTDOWN);
                if (i == column && order == SortOrder.Ascending) {
                    item.fmt |= HDF_SORTUP;
                } else if (i == column && order == SortOrder.Descending) {
                    item.fmt |= HDF_SORTDOWN;
                }
                SendMessage(header, HDM_SETITEM, (IntPtr)i, ref item);
            }
        }
    }
}
