/*
 * Shows a proxy view model end to end. Main builds a proxy of ContactViewModel, listens to its
 * PropertyChanged, sets Name, and then reads the Greet command the proxy adds and runs it. It then
 * sets Email to an invalid address and to a valid one, printing what was stored and the validation
 * messages each time. Finally it publishes a "greeting" message and waits up to ten seconds on
 * Greeted, which OnGreeting sets from another thread.
 */
using System;
using System.ComponentModel;
using System.Threading;
using System.Windows.Input;
using ProxyViewModel;
using ProxyViewModel.Attributes;
using ProxyViewModel.Messaging;

namespace Example
{
    public class ContactViewModel
    {
        /// <summary>
        /// OnGreeting sets this event, so Main can wait for a delivery that happens on another
        /// thread.
        /// </summary>
        public readonly ManualResetEvent Greeted = new ManualResetEvent(false);

        public virtual string Name { get; set; }

        [EmailValidator]
        public virtual string Email { get; set; }

        public void GreetCommand()
        {
            Console.WriteLine("Command ran: hello, {0}", Name);
        }

        /// <summary>
        /// This method is paired with GreetCommand by name, so Greet can execute only while Name is
        /// neither null nor empty.
        /// </summary>
        public bool CanExecuteGreetCommand()
        {
            return !string.IsNullOrEmpty(Name);
        }

        [MessageReciever(Selector = "greeting", OnNewThread = true)]
        public void OnGreeting(string text)
        {
            Console.WriteLine("Message received on a pool thread: {0}", text);
            Greeted.Set();
        }
    }

    public static class Program
    {
        public static void Main()
        {
            var contact = ProxyViewModelFactory.CreateProxyViewModel<ContactViewModel>();
            ((INotifyPropertyChanged)contact).PropertyChanged += (s, e) => Console.WriteLine("PropertyChanged: {0}", e.PropertyName);

            contact.Name = "Ann";

            // Greet is not declared on ContactViewModel, so it has to be read by reflection from
            // the proxy's runtime type.
            var greet = (ICommand)contact.GetType().GetProperty("Greet").GetValue(contact, null);
            Console.WriteLine("Greet.CanExecute: {0}", greet.CanExecute(null));
            greet.Execute(null);

            var validatable = (IValidatableViewModel)contact;
            foreach (var email in new[] { "ann-at-example", "ann@example.com" })
            {
                contact.Email = email;
                // An invalid address is expected to leave Email unset, so ?? prints "nothing" in
                // place of null.
                Console.WriteLine("Email set to {0}: stored {1}, view model valid {2}", email, contact.Email ?? "nothing", validatable.IsViewModelValid);
                foreach (var message in validatable.ValidationMessages)
                    Console.WriteLine("  {0}: {1}", message.PropertyName, message.Message);
            }

            Messaging.Publish("greeting", new object[] { "hello from the publisher" });
            // WaitOne returns false after ten seconds if the message never arrived, which picks
            // the second text.
            Console.WriteLine(contact.Greeted.WaitOne(TimeSpan.FromSeconds(10)) ? "Done." : "The message did not arrive.");
        }
    }
}
