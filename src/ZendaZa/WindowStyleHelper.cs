/*
 * Wraps GetWindowLong and SetWindowLong and uses them to turn a window into a borderless tool
 * window; Form1's constructor applies this to its own handle.
 */
using System;
using System.Runtime.InteropServices;

namespace ZendaZa
{
    public class WindowStyleHelper
    {
        [DllImport("user32.dll", EntryPoint = "SetWindowLong", SetLastError = true)]
        public static extern int SetWindowLong(IntPtr hWnd, int nIndex, IntPtr dwNewLong);

        [DllImport("user32.dll", EntryPoint = "GetWindowLong")]
        public static extern IntPtr GetWindowLong(IntPtr hWnd, int nIndex);


        [Flags()]
        public enum ExtendedWindowStyles
        {

            WS_SYSMENU = 0x00080000,
            /// <summary>
            /// Negative because this bit is the sign bit of a 32-bit int; the enum mixes plain and
            /// extended style bits.
            /// </summary>
            WS_POPUP = -0x80000000,
            WS_EX_TOOLWINDOW = 0x00000080,
            WS_EX_APPWINDOW = 0x00040000,
            WS_EX_NOACTIVATE = 0x08000000,
            WS_EX_NOPARENTNOTIFY = 0x00000004

        }

        public enum GetWindowLongFields
        {
            GWL_STYLE = (-16),
            GWL_EXSTYLE = (-20),
            GWLP_HINSTANCE = (-6),
            GWLP_HWNDPARENT = (-8),
            GWLP_USERDATA = (-21),
            GWLP_WNDPROC = (-4)
        }



        /// <summary>
        /// Read-modify-write keeps every other bit: the style loses WS_SYSMENU and gains WS_POPUP,
        /// and the extended style trades WS_EX_APPWINDOW for WS_EX_TOOLWINDOW, which also keeps the
        /// window out of the taskbar. Exceptions are swallowed.
        /// </summary>
        internal static void SetExPopupStyle(IntPtr handle)
        {
            try
            {

                //Remove the title bar:
                int currentStyle = (int)GetWindowLong(handle, (int)GetWindowLongFields.GWL_STYLE);

                currentStyle &= ~(int)ExtendedWindowStyles.WS_SYSMENU;
                currentStyle |= (int)ExtendedWindowStyles.WS_POPUP;

                SetWindowLong(handle, (int)GetWindowLongFields.GWL_STYLE,
                    (IntPtr)currentStyle);

                //Change extended window style so it doesn't appear in the alt-tab menu:
                int currentExStyle = (int)GetWindowLong(handle, (int)GetWindowLongFields.GWL_EXSTYLE);

                currentExStyle &= ~(int)ExtendedWindowStyles.WS_EX_APPWINDOW;
                currentExStyle |= (int)ExtendedWindowStyles.WS_EX_TOOLWINDOW;

                SetWindowLong(handle, (int)GetWindowLongFields.GWL_EXSTYLE,
                    (IntPtr)currentExStyle);
            }
            catch
            {
            }
        }

    }
}
