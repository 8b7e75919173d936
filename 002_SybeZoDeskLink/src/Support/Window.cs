/*
 * Wraps user32 calls to find a top-level window by class name or title, test whether a handle
 * still names a live window, and replace that window's text.
 */
using System;
using System.Runtime.InteropServices;

namespace SybeZo.DeskLink.Support
{
    /// <summary>
    /// Finds a top-level window and sets its text through user32.
    /// </summary>
    static class Window
    {
        [DllImport("user32", CharSet = CharSet.Auto, SetLastError = true)]
        private static extern IntPtr FindWindow(string lpClassName, string lpWindowName);

        [DllImport("user32")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool IsWindow(IntPtr hWnd);

        /// <summary>
        /// EntryPoint binds this private name to the SetWindowText export so the public wrapper can
        /// keep that name.
        /// </summary>
        [DllImport("user32", EntryPoint = "SetWindowText", CharSet = CharSet.Auto, SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool SetWindowTextNative(IntPtr hWnd, string lpString);

        public static bool WindowExists(IntPtr handle)
        {
            // A zero handle is refused here without a native call.
            return handle != IntPtr.Zero && IsWindow(handle);
        }

        public static IntPtr GetWindowHandle(string className, string windowName)
        {
            return FindWindow(className, windowName);
        }

        public static bool SetWindowText(IntPtr handle, string text)
        {
            return SetWindowTextNative(handle, text);
        }
    }
}
