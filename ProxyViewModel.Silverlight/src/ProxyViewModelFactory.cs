using System;
using System.ComponentModel;
using System.Linq;
using ProxyViewModel.Messaging;

namespace ProxyViewModel
{
    /// <summary>
    /// Provides methods for creating proxy view models
    /// </summary>
    public class ProxyViewModelFactory
    {
        /// <summary>
        /// One shared generator serves every proxy request.
        /// </summary>
        private static readonly Generator _generator = new Generator();

        /// <summary>
        /// Creates proxy view model
        /// </summary>
        /// <typeparam name="T">The view model type - must be a class</typeparam>
        /// <param name="constructorParameters">Constructor parameters for the view model class</param>
        public static T CreateProxyViewModel<T>(params object[] constructorParameters) where T : class
        {

            // The proxy type is chosen from the constructor arguments and then created with those
            // same arguments.
            var type = _generator.GetProxy<T>(constructorParameters);
            var instance = (T) Activator.CreateInstance(type, constructorParameters);
            // Every proxy is registered with the messenger so that its receiver methods can get
            // published messages.
            MessengerManager.RegisterViewModel(instance);
            return instance;
            
        }

        /// <summary>
        /// Creates proxy view model with parent view model if any.
        /// <remarks>
        /// Providing parent view model is useful to from proxy view models drill up the view model chain. Enables the view models to be
        /// context aware
        /// </remarks>
        /// </summary>
        /// <typeparam name="T">The view model type - must be a class</typeparam>
        /// <param name="parentViewModel">Instance of the parent view model</param>
        /// <param name="constructorParameters">Constructor parameters for the view model class</param>
        public static T CreateProxyViewModelWithParentViewModel<T>(object parentViewModel, params object[] constructorParameters) where T : class
        {
            var type = _generator.GetProxy<T>(constructorParameters);
            var instance = (T) Activator.CreateInstance(type, constructorParameters);

            // The parent is checked only after the proxy has been built, so a bad parent still
            // costs one instance creation.
            if(parentViewModel is INotifyPropertyChanged == false)
            {
                throw new ArgumentException("parentViewModel must be of type that implements INotifyPropertyChanged");
            }

            ((IContainedViewModel)instance).SetParentViewModel(parentViewModel);
            // Registration happens after the parent is set, so any message delivered to this
            // instance already has its parent in place.
            MessengerManager.RegisterViewModel(instance);
            return instance;
        }
    }

    /// <summary>
    /// Used only for the sake of generating the documentation. Does not do anything useful as a class
    /// </summary>
    public class ProxyViewModelTemplate
    {



    }
}
