using System.Windows.Threading;

namespace ProxyViewModel
{
    /// <summary>
    /// Used by the message reciever to determine if the view model can execute message reciever handler on current thread
    /// </summary>
    public interface IDispatcherContainer
    {
        /// <summary>
        /// Dispatcheer to dispatch calls to
        /// </summary>
        Dispatcher Dispatcher { get; }
    }
}
