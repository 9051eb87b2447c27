/*
 * Wraps the user32 and uxtheme window and theme calls, so that each one runs natively and falls
 * back to a WinForms equivalent or a neutral result when the library or entry point is missing.
 * Every public method goes through Call, which catches only DllNotFoundException and
 * EntryPointNotFoundException, so any other exception reaches the caller. The window fallbacks
 * look up the Form behind the handle and return false when the handle belongs to no Form.
 */
namespace Ixdevia.Enterprise.OnlinePatch.NotifierApplication
{
    using System;
    using System.Drawing;
    using System.Runtime.InteropServices;
    using System.Windows.Forms;

    /// <summary>
    /// user32 and uxtheme calls of the popup window. Where those libraries cannot be loaded (Mono
    /// off Windows) the matching WinForms calls stand in, and no theme is reported.
    /// </summary>
    internal static class NativeMethods
    {
        /// <summary>
        /// The SetWindowPos fallback compares hWndInsertAfter with this value, and any other value
        /// clears TopMost.
        /// </summary>
        private const int HwndTopMost = -1;

        /// <summary>
        /// Sequential layout keeps the four ints in their declared order when the struct is
        /// marshalled to DrawThemeBackground.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        public struct RECT
        {
            public int Left;
            public int Top;
            public int Right;
            public int Bottom;

            /// <summary>
            /// Right and Bottom take the far edges, not the width and height, so Rectangle(10, 20,
            /// 100, 50) gives Right 110 and Bottom 70.
            /// </summary>
            public RECT(Rectangle rectangle)
            {
                Left = rectangle.Left;
                Top = rectangle.Top;
                Right = rectangle.Right;
                Bottom = rectangle.Bottom;
            }
        }

        [DllImport("user32.dll", EntryPoint = "ShowWindow")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool ShowWindowNative(IntPtr hWnd, int nCmdShow);

        [DllImport("user32.dll", EntryPoint = "SetWindowPos")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetWindowPosNative(IntPtr hWnd, int hWndInsertAfter, int x, int y, int cx, int cy, int uFlags);

        [DllImport("uxtheme.dll", EntryPoint = "OpenThemeData", CharSet = CharSet.Unicode)]
        private static extern IntPtr OpenThemeDataNative(IntPtr hWnd, string classList);

        [DllImport("uxtheme.dll", EntryPoint = "CloseThemeData")]
        private static extern int CloseThemeDataNative(IntPtr hTheme);

        [DllImport("uxtheme.dll", EntryPoint = "DrawThemeBackground")]
        private static extern int DrawThemeBackgroundNative(IntPtr hTheme, IntPtr hdc, int partId, int stateId, ref RECT rect, ref RECT clipRect);

        [DllImport("uxtheme.dll", EntryPoint = "IsThemeActive")]
        private static extern int IsThemeActiveNative();

        /// <summary>
        /// No failure is cached, so a missing library is tried again on every call before the
        /// fallback runs.
        /// </summary>
        private static T Call<T>(Func<T> native, Func<T> fallback)
        {
            try
            {
                return native();
            }
            catch (DllNotFoundException)
            {
                return fallback();
            }
            catch (EntryPointNotFoundException)
            {
                return fallback();
            }
        }

        public static bool ShowWindow(IntPtr hWnd, int nCmdShow)
        {
            return Call(() => ShowWindowNative(hWnd, nCmdShow), () =>
            {
                var form = Control.FromHandle(hWnd) as Form;
                if (form == null)
                    return false;
                // The fallback ignores nCmdShow and always shows the form.
                form.Visible = true;
                return true;
            });
        }

        public static bool SetWindowPos(IntPtr hWnd, int hWndInsertAfter, int x, int y, int cx, int cy, int uFlags)
        {
            return Call(() => SetWindowPosNative(hWnd, hWndInsertAfter, x, y, cx, cy, uFlags), () =>
            {
                var form = Control.FromHandle(hWnd) as Form;
                if (form == null)
                    return false;
                form.TopMost = hWndInsertAfter == HwndTopMost;
                // cx and cy become the width and height, and uFlags is ignored.
                form.SetBounds(x, y, cx, cy);
                return true;
            });
        }

        public static IntPtr OpenThemeData(IntPtr hWnd, string classList)
        {
            // A zero handle from the fallback tells callers that no theme is available.
            return Call(() => OpenThemeDataNative(hWnd, classList), () => IntPtr.Zero);
        }

        public static int CloseThemeData(IntPtr hTheme)
        {
            return Call(() => CloseThemeDataNative(hTheme), () => 0);
        }

        public static int DrawThemeBackground(IntPtr hTheme, IntPtr hdc, int partId, int stateId, ref RECT rect, ref RECT clipRect)
        {
            // Lambdas cannot capture ref parameters, so copies are passed, and the caller's rect
            // and clipRect are never updated.
            var r = rect;
            var c = clipRect;
            return Call(() => DrawThemeBackgroundNative(hTheme, hdc, partId, stateId, ref r, ref c), () => 0);
        }

        public static int IsThemeActive()
        {
            // The fallback returns 0, which reports that no theme is active.
            return Call(() => IsThemeActiveNative(), () => 0);
        }
    }
}
