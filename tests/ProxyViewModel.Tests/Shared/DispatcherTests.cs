/*
 * Checks that a proxy keeps the dispatcher its edition chooses. The proxy is made on a new thread,
 * and both its Dispatcher and Edition.ExpectedDispatcher are read on that same thread, so each
 * edition's rule can be compared there.
 */
using System.Threading;
using System.Windows.Threading;
using ProxyViewModel;
using Xunit;

namespace ViewModelTests
{
    public class ClockViewModel
    {
        public virtual int Ticks { get; set; }
    }

    public class DispatcherTests
    {
        [Fact]
        public void ProxyHoldsTheDispatcherOfItsEdition()
        {
            Dispatcher expected = null, actual = null;
            var maker = new Thread(() =>
            {
                var clock = ProxyViewModelFactory.CreateProxyViewModel<ClockViewModel>();
                actual = ((IDispatcherContainer)clock).Dispatcher;
                expected = Edition.ExpectedDispatcher();
            });

            maker.Start();

            // Join has a ten-second limit, so a hung thread fails the test instead of blocking it.
            Assert.True(maker.Join(10000));
            Assert.NotNull(actual);
            Assert.Same(expected, actual);
        }
    }
}
