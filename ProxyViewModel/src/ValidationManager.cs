using System;
using System.Reflection;
using System.Collections.Generic;
using ProxyViewModel.Attributes;
using System.Linq;
using System.Collections.ObjectModel;
using System.Runtime.CompilerServices;
using System.Threading;

namespace ProxyViewModel
{
    /// <summary>
    /// A validation error
    /// </summary>
    public class ValidationMessage
    {
        /// <summary>
        /// The error Msg
        /// </summary>
        public string Message { get; set; }

        /// <summary>
        /// The property name
        /// </summary>
        public string PropertyName { get; set; }
    }

    /// <summary>
    /// The validation result
    /// </summary>
    public class ValidationResult
    {
        /// <summary>
        /// Sets the validateion error
        /// </summary>
        public string ValidationError { get; set; }

        /// <summary>
        /// Sets/Gets whether the validation was succesful or not
        /// </summary>
        public bool IsValid { get; set; }
    }

    /// <summary>
    /// The validation manager 
    /// </summary>
    public class ValidationManager
    {
        /// <summary>
        /// The map between the type name (namespace + className) of a class and a map of its property names
        /// and the validators defined on them
        /// </summary>
        private static readonly IDictionary<string, IDictionary<string, IList<ValidatorBaseAttribute>>> _viewModelTypesAndValidators =
            new Dictionary<string, IDictionary<string, IList<ValidatorBaseAttribute>>>();

        /// <summary>
        /// The map between the property name and its info object
        /// </summary>
        private static readonly Dictionary<string, PropertyInfo> _validationPropertiesMap = new Dictionary<string, PropertyInfo>();

        /// <summary>
        /// A map of the property name and the message property info objects associated with this property name
        /// </summary>
        private static readonly Dictionary<string, WeakReference> _validationMessagesPropertiesAndCollectionsMap = 
           new Dictionary<string, WeakReference>();

        /// <summary>
        /// A map between the property info and their friendly name
        /// </summary>
        private static readonly Dictionary<PropertyInfo, string> _propertisFriendlyNamesMap = new Dictionary<PropertyInfo, string>();

        /// <summary>
        /// Guards the validators map, which StoreValidator and Validate both use.
        /// </summary>
        private static readonly object _validatorsLock = new object();
        /// <summary>
        /// Guards the property info cache.
        /// </summary>
        private static readonly object _propertyInfosLock = new object();
        /// <summary>
        /// Guards the validation message collection cache.
        /// </summary>
        private static readonly object _validationMessagesLock = new object();
        /// <summary>
        /// Guards the friendly name cache.
        /// </summary>
        private static readonly object _friendlyNamesLock = new object();

        /// <summary>
        /// Stores a validator for a given propety in a given type
        /// The validation manager will automatically replace the defautl IsValid{PropertyName} with the
        /// one dictated by the users choice
        /// </summary>
        /// <param name="type">The type to store the validator to</param>
        /// <param name="propertyName">the property to store the validator to</param>
        /// <param name="validator">the validator to stor</param>
        /// <remarks>
        /// The validator will run automatically once the setter of the property is called
        /// </remarks>
        public static void StoreValidator(Type type, string propertyName, ValidatorBaseAttribute validator)
        {
            Monitor.Enter(_validatorsLock);
            try
            {
                IDictionary<string, IList<ValidatorBaseAttribute>> propertiesValidators;
                // If the type is already in the map retrieve the properties validators map
                if (_viewModelTypesAndValidators.ContainsKey(type.FullName))
                {
                    // Types are keyed by FullName, so types with the same full name from different
                    // assemblies share one set of validators.
                    propertiesValidators = _viewModelTypesAndValidators[type.FullName];
                }
                    //Otherwise create the map
                else
                {
                    propertiesValidators = new Dictionary<string, IList<ValidatorBaseAttribute>>();
                    _viewModelTypesAndValidators[type.FullName] = propertiesValidators;
                }

                // If the property doesn't have a list of validators associated with it, create one
                if (!propertiesValidators.ContainsKey(propertyName))
                {
                    propertiesValidators[propertyName] = new List<ValidatorBaseAttribute>();
                }

                // If the validator doesn't exist for that property store it
                if (!propertiesValidators[propertyName].Contains(validator))
                {
                    propertiesValidators[propertyName].Add(validator);
                    // The property and type names are written onto the validator itself, so one
                    // validator instance takes the names of the last property it was stored for.
                    validator.PropertyName = propertyName;
                    validator.TypeName = type.FullName;
                }
            }
            finally
            {
                Monitor.Exit(_validatorsLock);
            }
        }

        /// <summary>
        /// Validates all constraints defiend on the property
        /// </summary>
        /// <param name="type">The type where the validator was defined on where the property name is done on</param>
        /// <param name="propertyName">The property name</param>
        /// <param name="toValidate">The value to validate</param>
        /// <param name="viewModel">The view model that we want to set the validity value for</param>
        /// <returns>true if the value has no validation errors, false otherwise</returns>
        /// <remarks>Sets the validity property defined by the user, and the set of validation messages properties, all by convention</remarks>
        public static bool IsValid(Type type, string propertyName, Object toValidate, Object viewModel)
        {
            var result = Validate(type, propertyName, toValidate);
            if (result.Where(e => !e.IsValid).Count() > 0)
            {
                SetValidationMessages(type, propertyName, viewModel, result);
                SetIsValid(type, propertyName, viewModel, false);
                // With several failures the last failing validator's message becomes the last
                // message.
                SetLastValidationMessage(type, propertyName, viewModel, result.Where(e => !e.IsValid).Last().ValidationError);
            }
            else
            {
                // We need to clear the last error msg and unvalid the viewModel if we succeded on the single property 
                // and there's any outstanding error validation messages in the UI
                SetLastValidationMessage(type, propertyName, viewModel, String.Empty);
                // On success the last message is set to String.Empty before the flag and the
                // message list are cleared.
                SetIsValid(type, propertyName, viewModel, true);
                ClearValidationMessages(type, propertyName, viewModel);
            }

            // The overall message list and validity are updated only for view models that
            // implement the interface.
            if (viewModel is IValidatableViewModel)
            {
                // Updating the viewmodel
                SetViewModelValidationProperties(type, propertyName, (IValidatableViewModel)viewModel, result);
            }

            return result.Where(e => !e.IsValid).Count() == 0;
        }

        #region Validation Message Manipulations

        /// <summary>
        /// Sets the last validation message for the property
        /// </summary>
        /// <param name="type">The type</param>
        /// <param name="propertyName">The property</param>
        /// <param name="viewModel">The view model to set the last error message to</param>
        /// <param name="errorMessage">The error msg</param>
        private static void SetLastValidationMessage(Type type, string propertyName, Object viewModel, string errorMessage)
        {
            // By convention the view model must have a writable string property
            // {Property}LastValidationMessage; if it does not, the null PropertyInfo throws here.
            SetPropertyValue(type, String.Format("{0}LastValidationMessage", propertyName), viewModel, errorMessage);
        }

        /// <summary>
        /// Sets the validity property of the view model for the given property
        /// </summary>
        /// <param name="type">The type that holds the property</param>
        /// <param name="propertyName">The property name</param>
        /// <param name="viewModel">The view model to have its property changed</param>
        /// <param name="isValid">The valid value to set to the view model property</param>
        private static void SetIsValid(Type type, string propertyName, Object viewModel, bool isValid)
        {
            // By convention there is a writable bool property IsValid{Property}. For example, Name
            // uses IsValidName.
            SetPropertyValue(type, String.Format("IsValid{0}", propertyName), viewModel, isValid);
        }

        /// <summary>
        /// Setting the property value to a given model view based on the type and propertyname
        /// </summary>
        /// <param name="type">The type of the view model</param>
        /// <param name="propertyName">The property name to set the property to</param>
        /// <param name="viewModel">The view model to set the property to</param>
        /// <param name="value">The value to set it to</param>
        private static void SetPropertyValue(Type type, string propertyName, object viewModel, object value)
        {
            PropertyInfo pi = GetPropertyInfo(type, propertyName);
            // The value is written through the type's setter, so a proxy's change notification
            // runs as it would for a normal assignment.
            pi.SetValue(viewModel, value, null);
        }

        /// <summary>
        /// Retrieves the property info of a given type and property
        /// </summary>
        /// <param name="type">The type</param>
        /// <param name="propertyName">The property</param>
        /// <returns>The String property info object </returns>
        private static PropertyInfo GetPropertyInfo(Type type, string propertyName)
        {
            PropertyInfo result = null;
            // The key uses type.FullName, so types with the same short name in different
            // namespaces keep their own entries.
            string key = String.Format("{0}.{1}", type.FullName, propertyName);

            Monitor.Enter(_propertyInfosLock);
            try
            {
                if (_validationPropertiesMap.ContainsKey(key))
                {
                    result = _validationPropertiesMap[key];
                }
                else
                {
                    result = type.GetProperty(propertyName);
                    // A missing property is cached as null, so later lookups return null at once
                    // without searching again.
                    _validationPropertiesMap.Add(key, result);
                }
            }
            finally
            {
                Monitor.Exit(_propertyInfosLock);
            }

            return result;
        }
        #endregion

        /// <summary>
        /// Validates a given property name that belong to a certain type and validates toValidate value
        /// </summary>
        /// <param name="type">The type</param>
        /// <param name="propertyName">The property</param>
        /// <param name="toValidate">The value to validate</param>
        /// <returns>The results of all validators defined on the property</returns>
        public static ValidationResult[] Validate(Type type, string propertyName, Object toValidate)
        {
            ValidatorBaseAttribute[] properties = null;
            Monitor.Enter(_validatorsLock);
            try
            {
                IDictionary<string, IList<ValidatorBaseAttribute>> propertiesMap;
                _viewModelTypesAndValidators.TryGetValue(type.FullName, out propertiesMap);

                if (propertiesMap != null)
                {
                    if (propertiesMap.ContainsKey(propertyName))
                    {
                        // The validators are copied under the lock so they can be run after the
                        // lock is released.
                        properties = propertiesMap[propertyName].ToArray();
                    }
                }
            }
            finally
            {
                Monitor.Exit(_validatorsLock);
            }

            if (properties == null)
            {
                // No validators means an empty result, which IsValid treats as valid.
                return new ValidationResult[] { };
            }

            var result = new List<ValidationResult>();
            foreach (ValidatorBaseAttribute validatorBaseAttribute in properties)
            {
                try
                {
                    result.Add(validatorBaseAttribute.Validate(toValidate));
                }
                catch(Exception ex)
                {
                    // A validator exception is wrapped with the type and validator names, and the
                    // original is kept as the inner exception.
                    throw new Exception(String.Format("Validator '{0} - {1}' threw an exception '{2}'", validatorBaseAttribute.TypeName, validatorBaseAttribute.GetType().FullName,ex.ToString()),ex);
                }
            }

            return result.ToArray();
        }

        /// <summary>
        /// Clears all validation messages for a given view model property
        /// </summary>
        /// <param name="type">The type</param>
        /// <param name="propertyName">The property</param>
        /// <param name="viewModel">The view model</param>
        private static void ClearValidationMessages(Type type, string propertyName, Object viewModel)
        {
            ObservableCollection<string> errors = RetrieveValidationMessagesProperty(type, propertyName, viewModel);
            // Requires the view model to have a {Property}ValidationErrors property that returns a
            // collection that is not null.
            errors.Clear();
        }

        /// <summary>
        /// Updates the view model properties that are updated with the result of a validation
        /// </summary>
        /// <param name="type">The type of the view model</param>
        /// <param name="propertyName">The property name to validate</param>
        /// <param name="viewModel">The view model</param>
        /// <param name="validationResults">The validation results that we want to apply to the view model</param>
        private static void SetViewModelValidationProperties(Type type, string propertyName, IValidatableViewModel viewModel, ValidationResult[] validationResults)
        {
            var propertyInfo = GetPropertyInfo(type, propertyName);

            // The friendly name defaults to the property name when no ValidationFriendlyName
            // attribute is present.
            var propertyFreindlyName = propertyInfo.Name;
            Monitor.Enter(_friendlyNamesLock);
            try
            {
                if (_propertisFriendlyNamesMap.ContainsKey(propertyInfo))
                {
                    propertyFreindlyName = _propertisFriendlyNamesMap[propertyInfo];
                }
                else
                {
                    var freindlyNameAttr =
                    propertyInfo.GetCustomAttributes(typeof(ValidationFriendlyNameAttribute), true)
                        .OfType<ValidationFriendlyNameAttribute>().FirstOrDefault();
                    if (freindlyNameAttr != null)
                    {
                        propertyFreindlyName = freindlyNameAttr.Name;
                    }
                    // A cached name is stored per PropertyInfo, so the attribute is read only once
                    // per property.
                    _propertisFriendlyNamesMap.Add(propertyInfo, propertyFreindlyName);
                }
            }
            finally
            {
                Monitor.Exit(_friendlyNamesLock);
            }

            // Messages are matched by friendly name, so two properties with the same friendly name
            // replace each other's messages.
            var propertyViewModelWarnings = viewModel.ValidationMessages.Where(e => e.PropertyName == propertyFreindlyName).ToArray();
            

            // Clearing up all previous messages for this property
            propertyViewModelWarnings.ToList().ForEach(e => viewModel.ValidationMessages.Remove(e));
            validationResults.Where(e => !e.IsValid).ToList().
                ForEach(e => viewModel.ValidationMessages.Add(new ValidationMessage { PropertyName = propertyFreindlyName, Message = e.ValidationError }));

            // The view model is valid only when no property has any message left.
            viewModel.IsViewModelValid = viewModel.ValidationMessages.Count == 0;
        }

        /// <summary>
        /// Sets the validation messages for a property inside a given view model based on the given validation results
        /// </summary>
        /// <param name="type">The type</param>
        /// <param name="propertyName">The property</param>
        /// <param name="viewModel">The view model to set the property of</param>
        /// <param name="validationResults">The validation results</param>
        private static void SetValidationMessages(Type type, string propertyName, Object viewModel, ValidationResult[] validationResults)
        {
            ObservableCollection<string> errors = RetrieveValidationMessagesProperty(type, propertyName, viewModel);
            errors.Clear();
            validationResults.Where(e => !e.IsValid).ToList().ForEach(e => errors.Add(e.ValidationError));
        }

        /// <summary>
        /// Returns the validation collection of the property
        /// </summary>
        /// <param name="type">The type</param>
        /// <param name="propertyName">The property</param>
        /// <param name="viewModel">The instance of the view model</param>
        /// <returns>The view model validation errors collection</returns>
        private static ObservableCollection<string> RetrieveValidationMessagesProperty(Type type, string propertyName, Object viewModel)
        {
            Monitor.Enter(_validationMessagesLock);
            try
            {
                // Keyed by the identity hash code, which a view model's own GetHashCode does not
                // change.
                string key = String.Format("{0}.{1}.{2}", type.FullName, propertyName, (RuntimeHelpers.GetHashCode(viewModel)));
                if (_validationMessagesPropertiesAndCollectionsMap.ContainsKey(key))
                {
                    var value = _validationMessagesPropertiesAndCollectionsMap[key];
                    // Because of the OR, a target that is still alive is returned; a dead
                    // reference is dropped and read again from the view model.
                    if (value.IsAlive || value.Target != null)
                    {
                        return (ObservableCollection<string>)value.Target;
                    }
                    _validationMessagesPropertiesAndCollectionsMap.Remove(key);
                }
                ObservableCollection<string> result =
                    (ObservableCollection<string>) 
                        type.GetProperty(String.Format("{0}ValidationErrors", propertyName)).GetValue(viewModel, null);
                // Only a weak reference is cached, so the cache does not keep the collection
                // alive.
                _validationMessagesPropertiesAndCollectionsMap[key] = new WeakReference(result); 
                return result;
            }
            finally
            {
                Monitor.Exit(_validationMessagesLock);
            }
        }
    }

    public interface IValidatableViewModel
    {
        /// <summary>
        /// Written after each validation; true only when ValidationMessages is empty.
        /// </summary>
        bool IsViewModelValid { get; set; }
        /// <summary>
        /// Must be non-null; validation removes and adds entries in this collection in place.
        /// </summary>
        ObservableCollection<ValidationMessage> ValidationMessages { get; }
    }
}
