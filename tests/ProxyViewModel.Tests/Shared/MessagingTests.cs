/*
 * Checks the two ways messages reach receivers. A registered plain listener is matched by the
 * argument type of its OnViewModelMessageRecieved method. A proxy receives by the selector in its
 * MessageReciever attribute, on a new thread. Each receiver sets a ManualResetEvent, so the test
 * can wait up to ten seconds through Proxy.Arrives.
 */
using System.Threading;
using ProxyViewModel;
using ProxyViewModel.Attributes;
using ProxyViewModel.Messaging;
using Xunit;

namespace ViewModelTests
{
    public class Greeting
    {
        public string Text;
    }

    public class GreetingListener
    {
        public readonly ManualResetEvent Received = new ManualResetEvent(false);
        public Greeting Message;

        /// <summary>
        /// This method has no attribute, and the test expects it to be found by its name and called
        /// with a published Greeting.
        /// </summary>
        public void OnViewModelMessageRecieved(Greeting message)
        {
            Message = message;
            Received.Set();
        }
    }

    public class ShippingViewModel
    {
        public readonly ManualResetEvent Received = new ManualResetEvent(false);
        public int ShippedOrder;

        [MessageReciever(Selector = "shared-order-shipped", OnNewThread = true)]
        public void OnOrderShipped(int orderId)
        {
            ShippedOrder = orderId;
            Received.Set();
        }
    }

    /// <summary>
    /// Shares the "Messaging" collection, so this test doesn't run in parallel with the other
    /// publishes.
    /// </summary>
    [Collection("Messaging")]
    public class MessagingTests
    {
        [Fact]
        public void ListenerReceivesAMessageByItsArgumentTypes()
        {
            var listener = new GreetingListener();
            var greeting = new Greeting { Text = "hello" };
            Messaging.RegisterListener(listener);

            Messaging.Publish(greeting);

            Assert.True(Proxy.Arrives(listener.Received));
            // Same asserts reference identity, so the published object itself must be handed to
            // the listener.
            Assert.Same(greeting, listener.Message);
        }

        [Fact]
        public void ProxyReceivesAMessageBySelectorOnANewThread()
        {
            var shipping = ProxyViewModelFactory.CreateProxyViewModel<ShippingViewModel>();

            // The boxed 42 in the argument array must reach the int parameter.
            Messaging.Publish("shared-order-shipped", new object[] { 42 });

            Assert.True(Proxy.Arrives(shipping.Received));
            Assert.Equal(42, shipping.ShippedOrder);
        }
    }
}
