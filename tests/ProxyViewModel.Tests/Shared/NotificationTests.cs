/*
 * Checks when a proxy raises PropertyChanged and through which method. PersonViewModel covers
 * constructor arguments passed through the factory, value comparison for decimal and DateTime?,
 * and a NotifyPredicate method that can hold a notice back. The other models cover using the
 * class's own RaisePropertyChanged, using a method marked RaisePropertyChangedMethod, and refusing
 * a class with two marked methods. Proxy.RecordChanges subscribes before the sets, so it records
 * every notice.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using ProxyViewModel;
using ProxyViewModel.Attributes;
using Xunit;

namespace ViewModelTests
{
    public class PersonViewModel
    {
        /// <summary>
        /// There is no parameterless constructor, so the factory must be given "Ann" to build the
        /// proxy.
        /// </summary>
        public PersonViewModel(string name)
        {
            Name = name;
        }

        public virtual string Name { get; set; }
        public virtual decimal Salary { get; set; }
        public virtual int Age { get; set; }
        public virtual DateTime? Born { get; set; }

        /// <summary>
        /// This method is paired with Age by name. It returns false for a smaller value, as from 40
        /// to 30, which holds the notice back while the value is still stored.
        /// </summary>
        public bool NotifyPredicateAge(int newValue, int oldValue)
        {
            return newValue > oldValue;
        }
    }

    public class SelfNotifyingViewModel : INotifyPropertyChanged
    {
        public readonly List<string> Raised = new List<string>();
        public event PropertyChangedEventHandler PropertyChanged;
        public virtual string Title { get; set; }

        public void RaisePropertyChanged(string propertyName)
        {
            Raised.Add(propertyName);
            // It also raises the event that RecordChanges hears, so both lists get "Title".
            PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
        }
    }

    public class MarkedRaiseViewModel
    {
        public readonly List<string> Raised = new List<string>();
        public virtual string Title { get; set; }

        /// <summary>
        /// The class does not declare INotifyPropertyChanged, and the proxy is expected to call
        /// this marked method when a property changes.
        /// </summary>
        [RaisePropertyChangedMethod]
        protected void Changed(string propertyName)
        {
            Raised.Add(propertyName);
        }
    }

    public class TwoMarkedRaiseViewModel
    {
        public virtual string Title { get; set; }

        [RaisePropertyChangedMethod]
        protected void Changed(string propertyName) { }

        /// <summary>
        /// A second marked method leaves the choice open, and the factory is expected to refuse the
        /// class with an exception.
        /// </summary>
        [RaisePropertyChangedMethod]
        protected void AlsoChanged(string propertyName) { }
    }

    public class NotificationTests
    {
        [Fact]
        public void ProxyTakesConstructorArgumentsAndNotifiesOnlyOnChange()
        {
            var person = ProxyViewModelFactory.CreateProxyViewModel<PersonViewModel>("Ann");
            var changes = Proxy.RecordChanges(person);

            person.Name = "Bob";
            // Setting the same value again is expected to raise nothing, so only one "Name" is
            // recorded.
            person.Name = "Bob";

            Assert.Equal("Bob", person.Name);
            Assert.Equal(new[] { "Name" }, changes);
        }

        [Fact]
        public void StructsAreComparedByValue()
        {
            var person = ProxyViewModelFactory.CreateProxyViewModel<PersonViewModel>("Ann");
            var changes = Proxy.RecordChanges(person);

            person.Salary = 1.0m;
            // 1.0m and 1.00m are equal by Equals though their scale differs, so only the first
            // Salary set notifies; the two equal DateTime? sets likewise notify once.
            person.Salary = 1.00m;
            person.Born = new DateTime(1990, 5, 1);
            person.Born = new DateTime(1990, 5, 1);

            Assert.Equal(new DateTime(1990, 5, 1), person.Born);
            Assert.Equal(new[] { "Salary", "Born" }, changes);
        }

        [Fact]
        public void NotifyPredicateSayingFalseStoresTheValueWithoutNotifying()
        {
            var person = ProxyViewModelFactory.CreateProxyViewModel<PersonViewModel>("Ann");
            // Age is set before recording starts, so only the change from 40 to 30 is watched.
            person.Age = 40;
            var changes = Proxy.RecordChanges(person);

            person.Age = 30;

            Assert.Equal(30, person.Age);
            Assert.Empty(changes);
        }

        [Fact]
        public void OwnRaisePropertyChangedMethodIsUsed()
        {
            var model = ProxyViewModelFactory.CreateProxyViewModel<SelfNotifyingViewModel>();
            var changes = Proxy.RecordChanges(model);

            model.Title = "Report";

            Assert.Equal(new[] { "Title" }, model.Raised);
            Assert.Equal(new[] { "Title" }, changes);
        }

        [Fact]
        public void MarkedRaiseMethodIsUsedAndTwoAreRefused()
        {
            var model = ProxyViewModelFactory.CreateProxyViewModel<MarkedRaiseViewModel>();

            model.Title = "Report";

            Assert.Equal(new[] { "Title" }, model.Raised);
            Assert.Throws<Exception>(() => ProxyViewModelFactory.CreateProxyViewModel<TwoMarkedRaiseViewModel>());
        }
    }
}
