using System;

namespace ProxyViewModel
{
    /// <summary>
    /// An interface to denote contained view models
    /// </summary>
    /// <remarks>Contained view models are view models that are co-dependant with their parents</remarks>
    public interface IContainedViewModel
    {
        /// <summary>
        /// Sets the parent view model for the view model
        /// </summary>
        void SetParentViewModel(Object parentViewModel);
    }
}
