/*
 * Checks how a proxy turns methods ending in Command into ICommand properties named without the
 * suffix, and how setting its properties requeries those commands. OrderViewModel gives a command
 * with a paired predicate, one with no parameters, and an int-returning CountCommand that is
 * expected to get no property. The tests reach commands through Proxy.Command, which reads the
 * property by reflection, and count requeries through CanExecuteChanged.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ProxyViewModel;
using ProxyViewModel.Attributes;
using ProxyViewModel.Commands;
using Xunit;

namespace ViewModelTests
{
    public class OrderViewModel
    {
        /// <summary>
        /// Records each amount AddCommand ran with, so a test can see that the call went through.
        /// </summary>
        public readonly List<int> Added = new List<int>();
        public virtual string Note { get; set; }

        /// <summary>
        /// This marker keeps a set of Draft from requerying commands, unlike a set of Note.
        /// </summary>
        [DonotInvalidateCommands]
        public virtual string Draft { get; set; }

        public void AddCommand(int amount)
        {
            Added.Add(amount);
        }

        public bool CanExecuteAddCommand(int amount)
        {
            return amount > 0;
        }

        public void ClearCommand() { }

        /// <summary>
        /// This method returns a value and is expected to get no Count command, so only Add and
        /// Clear are counted.
        /// </summary>
        public int CountCommand()
        {
            return Added.Count;
        }
    }

    public class MismatchedPredicateViewModel
    {
        public void SaveCommand(int id) { }

        /// <summary>
        /// The predicate takes string against the command's int. Through the proxy, the refusal is
        /// expected only when CanExecute is called, not when the proxy is made.
        /// </summary>
        public bool CanExecuteSaveCommand(string id)
        {
            return true;
        }
    }

    public class DeletingViewModel
    {
        public void DeleteCommand(string id)
        {
            // Throwing on null makes Execute(null) fail inside the invoked method.
            if (id == null)
                throw new ArgumentNullException("id");
        }
    }

    /// <summary>
    /// This collection keeps requery-counting tests from running at the same time.
    /// </summary>
    [Collection("Requery")]
    public class CommandTests
    {
        [Fact]
        public void CommandMethodsBecomeCommandsWithTheirPredicates()
        {
            var order = ProxyViewModelFactory.CreateProxyViewModel<OrderViewModel>();
            var add = Proxy.Command(order, "Add");

            Assert.False(add.CanExecute(0));
            Assert.True(add.CanExecute(5));
            add.Execute(5);

            Assert.Equal(new[] { 5 }, order.Added);
            // The count is two, Add and Clear, because CountCommand is left out.
            Assert.Equal(2, ((IProxyCommandsContainer)order).Commands.Count);
            Assert.Contains(add, ((IProxyCommandsContainer)order).Commands);
            Assert.NotNull(Proxy.Command(order, "Clear"));
            Assert.Null(order.GetType().GetProperty("Count"));
        }

        [Fact]
        public void SettingAPropertyRequeriesCommandsUnlessMarked()
        {
            var order = ProxyViewModelFactory.CreateProxyViewModel<OrderViewModel>();
            var requeries = 0;
            Proxy.Command(order, "Add").CanExecuteChanged += (s, e) => requeries++;

            // Draft carries DonotInvalidateCommands, so the count stays at 0; setting Note then
            // raises it to 1.
            order.Draft = "draft";
            Assert.Equal(0, requeries);

            order.Note = "note";
            Assert.Equal(1, requeries);
        }

        [Fact]
        public void PredicateOfAnotherSignatureIsRefused()
        {
            var model = ProxyViewModelFactory.CreateProxyViewModel<MismatchedPredicateViewModel>();

            Assert.Throws<Exception>(() => Proxy.Command(model, "Save").CanExecute(1));
        }

        [Fact]
        public void FailedCallWithNullParameterIsWrapped()
        {
            var model = ProxyViewModelFactory.CreateProxyViewModel<DeletingViewModel>();

            var error = Assert.Throws<Exception>(() => Proxy.Command(model, "Delete").Execute(null));

            // The whole message text is compared, so any change to its wording breaks this test.
            Assert.Equal("Colud not invoke DeleteCommand method with parameter of type null. See inner exception", error.Message);
            Assert.IsType<TargetInvocationException>(error.InnerException);
        }
    }
}
