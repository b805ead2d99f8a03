// Stand-in for WPF's PresentationCore, which Mono lacks: it holds only what ProxyCommand calls,
// and the call that asks every command to requery.
using System;

namespace System.Windows.Input
{
    /// <summary>
    /// Stand-in for WPF's CommandManager: the event that the commands subscribe to, and the call
    /// that raises it.
    /// </summary>
    public static class CommandManager
    {
        public static event EventHandler RequerySuggested;

        /// <summary>
        /// Raises RequerySuggested at once, where WPF raises it later on the dispatcher.
        /// </summary>
        public static void InvalidateRequerySuggested()
        {
            var handler = RequerySuggested;
            if (handler != null)
                handler(null, EventArgs.Empty);
        }
    }
}
