/*
 * Holds the WPF edition's test parts. The expected dispatcher is the calling thread's own.
 * CreateAutoViewModel is checked to return a notifying proxy, and a selector receiver taking
 * object is checked to receive a string argument.
 */
using System.Threading;
using System.Windows.Threading;
using ProxyViewModel;
using ProxyViewModel.Attributes;
using ProxyViewModel.Messaging;
using Xunit;

namespace ViewModelTests
{
    internal static class Edition
    {
        /// <summary>
        /// The WPF edition keeps the dispatcher of the thread that made the proxy.
        /// </summary>
        public static Dispatcher ExpectedDispatcher()
        {
            return Dispatcher.CurrentDispatcher;
        }
    }

    public class AuditViewModel
    {
        public readonly ManualResetEvent Received = new ManualResetEvent(false);

        /// <summary>
        /// This receiver takes object for a string argument, and here the selector alone is
        /// expected to route the message to it.
        /// </summary>
        [MessageReciever(Selector = "wpf-audit", OnNewThread = true)]
        public void OnAudit(object entry)
        {
            Received.Set();
        }
    }

    /// <summary>
    /// Shares the "Messaging" collection, so its publish doesn't run at the same time as the
    /// others.
    /// </summary>
    [Collection("Messaging")]
    public class WpfEditionTests
    {
        [Fact]
        public void CreateAutoViewModelMakesANotifyingProxy()
        {
            // "Ann" is passed on to PersonViewModel's only constructor.
            var person = AutoViewModel.AutoViewModel.CreateAutoViewModel<PersonViewModel>("Ann");
            var changes = Proxy.RecordChanges(person);

            person.Name = "Bob";

            Assert.Equal(new[] { "Name" }, changes);
        }

        [Fact]
        public void SelectorAloneMatchesAMessage()
        {
            var audit = ProxyViewModelFactory.CreateProxyViewModel<AuditViewModel>();

            Messaging.Publish("wpf-audit", new object[] { "entry" });

            Assert.True(Proxy.Arrives(audit.Received));
        }
    }
}
