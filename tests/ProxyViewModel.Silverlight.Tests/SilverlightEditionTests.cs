/*
 * Holds the Silverlight edition's test parts. The expected dispatcher is read from the deployment.
 * AuditViewModel puts two receivers on one selector, each setting its own event, so the test can
 * see that a published string reaches only the receiver whose parameter type matches it.
 */
using System;
using System.Threading;
using System.Windows;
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
        /// The Silverlight edition keeps the deployment's dispatcher, whoever made the proxy.
        /// </summary>
        public static Dispatcher ExpectedDispatcher()
        {
            return Deployment.Current.Dispatcher;
        }
    }

    public class AuditViewModel
    {
        public readonly ManualResetEvent ReceivedObject = new ManualResetEvent(false);
        public readonly ManualResetEvent ReceivedText = new ManualResetEvent(false);

        /// <summary>
        /// This receiver uses the same selector as OnAuditText but takes object, and the test
        /// expects it not to run for a string argument.
        /// </summary>
        [MessageReciever(Selector = "silverlight-audit", OnNewThread = true)]
        public void OnAudit(object entry)
        {
            ReceivedObject.Set();
        }

        [MessageReciever(Selector = "silverlight-audit", OnNewThread = true)]
        public void OnAuditText(string entry)
        {
            ReceivedText.Set();
        }
    }

    /// <summary>
    /// Tests in the "Messaging" collection are not run in parallel with each other, so their
    /// publishes don't overlap.
    /// </summary>
    [Collection("Messaging")]
    public class SilverlightEditionTests
    {
        [Fact]
        public void SelectorMessageNeedsMatchingArgumentTypesToo()
        {
            var audit = ProxyViewModelFactory.CreateProxyViewModel<AuditViewModel>();

            Messaging.Publish("silverlight-audit", new object[] { "entry" });

            Assert.True(Proxy.Arrives(audit.ReceivedText));
            // The check that nothing arrives waits only half a second, where deliveries that
            // should arrive get Arrives' ten seconds.
            Assert.False(audit.ReceivedObject.WaitOne(TimeSpan.FromMilliseconds(500)));
        }
    }
}
