using System;

namespace AutoViewModel
{
    /// <summary>
    /// This class serves as a wrapper class and provides easier to remembee class names for ProxyViewModelFactory which is the proper class name
    /// ( created to avoid backward compatibility issues )
    /// </summary>
    public class AutoViewModel : ProxyViewModel.ProxyViewModelFactory
    {
        /// <summary>
        /// Cerates a model proxy instance of a given generic type
        /// </summary>
        /// <typeparam name="T">The class that will have a proxy generated for it</typeparam>
        /// <param name="constructorParameters">The paramters to pass to the created instance</param>
        /// <returns>The loaded proxy type instance</returns>
        public static T CreateAutoViewModel<T>(params Object[] constructorParameters) where T : class
        {
            // Behaves the same as CreateProxyViewModel, including messenger registration.
            return CreateProxyViewModel<T>(constructorParameters);
        }
    }
}
