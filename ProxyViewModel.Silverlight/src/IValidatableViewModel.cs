using System.Collections.ObjectModel;

namespace ProxyViewModel
{
    /// <summary>
    /// Defines available validation API
    /// </summary>
    public interface IValidatableViewModel 
    {
        /// <summary>
        /// Indicates if the view model does contain any validation errors.
        /// Its a raw indication whether validation was passed or not.
        /// </summary>
        bool IsViewModelValid { get; set; }
        /// <summary>
        /// List of validation errors
        /// </summary>
        ObservableCollection<ValidationMessage> ValidationMessages { get; }

    }
}
