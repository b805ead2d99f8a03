/*
 * Exposes a view model method as a WPF ICommand by reflection. The constructor finds the execute
 * method by name and an optional companion method named CanExecute…Command, and that companion
 * must take the same parameter types. Execute and CanExecute then invoke these methods on the
 * stored view model. Before each call, the command parameter is converted to the type of the
 * method's first parameter. Reflection and conversion failures on the parameterised path are
 * wrapped in an ApplicationException.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Windows.Input;

namespace AutoViewModel.Commands
{
    public class ProxyCommand : ICommand
    {
        /// <summary>
        /// Resolved once in the constructor; both Execute and CanExecute rely on it being set.
        /// </summary>
        private readonly MethodInfo _executeMethod;
        /// <summary>
        /// Stays null when the view model has no matching companion method, and CanExecute then
        /// always returns true.
        /// </summary>
        private readonly MethodInfo _canExecuteMethod;
        private readonly object _viewModel;

        /// <summary>
        /// The method name is looked up among public and non-public instance methods of the view
        /// model's runtime type.
        /// </summary>
        public ProxyCommand(object viewModel, string executeMethodName)
        {
            _viewModel = viewModel;
            _executeMethod = viewModel.GetType().GetMethod(executeMethodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            // Must run after _executeMethod is assigned, because the companion name is built from
            // the execute method's own name.
            _canExecuteMethod = GetCanExecuteCommand(_executeMethod, viewModel.GetType());
        }

        private MethodInfo GetCanExecuteCommand(MethodInfo executeMethod, Type operatable)
        {
            // Every occurrence of "Command" is removed before wrapping, so "SaveCommand" and
            // "Save" both give "CanExecuteSaveCommand".
            var desiredMethodName = string.Format("CanExecute{0}Command", executeMethod.Name.Replace("Command", string.Empty));
            // The name is used as a regular expression and matched anywhere in each method name,
            // so the first method whose name contains it is taken.
            var command = ReflectionHelper.GetMethodsByNameMatch(operatable, desiredMethodName).FirstOrDefault();
            
            // A companion with different parameter types is rejected at construction time, so the
            // mismatch surfaces when the command is created rather than on its first requery.
            if (command != null && !ReflectionHelper.MethodSignatureEquals(executeMethod, command))
            {
                throw new ApplicationException(
                    string.Format(
                        "{0} method should have the same signature as {1}. Because it is considered part of {1} command",
                        executeMethod.Name, desiredMethodName));
            }

            return command;
        }

        public bool CanExecute(object parameter)
        {
            // With no companion method, the command is always enabled.
            var result = true;

            if (_canExecuteMethod != null)
            {
                // Only the first parameter is filled from the command parameter, because WPF
                // passes a single object.
                if (_canExecuteMethod.GetParameters().Length > 0)
                {
                    try
                    {   
                        // The cast assumes the companion returns bool; a different return type
                        // fails here and is wrapped by the catch below.
                        result =
                            (bool)
                            _canExecuteMethod.Invoke(_viewModel,
                                                     new object[]
                                                         {
                                                             ConvertObject(parameter,
                                                                           _canExecuteMethod.GetParameters()[0].
                                                                               ParameterType)
                                                         });
                    }
                    catch (Exception exc)
                    {
                        // Catches failures from the type conversion, from the invocation itself
                        // and from the bool cast, and keeps the original as the inner exception.
                        throw new ApplicationException(
                            string.Format(
                                "Colud not invoke {0} method with parameter of type {1}. See inner exception",
                                _canExecuteMethod.Name, parameter == null ? "null" : parameter.GetType().ToString()), exc);
                    }
                }
                else
                {
                    // This parameterless path is not wrapped, so an exception thrown by the method
                    // surfaces as the TargetInvocationException that reflection produces.
                    result = (bool)_canExecuteMethod.Invoke(_viewModel, null);
                }
            }

            return result;
        }

        public void Execute(object parameter)
        {
            // Mirrors CanExecute: one converted argument for a method with parameters, otherwise
            // none.
            if (_executeMethod.GetParameters().Length > 0)
            {
                try
                {
                    _executeMethod.Invoke(_viewModel, new object[]
                                                          {
                                                              ConvertObject(parameter,
                                                                            _executeMethod.GetParameters()[0].
                                                                                ParameterType)
                                                          });
                }
                catch (Exception exc)
                {
                    throw new ApplicationException(
                        string.Format("Colud not invoke {0} method with parameter of type {1}. See inner exception",
                                      _executeMethod.Name, parameter == null ? "null" : parameter.GetType().ToString()), exc);
                }
            }
            else
            {
                // As in CanExecute, exceptions on the parameterless path propagate without
                // wrapping.
                _executeMethod.Invoke(_viewModel, null);
            }
        }

        private object ConvertObject(object input, Type objType)
        {
            // Null and values that already are of the target type (or derive from it) go through
            // unchanged; anything else, such as the string "5" for an int, goes through the target
            // type's TypeConverter.
            if (input == null || objType.IsInstanceOfType(input))
            {
                return input;
            }

            // ConvertFrom throws NotSupportedException when the converter can't handle the input
            // type; callers catch that and wrap it.
            var converter = System.ComponentModel.TypeDescriptor.GetConverter(objType);
            return converter.ConvertFrom(input);
        }

        /// <summary>
        /// Raised whenever the CommandManager suggests a requery, so bindings recheck CanExecute.
        /// </summary>
        public event EventHandler CanExecuteChanged
        {
            // Handlers are attached to the static CommandManager event instead of being stored on
            // this instance, so CanExecute is rechecked whenever WPF suggests a requery.
            add { CommandManager.RequerySuggested += value; }
            remove { CommandManager.RequerySuggested -= value; }
        }
    }
}
