using System.Windows.Threading;

namespace ProxyViewModel
{
    /// <summary>
    /// An interface to denote that message recevier methods not marked with OnNewThread = true are run 
    /// using the UI thread Dispatcher of the view model
    /// </summary>
    public interface IDispatcherContainer
    {
        /// <summary>
        /// The dispatcher
        /// </summary>
        Dispatcher Dispatcher { get; }
    }
}
