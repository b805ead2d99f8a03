/*
 * Static entry points that forward view-model registration and message publishing to
 * MessengerManager. The params overload publishes with an empty selector.
 */
namespace ProxyViewModel.Messaging
{
    public class Messaging
    {
        public static void RegisterListener(object viewModel)
        {
            MessengerManager.RegisterViewModel(viewModel);
        }

        public static void Publish(string selector, object[] parameters)
        {
            MessengerManager.PublishMessage(selector,parameters);
        }

        public static void Publish(params object[] parameters)
        {
            MessengerManager.PublishMessage(string.Empty,parameters);
        }
    }
}
