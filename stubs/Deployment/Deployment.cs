// Stand-in for Silverlight's System.Windows.Deployment, which neither .NET Framework nor Mono has:
// it holds only what the Silverlight edition's DispatcherEmitor calls.
using System.Windows.Threading;

namespace System.Windows
{
    /// <summary>
    /// The application's one deployment. Its Dispatcher is the one of the thread that first asks
    /// for Current, as the UI thread is the first to do so in a Silverlight application.
    /// </summary>
    public sealed class Deployment
    {
        private static readonly Lazy<Deployment> _current = new Lazy<Deployment>(() => new Deployment());
        private readonly Dispatcher _dispatcher = Dispatcher.CurrentDispatcher;

        public static Deployment Current
        {
            get { return _current.Value; }
        }

        public Dispatcher Dispatcher
        {
            get { return _dispatcher; }
        }
    }
}
