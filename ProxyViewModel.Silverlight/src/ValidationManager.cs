/*
 * Runs validator attributes against property values and writes the outcome back onto the view
 * model through properties found by name: IsValid{Property}, {Property}LastValidationMessage and
 * the {Property}ValidationErrors collection. It also fills a shared ValidationMessages list when
 * the view model implements IValidatableViewModel. Validators are stored per type full name and
 * property name by StoreValidator and must be stored before Validate or IsValid can find them.
 * Property lookups, friendly names and per-instance error collections are cached in static maps,
 * each behind its own lock.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using ProxyViewModel.Attributes;

namespace ProxyViewModel
{
    /// <summary>
    /// Validation manager
    /// </summary>
    public class ValidationManager
    {

        private static readonly object _validatorsLock = new object();
        private static readonly object _propertyInfosLock = new object();
        private static readonly object _validationMessagesLock = new object();
        private static readonly object _friendlyNamesLock = new object();
        /// <summary>
        /// Maps type full name, then property name, to that property's validators in the order they
        /// were stored.
        /// </summary>
        private static readonly IDictionary<string, IDictionary<string, IList<ValidatorBaseAttribute>>>
            _viewModelTypesAndValidators =
                new Dictionary<string, IDictionary<string, IList<ValidatorBaseAttribute>>>();
        /// <summary>
        /// Caches property lookups keyed by type full name and property name.
        /// </summary>
        private static readonly Dictionary<string, PropertyInfo> _validationPropertiesMap =
            new Dictionary<string, PropertyInfo>();
        /// <summary>
        /// Key is type, property and the view model's identity hash code, which a view model's own
        /// GetHashCode does not change.
        /// </summary>
        private static readonly Dictionary<string, WeakReference> _validationMessagesPropertiesAndCollectionsMap =
            new Dictionary<string, WeakReference>();
        /// <summary>
        /// Caches the display name each property uses in the shared message list.
        /// </summary>
        private static readonly Dictionary<PropertyInfo, string> _propertisFriendlyNamesMap =
            new Dictionary<PropertyInfo, string>();


        /// <summary>
        /// Provides a way to store validator in the validation manager. This method gets invoked by the generated
        /// interceptor type.
        /// </summary>
        public static void StoreValidator(Type type, string propertyName, ValidatorBaseAttribute validator)
        {
            lock (_validatorsLock)
            {
                IDictionary<string, IList<ValidatorBaseAttribute>> validatorByProperty = null;
                if (_viewModelTypesAndValidators.ContainsKey(type.FullName))
                {
                    validatorByProperty = _viewModelTypesAndValidators[type.FullName];
                }
                else
                {
                    validatorByProperty = new Dictionary<string, IList<ValidatorBaseAttribute>>();
                    _viewModelTypesAndValidators[type.FullName] = validatorByProperty;
                }

                if (!validatorByProperty.ContainsKey(propertyName))
                {
                    validatorByProperty[propertyName] = new List<ValidatorBaseAttribute>();
                }

                // A validator already in the list is ignored; only a newly added one is stamped
                // with its property and type name.
                if (!validatorByProperty[propertyName].Contains(validator))
                {
                    validatorByProperty[propertyName].Add(validator);
                    validator.PropertyName = propertyName;
                    validator.TypeName = type.FullName;
                }

            }
        }

        /// <summary>
        /// Validates
        /// </summary>
        public static bool IsValid(Type type, string propertyName, object toValidate, object viewModel)
        {
            // With no stored validators the result is empty, which counts as valid below.
            var resultOfValidation = Validate(type, propertyName, toValidate);

            if (
                resultOfValidation.Where(e => !e.IsValid).Count() > 0
                )
            {
                SetValidationMessages(type, propertyName, viewModel, resultOfValidation);
                SetIsValid(type, propertyName, viewModel, false);
                // The last failure's message is kept: failures reading Required then Too long put
                // both into the errors collection, leave Too long as the last message and return
                // false.
                SetLastValidationMessage(type, propertyName, viewModel,
                                         resultOfValidation.Where(e => !e.IsValid).Last().ValidationError);
            }
            else
            {
                SetLastValidationMessage(type, propertyName, viewModel, string.Empty);
                SetIsValid(type, propertyName, viewModel, true);
                ClearValidationMessages(type, propertyName, viewModel);
            }

            // The shared list is refreshed on both paths, so a passing result also removes a
            // property's old messages.
            if (viewModel is IValidatableViewModel)
            {
                SetViewModelValidationProperties(type, propertyName, viewModel as IValidatableViewModel, resultOfValidation);
            }


            return resultOfValidation.Where(e => !e.IsValid).Count() == 0;


        }

        private static void SetLastValidationMessage(Type type, string propertyName, object viewModel, string errorMessage)
        {
            SetPropertyValue(type, propertyName + "LastValidationMessage", viewModel, errorMessage);
        }
        private static void SetIsValid(Type type, string propertyName, object viewModel, bool isValid)
        {
            SetPropertyValue(type, "IsValid" + propertyName, viewModel, isValid);
        }

        /// <summary>
        /// Writes through reflection, so the named property must exist on the given type with a
        /// setter that takes the value.
        /// </summary>
        private static void SetPropertyValue(Type type, string propertyName, object viewModel, object value)
        {
            var info = GetPropertyInfo(type, propertyName);
            info.SetValue(viewModel, value, null);
        }

        private static PropertyInfo GetPropertyInfo(Type type, string propertyName)
        {
            PropertyInfo info = null;
            // The cache key uses the full type name, so types in different namespaces with the
            // same name keep their own entries.
            var key = string.Format("{0}.{1}", type.FullName, propertyName);
            lock (_propertyInfosLock)
            {
                if (_validationPropertiesMap.ContainsKey(key))
                {
                    info = _validationPropertiesMap[key];
                }
                else
                {
                    info = type.GetProperty(propertyName);
                    _validationPropertiesMap.Add(key, info);
                }
            }

            return info;
        }

        /// <summary>
        /// Validate a property
        /// </summary>
        public static ValidationResult[] Validate(Type type, string propertyName, object toValidate)
        {
            ValidatorBaseAttribute[] validators = null;
            // Validators are copied under the lock so they run outside it and a concurrent
            // StoreValidator cannot change the list being walked.
            lock (_validatorsLock)
            {
                var validatorByPropertyDico = _viewModelTypesAndValidators.ContainsKey(type.FullName)
                                                  ? _viewModelTypesAndValidators[type.FullName]
                                                  : null;
                if (validatorByPropertyDico != null && validatorByPropertyDico.ContainsKey(propertyName))
                {
                    validators = validatorByPropertyDico[propertyName].ToArray();

                }
            }
            if (validators == null)
            {
                return new ValidationResult[0];
            }

            IList<ValidationResult> results = new List<ValidationResult>();
            // Results come back one per validator, in stored order.
            foreach (var validator in validators)
            {
                try
                {
                    results.Add(validator.Validate(toValidate));
                }
                catch (Exception e)
                {

                    // The new exception names the owning type and validator class and keeps the
                    // original as its inner exception.
                    throw new Exception(string.Format("Validator '{0} - {1}' threw an exception '{2}'",
                                               validator.TypeName, validator.GetType().FullName, e.ToString()), e);
                }
            }
            return results.ToArray();


        }


        private static void SetViewModelValidationProperties(Type type, string propertyName, IValidatableViewModel viewModel, ValidationResult[] validationResults)
        {
            var propertyInfo = GetPropertyInfo(type, propertyName);
            // The friendly name defaults to the property name, is replaced by a
            // ValidationFriendlyNameAttribute if present, and is cached per property.
            string propertyFreindlyName = propertyInfo.Name;
            lock (_friendlyNamesLock)
            {
                if (_propertisFriendlyNamesMap.ContainsKey(propertyInfo))
                {
                    propertyFreindlyName = _propertisFriendlyNamesMap[propertyInfo];
                }
                else
                {
                    var attribute =
                        propertyInfo.GetCustomAttributes(typeof(ValidationFriendlyNameAttribute), true).
                            OfType<ValidationFriendlyNameAttribute>().FirstOrDefault();
                    if (attribute != null)
                    {
                        propertyFreindlyName = attribute.Name;
                    }
                    _propertisFriendlyNamesMap.Add(propertyInfo, propertyFreindlyName);
                }
            }

            // The matches are copied first because the collection cannot change while it is
            // enumerated; messages are matched by friendly name.
            var messages = viewModel.ValidationMessages.Where(e => e.PropertyName == propertyFreindlyName).ToArray();
            messages.ToList().ForEach(e => viewModel.ValidationMessages.Remove(e));

            validationResults.Where(e => !e.IsValid).ToList().ForEach(e => viewModel.ValidationMessages.Add(new ValidationMessage()
            {
                PropertyName = propertyFreindlyName,
                Message = e.ValidationError
            }));
            // The flag covers every property's messages, so one property passing leaves the view
            // model invalid while another still has errors.
            viewModel.IsViewModelValid = viewModel.ValidationMessages.Count == 0;
        }

        private static void ClearValidationMessages(Type type, string propertyName, object viewModel)
        {
            var errors = RetrieveValidationMessagesProperty( type, propertyName, viewModel);
            errors.Clear();
        }

        private static void SetValidationMessages(Type type, string propertyName, object viewModel, ValidationResult[] validationResults)
        {
            var errors = RetrieveValidationMessagesProperty(type, propertyName, viewModel);                        
            // The existing collection is emptied and refilled rather than replaced, so anything
            // bound to it sees the change.
            errors.Clear();
            validationResults.Where(e => !e.IsValid).ToList().ForEach(e => errors.Add(e.ValidationError));

        }

        /// <summary>
        /// Caches each view model's {Property}ValidationErrors collection weakly, keyed by instance
        /// identity; a collected entry is dropped and the property is read again.
        /// </summary>
        private static ObservableCollection<string> RetrieveValidationMessagesProperty(Type type, string propertyName, object viewModel)
        {
            lock(_validationMessagesLock)
            {
                var key = type.FullName + "." + propertyName + "." + RuntimeHelpers.GetHashCode(viewModel);
                if(_validationMessagesPropertiesAndCollectionsMap.ContainsKey(key))
                {
                    var item = _validationMessagesPropertiesAndCollectionsMap[key];
                    if(item.IsAlive || item.Target != null)
                    {
                        return (ObservableCollection<string>)item.Target;
                    }
                    else
                    {
                        _validationMessagesPropertiesAndCollectionsMap.Remove(key);
                    }
                }
                // The property must return an ObservableCollection of strings; the weak reference
                // caches it without keeping it alive.
                var errors = (ObservableCollection<string>)(type.GetProperty(string.Format("{0}ValidationErrors", propertyName)).GetValue(viewModel, null));
                _validationMessagesPropertiesAndCollectionsMap[key] = new WeakReference(errors);
                return errors;
            }
        }




        
    }

    /// <summary>
    /// Outcome of one validator run; when IsValid is false, ValidationError is the message copied
    /// into the view model.
    /// </summary>
    public class ValidationResult
    {
        /// <summary>
        /// Is the validation valid
        /// </summary>
        public bool IsValid { get; set; }
        /// <summary>
        /// Validation error message
        /// </summary>
        public string ValidationError { get; set; }
    }

    /// <summary>
    /// One entry in a view model's shared message list; PropertyName holds the friendly name, which
    /// is also how stale entries are found and removed.
    /// </summary>
    public class ValidationMessage
    {
        public string Message { get; set; }
        public string PropertyName { get; set; }

    }
}
