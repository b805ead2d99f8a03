using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using ProxyViewModel.Attributes;
using System.Threading;
using System.Windows.Threading;

namespace ProxyViewModel.Messaging
{
    /// <summary>
    /// Responsible for enabling communication between view models
    /// </summary>
    internal class MessengerManager
    {
        /// <summary>
        /// Holds the map between the view model types and their instances ( can be more than one )
        /// </summary>
        private static readonly IDictionary<Type, IList<WeakReference>> _typeAndVmMap = new Dictionary<Type, IList<WeakReference>>();

        /// <summary>
        /// Holds the map between the contract and the type and message methods that are associated with this contract
        /// </summary>
        private static readonly IDictionary<MessageContract, IList<TypeAndMethodTuple>> _messageContractAndTypeMethodMap =
            new Dictionary<MessageContract, IList<TypeAndMethodTuple>>();

        /// <summary>
        /// Holds the view model types that has already been analyzed ( by reflection ) in this application
        /// </summary>
        private static readonly IList<Type> _analyzedTypes = new List<Type>();

        /// <summary>
        /// This map holds the value of whether a specific method in the messenger is supposed to be run on a ThreadPool Thread or not
        /// </summary>
        private static readonly IDictionary<MethodInfo, bool> _methodOnNewThreadMap = new Dictionary<MethodInfo, bool>();

        /// <summary>
        /// Guards the type, contract and instance maps while a view model is registered and while
        /// PublishMessage reads them.
        /// </summary>
        private static object _lock = new object();
        /// <summary>
        /// Guards the map of methods that run on a ThreadPool thread.
        /// </summary>
        private static object _onNewThreadLock = new object();
        /// <summary>
        /// Methods with this exact name are treated as message receivers even when they carry no
        /// attribute.
        /// </summary>
        private static readonly string MessageMethodName = "OnViewModelMessageRecieved";

        /// <summary>
        /// Responsible for registering a new view model with the Messenger
        /// The view model can be either a source of a message or receiever ( or both )
        /// </summary>
        /// <param name="viewModel">The view model that is registered as a sender or received for messages</param>
        /// <remarks>
        /// The view model is registered as a message reciever when it has methods marked with the MessageReciever attribute
        /// or methods named OnViewModelMessageRecieved; if it has none of these
        /// the method will return immediatley and nothing will occur ( the view model won't be considered in the set of possible message recievers )
        /// </remarks>
        public static void RegisterViewModel(object viewModel)
        {
            // A null view model throws here, before the lock is taken.
            var viewModelSourceType = viewModel.GetType();

            // Making sure that no other thread tries to register a view model while it's being analyzed

            Monitor.Enter(_lock);
            // The lock is released in the finally block on every path, including the early return
            // and any reflection exception.
            try
            {
                // Only one instance of the same type has to be analyzed, so we check whether the view model
                // type wasn't registered already
                if (!_analyzedTypes.Contains(viewModelSourceType))
                {
                    // We collect all the message contracts ( if there are any ) that are defined by the view model type
                    IDictionary<MethodInfo, MessageContract>
                        typeMessageContracts = CollectMessagingContracts(viewModelSourceType);

                    // If no message contracts where found we return immediatley
                    if (typeMessageContracts.Count == 0)
                    {
                        // The type is never added to the analyzed list here, so each later
                        // instance of a type with no receivers is analyzed again and is never
                        // stored as an instance.
                        return;
                    }

                    // Storing the messages contracts and their associated types
                    foreach (var messageReciever in typeMessageContracts.Keys)
                    {
                        // Two methods with the same parameter types and selector produce equal
                        // contracts, so both are listed under that one contract.
                        var contract = typeMessageContracts[messageReciever];
                        if (!_messageContractAndTypeMethodMap.ContainsKey(contract))
                        {
                            _messageContractAndTypeMethodMap[contract] =
                                new List<TypeAndMethodTuple>();
                        }
                        // A type is analyzed only once, so each receiver method of a type is
                        // listed once however many instances are registered.
                        _messageContractAndTypeMethodMap[contract].Add(new TypeAndMethodTuple(viewModelSourceType, messageReciever));
                    }
                }

                // Regardless we store the instance
                // Only a weak reference is held so the view model can still be collected
                if (!_typeAndVmMap.ContainsKey(viewModelSourceType))
                {
                    // Instances are grouped by their runtime type, which is the generated proxy
                    // type when created through the factory.
                    _typeAndVmMap[viewModelSourceType] = new List<WeakReference>();
                }

                // Every call adds a new entry, so registering the same instance twice makes it
                // receive each message twice. Entries of collected view models are dropped first.
                ((List<WeakReference>)_typeAndVmMap[viewModelSourceType]).RemoveAll(e => !e.IsAlive);
                _typeAndVmMap[viewModelSourceType].Add(new WeakReference(viewModel));
                // This runs for types that were already analyzed too, so the list can hold the
                // same type many times; only Contains is ever asked of it.
                _analyzedTypes.Add(viewModelSourceType);
            }
            finally
            {
                Monitor.Exit(_lock);
            }
        }

        /// <summary>
        /// Analyzes a type of a given view model and collects all its message reciever signitures
        /// </summary>
        /// <param name="viewModelSourceType">The view model type that sourecs the mesage</param>
        private static IDictionary<MethodInfo, MessageContract> CollectMessagingContracts(Type viewModelSourceType)
        {
            // Keyed by method, so each receiver method gets exactly one contract.
            IDictionary<MethodInfo, MessageContract> result = new Dictionary<MethodInfo, MessageContract>();
            // A receiver must return void and take at least one parameter; a method matching the
            // name or attribute but taking none is ignored.
            var messageRecievers = viewModelSourceType.GetMethods(
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    .Where(e => (e.GetCustomAttributes(true).OfType<MessageRecieverAttribute>().Count() > 0 || e.Name.Equals(MessageMethodName))
                     && e.ReturnType == typeof(void) && e.GetParameters().Length > 0).ToList();

            // Creating the message contracts for all the message recievers
            messageRecievers.ForEach(
                e =>
                    result.Add(e, 
                    new MessageContract(e.GetParameters().Select(p => p.ParameterType).ToArray(),
                        e.GetCustomAttributes(true).OfType<MessageRecieverAttribute>().Count() == 1 ? e.GetCustomAttributes(true).OfType<MessageRecieverAttribute>().First().Selector : String.Empty)));
            // Methods with exactly one MessageReciever attribute use its Selector; all others,
            // including name-only receivers, use String.Empty as the selector.
            return result;
        }

        /// <summary>
        /// Responsible for raising messages and routing them to their recievers
        /// </summary>
        /// <param name="selector">identify distinatly the message that is sent</param>
        /// <param name="messageParameters">The message parameters, this can constitute of whatever data is needed for processing the message</param>
        public static void PublishMessage(string selector, params object[] messageParameters)
        {
            // Creating constract based on passed parameters; a null argument stands for an object
            var contract = new MessageContract(messageParameters.Select(e => e == null ? typeof(object) : e.GetType()).ToArray(), selector);

            // The maps are read under the lock that registration writes them under
            Monitor.Enter(_lock);
            try
            {
                // No contract found do nothing
                if (!_messageContractAndTypeMethodMap.ContainsKey(contract))
                {
                    // The contract is built from the runtime types of the arguments, so an argument of
                    // a derived type does not match a receiver declared with the base type.
                    return;
                }

                // Contract was found - routing the message to its message reciever/s
                foreach (TypeAndMethodTuple tuple in _messageContractAndTypeMethodMap[contract])
                {
                    // Every live instance of the receiving type gets the message, not only the one
                    // that sent it.
                    foreach (var viewModel in _typeAndVmMap[tuple.Type])
                    {
                        // The target is read once into a strong local so the instance cannot be
                        // collected before the queued work item runs.
                        object target = viewModel.Target;
                        // If the view model is null it means it was already GCed and therefore no need to take its message reciever method into consideration
                        if (target != null)
                        {
                            // Every delivery starts on a ThreadPool thread, so publishing never waits
                            // for receivers and receivers run in no fixed order.
                            ThreadPool.QueueUserWorkItem(delegate
                                {
                                    // Receivers marked OnNewThread, and any target that has no
                                    // Dispatcher, run directly on the ThreadPool thread.
                                    if (CallOnNewThread(tuple.MethodInfo) || !(target is IDispatcherContainer))
                                    {
                                        // messageParameters are passed in the same order as the
                                        // receiver's parameters, since the contract matched their
                                        // types by position.
                                        tuple.MethodInfo.Invoke(target, messageParameters);
                                        return;
                                    }
                                    ((IDispatcherContainer)target).Dispatcher.Invoke(new Action(() => tuple.MethodInfo.Invoke(target, messageParameters)), DispatcherPriority.Send);
                                });
                        }
                    }
                }
            }
            finally
            {
                Monitor.Exit(_lock);
            }
        }

        /// <summary>
        /// Checks if this messenger method is supposed to run on new thread or not
        /// </summary>
        /// <param name="messageReciever">The messebger method info</param>
        /// <returns>True if the messenger method should run on a new thread, false otherwise</returns>
        private static bool CallOnNewThread(MethodInfo messageReciever)
        {
            // The map is read and written under the lock, as several pool threads ask at once.
            Monitor.Enter(_onNewThreadLock);
            try
            {
                // If we already checked it, return it's on new thread value
                if (_methodOnNewThreadMap.ContainsKey(messageReciever))
                {
                    // A cached answer is reused so the attribute is read only once per method.
                    return _methodOnNewThreadMap[messageReciever];
                }

                // Otherwise, if it doesn't have a custom MessageReciever attribute I will return false,
                // in any other case I will return the value of OnNewThread property of that custom attribute
                bool result = false;
                // A method found only by name has no attribute and so defaults to the Dispatcher
                // path.
                var customAttr = messageReciever.GetCustomAttributes(typeof(MessageRecieverAttribute), true).OfType<MessageRecieverAttribute>().FirstOrDefault();
                if (customAttr != null)
                {
                    result = customAttr.OnNewThread;
                }
                _methodOnNewThreadMap[messageReciever] = result; 
                return result;
            }
            finally
            {
                Monitor.Exit(_onNewThreadLock);
            }
        }

        #region Nested Type: TypeAndMethodTuple

        /// <summary>
        /// Links a receiver method to the view model type that declares it, so a contract can be
        /// resolved to live instances.
        /// </summary>
        internal class TypeAndMethodTuple
        {
            private readonly MethodInfo _methodInfo;
            private readonly Type _type;

            public TypeAndMethodTuple(Type type, MethodInfo methodInfo)
            {
                _type = type;
                _methodInfo = methodInfo;
            }

            /// <summary>
            /// The method info of the message reciever
            /// </summary>
            public MethodInfo MethodInfo
            {
                get { return _methodInfo; }
            }

            /// <summary>
            /// The type of the view model
            /// </summary>
            public Type Type
            {
                get { return _type; }
            }
        }

        #endregion
    }
}
