// Stand-in for WPF's PresentationCore, which Mono lacks: it holds only what ProxyCommand calls.
using System;

namespace System.Windows.Input
{
    /// <summary>
    /// Stand-in for WPF's CommandManager: only the event that ProxyCommand subscribes to. Nothing
    /// here raises it.
    /// </summary>
    public static class CommandManager
    {
        public static event EventHandler RequerySuggested;
    }
}
