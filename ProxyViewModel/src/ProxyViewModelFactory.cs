using System;
using System.ComponentModel;
using ProxyViewModel.Messaging;

namespace ProxyViewModel
{
    /// <summary>
    /// Creates proxies of types
    /// </summary>
    public class ProxyViewModelFactory
    {
        /// <summary>
        /// A single generator is shared by every call, so proxy types are obtained from one place
        /// for the whole application.
        /// </summary>
        private static readonly Generator _generator = new Generator();

        /// <summary>
        /// Cerates a model proxy instance of a given generic type
        /// </summary>
        /// <typeparam name="T">The class that will have a proxy generated for it</typeparam>
        /// <param name="constructorParameters">The paramters to pass to the created instance</param>
        /// <returns>The loaded proxy type instance</returns>
        public static T CreateProxyViewModel<T>(params Object[] constructorParameters)
            where T : class
        {
            // Getting the dynamic generated proxy
            Type proxyType = _generator.GetProxy<T>(constructorParameters);

            // Creating instance
            var result = ((T) Activator.CreateInstance(proxyType, constructorParameters));

            // Scanning the typed view model and registering it with the messenger
            MessengerManager.RegisterViewModel(result);

            // The instance is registered with the messenger before it is returned, so it can
            // receive messages right away.
            return result;
        }

        /// <summary>
        /// Cerates a model proxy instance of a given generic type, and set its parent view model
        /// </summary>
        /// <typeparam name="T">The class that will have a proxy generated for it</typeparam>
        /// <param name="parentViewModel">The view model instance that is a parent of that instance</param>
        /// <param name="constructorParameters">The paramters to pass to the created instance</param>
        /// <returns>The loaded proxy type instance</returns>
        public static T CreateProxyViewModelWithParentViewModel<T>(Object parentViewModel, params Object[] constructorParameters) where T : class
        {
            // Getting the dynamic generated proxy
            Type proxyType = _generator.GetProxy<T>(constructorParameters);

            // Creating instance
            var result = ((T)Activator.CreateInstance(proxyType, constructorParameters));

            // This check runs after the instance is created, so a wrong parent still constructs
            // the proxy but it is never registered.
            if (!(parentViewModel is INotifyPropertyChanged))
            {
                // The cast below throws InvalidCastException if the generated proxy does not
                // implement IContainedViewModel.
                throw new ArgumentException("parentViewModel must be of type that implements INotifyPropertyChanged");
            }

            ((IContainedViewModel) result).SetParentViewModel(parentViewModel);

            // Scanning the typed view model and registering it with the messenger
            MessengerManager.RegisterViewModel(result);

            // The parent is set before registration, so a receiver never sees the instance without
            // its parent.
            return result;
        }
    }
}
