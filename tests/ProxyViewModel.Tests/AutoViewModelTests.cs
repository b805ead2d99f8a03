/*
 * Tests the AutoViewModel parts directly: ProxyCommand built over a plain object and a method
 * name, and ReflectionHelper raising PropertyChanged by reflection. CalculatorViewModel supplies
 * command methods with int and object parameters, plus a predicate paired by its CanExecute
 * prefix. The tests pass strings such as "5" and expect them converted to int. Failures are
 * expected as ApplicationException, and a missing event as InvalidOperationException.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows.Input;
using AutoViewModel.Commands;
using Xunit;

namespace ViewModelTests
{
    public class CalculatorViewModel
    {
        public int Total;
        public object Last;

        public void AddCommand(int amount)
        {
            Total += amount;
        }

        /// <summary>
        /// This is the predicate for AddCommand: an amount of 0 gives false and 5 gives true.
        /// </summary>
        public bool CanExecuteAddCommand(int amount)
        {
            return amount > 0;
        }

        /// <summary>
        /// Dividing by zero throws inside the invoked method, and FailedCallIsWrapped expects that
        /// error to come back wrapped.
        /// </summary>
        public void DivideCommand(int divisor)
        {
            Total /= divisor;
        }

        /// <summary>
        /// The parameter is object, so a string argument is expected to arrive unchanged.
        /// </summary>
        public void RememberCommand(object value)
        {
            Last = value;
        }
    }

    /// <summary>
    /// The predicate takes string while the command takes int, and ProxyCommand's constructor is
    /// expected to refuse this pair.
    /// </summary>
    public class MismatchedCalculatorViewModel
    {
        public void AddCommand(int amount) { }

        public bool CanExecuteAddCommand(string amount)
        {
            return true;
        }
    }

    /// <summary>
    /// The class declares PropertyChanged but never raises it, so only ReflectionHelper can.
    /// </summary>
    public class Thermometer : INotifyPropertyChanged
    {
        public event PropertyChangedEventHandler PropertyChanged;
    }

    /// <summary>
    /// Tests in the "Requery" collection run one after another, because they count raises caused by
    /// a static requery event.
    /// </summary>
    [Collection("Requery")]
    public class AutoViewModelTests
    {
        [Fact]
        public void ProxyCommandConvertsTheParameterAndAsksItsPredicate()
        {
            var calculator = new CalculatorViewModel();
            var add = new ProxyCommand(calculator, "AddCommand");

            // The string "0" is converted to int and makes the predicate false, while "5" makes it
            // true.
            Assert.False(add.CanExecute("0"));
            Assert.True(add.CanExecute("5"));
            add.Execute("5");
            new ProxyCommand(calculator, "RememberCommand").Execute("note");

            Assert.Equal(5, calculator.Total);
            Assert.Equal("note", calculator.Last);
        }

        [Fact]
        public void RequeryRaisesCanExecuteChanged()
        {
            var add = new ProxyCommand(new CalculatorViewModel(), "AddCommand");
            var raised = 0;
            add.CanExecuteChanged += (s, e) => raised++;

            CommandManager.InvalidateRequerySuggested();

            // The count is exactly one because InvalidateRequerySuggested calls its handlers at
            // once, with no waiting.
            Assert.Equal(1, raised);
        }

        [Fact]
        public void PredicateOfAnotherSignatureIsRefused()
        {
            Assert.Throws<ApplicationException>(() => new ProxyCommand(new MismatchedCalculatorViewModel(), "AddCommand"));
        }

        [Fact]
        public void FailedCallIsWrapped()
        {
            var divide = new ProxyCommand(new CalculatorViewModel(), "DivideCommand");

            var error = Assert.Throws<ApplicationException>(() => divide.Execute("0"));

            // The inner exception is the TargetInvocationException from the reflective call, which
            // wraps the divide error.
            Assert.IsType<TargetInvocationException>(error.InnerException);
        }

        [Fact]
        public void RaisePropertyChangedEventRaisesTheObjectsEvent()
        {
            var thermometer = new Thermometer();
            string raised = null;
            thermometer.PropertyChanged += (s, e) => raised = e.PropertyName;

            AutoViewModel.ReflectionHelper.RaisePropertyChangedEvent("Degrees", thermometer);

            Assert.Equal("Degrees", raised);
        }

        [Fact]
        public void RaisePropertyChangedEventWithNoListenerDoesNothing()
        {
            // No handler is attached, so the test passes as long as nothing throws.
            AutoViewModel.ReflectionHelper.RaisePropertyChangedEvent("Degrees", new Thermometer());
        }

        [Fact]
        public void RaisePropertyChangedEventNeedsAnEvent()
        {
            // A plain object has no PropertyChanged event to raise.
            Assert.Throws<InvalidOperationException>(() => AutoViewModel.ReflectionHelper.RaisePropertyChangedEvent("Degrees", new object()));
        }
    }
}
