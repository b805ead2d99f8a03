/*
 * Checks two ways a view model's property changes can requery another view model's commands. One
 * is making the child with a parent; the other is registering an invalidator through
 * ProxyCommandManager until it is unregistered. InvoiceViewModel supplies the Pay command whose
 * CanExecuteChanged is counted, and InvoiceLineViewModel the Quantity property that changes.
 * Arguments of the wrong kind are expected to throw ArgumentException.
 */
using System;
using ProxyViewModel;
using ProxyViewModel.Commands;
using Xunit;

namespace ViewModelTests
{
    public class InvoiceViewModel
    {
        public void PayCommand() { }
    }

    public class InvoiceLineViewModel
    {
        public virtual int Quantity { get; set; }
    }

    /// <summary>
    /// Tests in the "Requery" collection don't run at the same time, so each requery count is its
    /// own.
    /// </summary>
    [Collection("Requery")]
    public class ParentTests
    {
        [Fact]
        public void ChildChangesRequeryTheParentsCommands()
        {
            var invoice = ProxyViewModelFactory.CreateProxyViewModel<InvoiceViewModel>();
            var line = ProxyViewModelFactory.CreateProxyViewModelWithParentViewModel<InvoiceLineViewModel>(invoice);
            var requeries = 0;
            Proxy.Command(invoice, "Pay").CanExecuteChanged += (s, e) => requeries++;

            // Setting the child's property is expected to requery the parent's commands exactly
            // once.
            line.Quantity = 3;

            Assert.Equal(1, requeries);
        }

        [Fact]
        public void ParentThatDoesNotNotifyIsRefused()
        {
            // A plain object does not notify, and the factory is expected to throw instead of
            // accepting it as a parent.
            Assert.Throws<ArgumentException>(() =>
                ProxyViewModelFactory.CreateProxyViewModelWithParentViewModel<InvoiceLineViewModel>(new object()));
        }
    }

    [Collection("Requery")]
    public class InvalidatorTests
    {
        [Fact]
        public void InvalidatorChangesRequeryTheViewModelsCommandsUntilUnregistered()
        {
            var invoice = ProxyViewModelFactory.CreateProxyViewModel<InvoiceViewModel>();
            var line = ProxyViewModelFactory.CreateProxyViewModel<InvoiceLineViewModel>();
            var requeries = 0;
            Proxy.Command(invoice, "Pay").CanExecuteChanged += (s, e) => requeries++;

            // The first argument is the view model whose changes requery, and the second is the
            // one whose commands requery.
            ProxyCommandManager.RegisterCommandsInvalidator(line, invoice);
            line.Quantity = 1;
            Assert.Equal(1, requeries);

            // After unregistering, the count stays at 1 when Quantity changes again.
            ProxyCommandManager.UnregisterCommandsInvalidator(line, invoice);
            line.Quantity = 2;
            Assert.Equal(1, requeries);
        }

        [Fact]
        public void WrongKindsOfArgumentAreRefused()
        {
            var invoice = ProxyViewModelFactory.CreateProxyViewModel<InvoiceViewModel>();
            var line = ProxyViewModelFactory.CreateProxyViewModel<InvoiceLineViewModel>();

            // A plain object in either place is refused, by Unregister as well as by Register.
            Assert.Throws<ArgumentException>(() => ProxyCommandManager.RegisterCommandsInvalidator(new object(), invoice));
            Assert.Throws<ArgumentException>(() => ProxyCommandManager.RegisterCommandsInvalidator(line, new object()));
            Assert.Throws<ArgumentException>(() => ProxyCommandManager.UnregisterCommandsInvalidator(line, new object()));
        }
    }
}
