namespace Melnoro.UI
{
    using System;
    using System.Windows.Threading;

    public static class DispatcherExtensions
    {
        /// <summary>
        /// Runs the action on the object's UI thread and waits for it; on that thread it runs at
        /// once.
        /// </summary>
        public static void Marshal(this DispatcherObject target, Action action)
        {
            if (target.Dispatcher.CheckAccess())
            {
                action();
            }
            else
            {
                target.Dispatcher.Invoke(action);
            }
        }

        /// <summary>
        /// Posts the action to the object's UI thread and returns at once.
        /// </summary>
        public static void MarshalAsync(this DispatcherObject target, Action action)
        {
            target.Dispatcher.BeginInvoke(action);
        }
    }
}
