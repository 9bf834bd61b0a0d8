namespace Melnoro.UI
{
    using System;
    using System.Runtime.InteropServices;

    /// <summary>
    /// The state of a window's progress indicator on the taskbar.
    /// </summary>
    public enum TaskbarProgressFlag
    {
        NoProgress = 0,
        Indeterminate = 1,
        Normal = 2,
        Error = 4,
        Paused = 8
    }

    /// <summary>
    /// Shows progress on a window's taskbar button through the shell's taskbar list.
    /// </summary>
    public static class TaskbarList
    {
        private static readonly Lazy<ITaskbarList3> mTaskbar = new Lazy<ITaskbarList3>(() =>
        {
            var taskbar = (ITaskbarList3)Activator.CreateInstance(Type.GetTypeFromCLSID(new Guid("56FDF344-FD6D-11d0-958A-006097C9A090")));
            taskbar.HrInit();
            return taskbar;
        });

        public static void SetProgressValue(IntPtr hwnd, ulong completed, ulong total)
        {
            mTaskbar.Value.SetProgressValue(hwnd, completed, total);
        }

        public static void SetProgressState(IntPtr hwnd, TaskbarProgressFlag state)
        {
            mTaskbar.Value.SetProgressState(hwnd, state);
        }

        /// <summary>
        /// The shell interface, its methods in their table order up to those used.
        /// </summary>
        [ComImport]
        [Guid("ea1afb91-9e28-4b86-90e9-9e9f8a5eefaf")]
        [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface ITaskbarList3
        {
            void HrInit();
            void AddTab(IntPtr hwnd);
            void DeleteTab(IntPtr hwnd);
            void ActivateTab(IntPtr hwnd);
            void SetActiveAlt(IntPtr hwnd);
            void MarkFullscreenWindow(IntPtr hwnd, [MarshalAs(UnmanagedType.Bool)] bool fullscreen);
            void SetProgressValue(IntPtr hwnd, ulong completed, ulong total);
            void SetProgressState(IntPtr hwnd, TaskbarProgressFlag state);
        }
    }
}
