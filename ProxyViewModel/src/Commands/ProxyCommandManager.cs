using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.ComponentModel;

namespace ProxyViewModel.Commands
{
	/// <summary>
	/// Links objects that raise change notifications to view models whose commands must re-query
	/// CanExecute when those objects change.
	/// </summary>
	public class ProxyCommandManager
	{
		private static readonly Object _lock = new Object();
		/// <summary>
		/// View models are held weakly, so an invalidator does not keep them alive. Dead entries
		/// are skipped but never pruned here.
		/// </summary>
		private static readonly IDictionary<INotifyPropertyChanged, List<WeakReference>> _invalidatorViewModelMap = new Dictionary<INotifyPropertyChanged, List<WeakReference>>();
		/// <summary>
		/// A single shared handler, so each invalidator is subscribed at most once whatever the
		/// number of view models.
		/// </summary>
		private static readonly PropertyChangedEventHandler _handler = new PropertyChangedEventHandler((s, e) =>
		{
			// The handler reads the map under the lock that registration writes it under. A sender
			// cast to null would throw on the key lookup.
			lock (_lock)
			{
				if (_invalidatorViewModelMap.ContainsKey(s as INotifyPropertyChanged))
				{
					_invalidatorViewModelMap[s as INotifyPropertyChanged].Where(v=>v.IsAlive).ToList().ForEach(v =>
						{
							// The view model can still be collected after IsAlive was read.
							object viewModel = v.Target;
							if (viewModel != null)
								InvalidateRequerySuggested(viewModel);
						});
				}
			}
		});
		/// <summary>
		/// Raises CanExecuteChanged on every command of the container. The list is copied first, so
		/// handlers may add commands without breaking the loop.
		/// </summary>
		public static void InvalidateRequerySuggested(object viewModel)
		{
			CheckViewModelType(viewModel);
			IProxyCommandsContainer commandsContainer = (IProxyCommandsContainer)viewModel;
			if (commandsContainer.Commands != null)
			{
				commandsContainer.Commands.ToList().ForEach(c => c.Invalidate());
			}
		}

		/// <summary>
		/// Registers an invalidator object for a commands container (view model), where 
		/// on invalidator object is a settable property change, the corresponding view model will invalidate
		/// the commands to refresh their canExecute status.
		/// </summary>
		/// <param name="invalidator">The object to be wached for change</param>
		/// <param name="viewModel">The view model to register the invalidator for</param>
		/// <exception cref="ArgumentException">ArugmentException is thrown id viewModel is null or is not of correct type</exception>
		public static void RegisterCommandsInvalidator(Object invalidator, Object viewModel)
		{
			CheckViewModelType(viewModel);
			CheckInvalidatorType(invalidator);
			lock (_lock)
			{
				var inv = (INotifyPropertyChanged)invalidator;
				// The first registration for an invalidator subscribes the handler. Later ones
				// only add to its list.
				if (!_invalidatorViewModelMap.ContainsKey(inv))
				{
					inv.PropertyChanged += _handler;
					_invalidatorViewModelMap[inv] = new List<WeakReference>();
				}
				var list = _invalidatorViewModelMap[inv];
				// Registering the same pair twice does nothing.
				if (list.Where(e=>e.Target == viewModel).Count() == 0)
				{
					_invalidatorViewModelMap[inv].Add(new WeakReference(viewModel));
				}
			}
		}
		public static void UnregisterCommandsInvalidator(Object invalidator, Object viewModel)
		{
			CheckViewModelType(viewModel);
			CheckInvalidatorType(invalidator);
			lock (_lock)
			{
				var inv = (invalidator as INotifyPropertyChanged);
				if (_invalidatorViewModelMap.ContainsKey(inv))
				{
					var list = _invalidatorViewModelMap[inv];
					WeakReference toRemove = list.Where(wr => wr.Target == viewModel).FirstOrDefault();
					if (toRemove != null)
					{
						_invalidatorViewModelMap[inv].Remove(toRemove);
					}

					// Once the last view model is removed, the invalidator is unsubscribed so it
					// stops holding the handler.
					if (_invalidatorViewModelMap[inv].Count == 0)
					{
						inv.PropertyChanged -= _handler;
						_invalidatorViewModelMap.Remove(inv);
					}
				}
			}
		}

		private static void CheckViewModelType(Object viewModel)
		{
			if(!(viewModel is IProxyCommandsContainer))
				throw new ArgumentException("ProxyCommandManager can be used only on a ViewModel that implements IProxyCommandsContainer");
		}

		private static void CheckInvalidatorType(Object invalidator)
		{
			if (!(invalidator is INotifyPropertyChanged))
				throw new ArgumentException("Invalidator object must implement INotifyPropertyChanged");
		}
	}
}
