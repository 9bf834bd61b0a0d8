namespace Melnoro.UI
{
    using System;
    using System.Runtime.InteropServices;
    using System.Windows;
    using System.Windows.Interop;

    /// <summary>
    /// A window message registered with Windows by name, so that every process using the same name
    /// gets the same message. A window hooked by RegisterHandler runs the handler when the message
    /// reaches it.
    /// </summary>
    public sealed class RegisteredWindowMessage
    {
        private static readonly IntPtr HWND_BROADCAST = new IntPtr(0xffff);

        private readonly Action mHandler;

        public RegisteredWindowMessage(string name, Action handler)
        {
            Message = RegisterWindowMessage(name);
            mHandler = handler;
        }

        public int Message { get; }

        /// <summary>
        /// Hooks the window so that the message runs the handler.
        /// </summary>
        public void RegisterHandler(Window window)
        {
            IntPtr handle = new WindowInteropHelper(window).EnsureHandle();
            HwndSource.FromHwnd(handle).AddHook(WindowProc);
        }

        /// <summary>
        /// Posts the message to every top-level window.
        /// </summary>
        public void BroadcastMessage(IntPtr wParam, IntPtr lParam)
        {
            PostMessage(HWND_BROADCAST, Message, wParam, lParam);
        }

        private IntPtr WindowProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if (msg == Message)
            {
                mHandler();
                handled = true;
            }

            return IntPtr.Zero;
        }

        [DllImport("user32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int RegisterWindowMessage(string name);

        [DllImport("user32.dll", SetLastError = true)]
        private static extern bool PostMessage(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam);
    }
}
