/*
 * Wraps a view-model method, found by name through reflection, as a WPF ICommand. The constructor
 * requires an IProxyCommandsContainer, adds the command to that view model's Commands list and
 * subscribes to CommandManager.RequerySuggested. CanExecuteChanged fires either from that event or
 * from Invalidate. Method lookup waits until the first CanExecute or Execute call, which also
 * finds an optional predicate named after the execute method. Both calls pass the command
 * parameter only to methods that declare one.
 */
using System;
using System.Windows.Input;
using System.Reflection;

namespace ProxyViewModel.Commands
{
	public class ProxyCommand:ICommand
	{
		private MethodInfo _executeMethod;
		private readonly object _viewModel;
		private readonly string _executeMethodName;
		private MethodInfo _canExecuteMethod;
		/// <summary>
		/// CommandManager holds RequerySuggested handlers weakly, so the command keeps its own.
		/// </summary>
		private readonly EventHandler _requerySuggestedHandler;
		public ProxyCommand(object viewModel,string executeMethodName)
		{
			_viewModel = viewModel;
			// This check comes first, so a rejected view model gets no entry in its Commands list
			// and no RequerySuggested subscription.
			if (!(_viewModel is IProxyCommandsContainer))
				throw new Exception("ProxyCommand can only be used on a ViewModel that implements IProxyCommandsContainer");
			
			(_viewModel as IProxyCommandsContainer).Commands.Add(this);
			_executeMethodName = executeMethodName;

			//Hook the required events
			_requerySuggestedHandler = new EventHandler(CommandManager_RequerySuggested);
			CommandManager.RequerySuggested += _requerySuggestedHandler;
			
		}
		void CommandManager_RequerySuggested(object sender, EventArgs e)
		{
			if (CanExecuteChanged != null)
				CanExecuteChanged(this, e);
		}

		/// <summary>
		/// Used by ProxyCommandManager.InvalidateRequerySuggested to re-query a single container's
		/// commands without a global requery.
		/// </summary>
		public void Invalidate()
		{
			if (CanExecuteChanged != null)
				CanExecuteChanged(this, EventArgs.Empty);
		}
		#region ICommand Implementation
		private void DelayInitialize()
		{
			// A non-null _executeMethod marks lookup as done; both methods are resolved together
			// against the view model's runtime type.
			if (_executeMethod == null)
			{
				_executeMethod = ReflectionHelper.GetMethodByName(_viewModel.GetType(), _executeMethodName);
				_canExecuteMethod = GetCanExecuteCommand(_executeMethod, _viewModel.GetType());
			}
		}

		/// <summary>
		/// Every 'Command' in the name is removed before the name is wrapped: SaveCommand looks for
		/// CanExecuteSaveCommand, and ExecuteCommandCommand looks for CanExecuteExecuteCommand.
		/// </summary>
		private MethodInfo GetCanExecuteCommand(MethodInfo executeMethod, Type operatable)
		{
			//Compose the CanExecute method name
			var canExecuteMethodName = string.Format("CanExecute{0}Command", executeMethod.Name.Replace("Command", string.Empty));
			//Try find its method in attached ViewModel
			var canExecuteMethod = ReflectionHelper.GetMethodByName(operatable, canExecuteMethodName);
			//If we found it, check if it has appropirate signature
			if ((canExecuteMethod != null) && !ReflectionHelper.MethodSignatureEquals(executeMethod, canExecuteMethod))
			{
				throw new Exception(string.Format("'{0}' method should have the same signature as '{1}'. Because it is considered to be a predicate of '{1}' command", executeMethod.Name, canExecuteMethodName));
			}
			// Null means there is no predicate, and CanExecute then returns true.
			return canExecuteMethod;
		}

		#region ICommand Members

		public bool CanExecute(object parameter)
		{
			DelayInitialize();
			bool result = true;
			if (_canExecuteMethod != null)
			{
				if (_canExecuteMethod.GetParameters().Length > 0)
				{
					try
					{
						result = (bool)_canExecuteMethod.Invoke(_viewModel, new object[] { parameter });
					}
					catch (Exception ex)
					{
						// Only the one-parameter branch wraps failures, naming the parameter's
						// runtime type or "null"; the parameterless Invoke lets its exceptions
						// through unwrapped.
						throw new Exception(string.Format("Colud not invoke {0} method with parameter of type {1}. See inner exception", _canExecuteMethod.Name, parameter == null ? "null" : parameter.GetType().ToString()), ex);
					}
				}
				else
				{
					result = (bool)_canExecuteMethod.Invoke(_viewModel, null);
				}
			}
			return result;
		}

		public event EventHandler CanExecuteChanged;

		public void Execute(object parameter)
		{
			DelayInitialize();
			//make sure we pass the parameter only if the executeMethod has param
			if (_executeMethod.GetParameters().Length > 0)
			{
				try
				{
					_executeMethod.Invoke(_viewModel, new object[] { parameter });
				}
				catch (Exception ex)
				{
					throw new Exception(string.Format("Colud not invoke {0} method with parameter of type {1}. See inner exception", _executeMethod.Name, parameter == null ? "null" : parameter.GetType().ToString()),ex);
				}
			}
			else
			{
				_executeMethod.Invoke(_viewModel, null);
			}
		}

		#endregion

		#endregion
	}
}
