/*
 * Routes messages between view models by reflection. Registration scans a view model's type for
 * receiver methods, files each under a contract of parameter types and selector, and holds every
 * registered instance weakly under its type. Publishing builds a contract from the runtime
 * argument types and a selector. It then queues one call on the thread pool for each live instance
 * of each matching type, where the call runs directly or is posted to the view model's Dispatcher.
 * The type and contract maps are used only under one lock, and another lock guards the per-method
 * thread flag cache.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using MethodAttributes = System.Reflection.MethodAttributes;
using ProxyViewModel.Attributes;
using System.Windows.Threading;
using ProxyViewModel.Commands;

namespace ProxyViewModel.Messaging
{
    internal class MessengerManager
    {

        /// <summary>
        /// Guards the type, contract and analyzed-type collections for both registration and
        /// publishing.
        /// </summary>
        private static object _lock = new object();
        private static object _onNewThreadLock = new object();        
        /// <summary>
        /// Every type with a receiver in the contract map also has an entry here, because both are
        /// filled in the same locked pass.
        /// </summary>
        private static readonly Dictionary<Type, IList<WeakReference>> _typeAndVmMap = new Dictionary<Type, IList<WeakReference>>();
        private static readonly Dictionary<MessageContract, IList<TypeAndMethodTuple>> _messageContractAndTypeMethodMap =
            new Dictionary<MessageContract, IList<TypeAndMethodTuple>>();
        /// <summary>
        /// Once a type's receivers are filed, a further instance of that type only adds its weak
        /// reference.
        /// </summary>
        private static readonly List<Type> _analyzedTypes = new List<Type>();

        /// <summary>
        /// Caches each receiver's OnNewThread flag so the attribute is read once per method.
        /// </summary>
        private static readonly Dictionary<MethodInfo, bool> _methodOnNewThreadMap = new Dictionary<MethodInfo, bool>();

        /// <summary>
        /// A method with this name counts as a receiver even without the attribute, and then gets
        /// an empty selector.
        /// </summary>
        private static readonly string MessageMethodName = "OnViewModelMessageRecieved";


        #region Public methods

        public static void RegisterViewModel(object viewModel)
        {
            var type = viewModel.GetType();
            lock (_lock)
            {
                if (!_analyzedTypes.Contains(type))
                {
                    var methodContractMap = CollectMessagingContracts(type);
                    if (methodContractMap.Count == 0)
                    {
                        // A type with no receivers is neither recorded as analyzed nor kept, so it
                        // is scanned again on each registration and its instances get no messages.
                        return;
                    }

                    foreach (var method in methodContractMap.Keys)
                    {
                        var contract = methodContractMap[method];
                        if(!_messageContractAndTypeMethodMap.ContainsKey(contract))
                        {
                            _messageContractAndTypeMethodMap[contract] = new List<TypeAndMethodTuple>();
                        }
                        _messageContractAndTypeMethodMap[contract].Add(new TypeAndMethodTuple(type, method));
                    }

                }

                if (!_typeAndVmMap.ContainsKey(type))
                {
                    _typeAndVmMap[type] = new List<WeakReference>();
                }
                // A weak reference lets collected view models drop out, and publishing skips any
                // reference whose target has gone; such references are removed here.
                ((List<WeakReference>)_typeAndVmMap[type]).RemoveAll(e => !e.IsAlive);
                _typeAndVmMap[type].Add(new WeakReference(viewModel));
                _analyzedTypes.Add(type);
            }
        }

        /// <summary>
        /// Picks instance methods of any visibility that carry the receiver attribute or have the
        /// receiver name, return void and take at least one parameter, and keys each by a contract
        /// of its declared parameter types. The selector comes from the attribute only when exactly
        /// one is found and is empty otherwise; for example an unmarked
        /// OnViewModelMessageRecieved(string text) gets ([string], empty selector).
        /// </summary>
        private static IDictionary<MethodInfo, MessageContract> CollectMessagingContracts(Type viewModelSourceType)
        {
            IDictionary<MethodInfo, MessageContract> result = new Dictionary<MethodInfo, MessageContract>();
            
            var messageCategorizedMethods =
                viewModelSourceType.GetMethods(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public).Where(e =>
                                                       (e.GetCustomAttributes(true).OfType<MessageRecieverAttribute>().
                                                            Count() > 0 || e.Name.Equals(MessageMethodName)) &&
                                                       e.ReturnType == typeof (void) && e.GetParameters().Length > 0)
                    .ToList();
            messageCategorizedMethods.ForEach(e => result.Add(e, 
                        new MessageContract(e.GetParameters().Select(p=>p.ParameterType).ToArray(),
                        e.GetCustomAttributes(true).OfType<MessageRecieverAttribute>().Count() == 1 ?
                           e.GetCustomAttributes(true).OfType<MessageRecieverAttribute>().First().Selector : string.Empty)
                ));

            return result;
        }

        /// <summary>
        /// The contract comes from the runtime types of the arguments, so a receiver declared with
        /// a base type or interface parameter will not match. A null argument stands for an object.
        /// </summary>
        public static void PublishMessage(string selector, params object[] messageParameters)
        {
            // For example, PublishMessage("Saved", 5, null) builds the contract ([int, object],
            // "Saved").
            var contract = new MessageContract(messageParameters.Select(e=>e == null ? typeof(object) : e.GetType()).ToArray(), selector);
            // Read under the registration lock.
            lock (_lock)
            {
                if(!_messageContractAndTypeMethodMap.ContainsKey(contract))
                {
                    return;
                }

                foreach (var tuple in _messageContractAndTypeMethodMap[contract])
                {
                    foreach(var weakRef in _typeAndVmMap[tuple.Type])
                    {
                        // The target is read once, so it cannot be collected between the check
                        // and the delivery.
                        var viewModel = weakRef.Target;
                        if(viewModel != null)
                        {
                            // Delivery is asynchronous: this method returns once the calls are
                            // queued, and every receiver is handed the same argument array.
                            ThreadPool.QueueUserWorkItem(e =>
                            {
                                // Receivers marked to run on a new thread, and view models without
                                // a dispatcher, run on the pool thread itself; the rest are posted
                                // to their dispatcher.
                                if (CallOnNewThread(tuple.MethodInfo) || !(viewModel is IDispatcherContainer))
                                {
                                    tuple.MethodInfo.Invoke(viewModel, messageParameters);
                                }
                                else
                                {
                                    var dispatcher = ((IDispatcherContainer)viewModel).Dispatcher;
                                    dispatcher.BeginInvoke(new Action(()=> tuple.MethodInfo.Invoke(viewModel, messageParameters)));
                                }
                                
                            });                        
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Takes the flag from the first receiver attribute and caches it per method; a method
        /// found only by its name has no attribute and yields false.
        /// </summary>
        private static bool CallOnNewThread(MethodInfo messageReciever)
        {
            // The map is read and written under the lock, as several pool threads ask at once.
            lock(_onNewThreadLock)
            {
                if(_methodOnNewThreadMap.ContainsKey(messageReciever))
                {
                    return _methodOnNewThreadMap[messageReciever];
                }

                var onNewThreadValue = false;
                var attribute = messageReciever.GetCustomAttributes(typeof (MessageRecieverAttribute), true).OfType<MessageRecieverAttribute>().
                    FirstOrDefault();
                if(attribute != null)
                {
                    onNewThreadValue = attribute.OnNewThread;
                }
                _methodOnNewThreadMap[messageReciever] = onNewThreadValue;
                return onNewThreadValue;
            }
        }

        #endregion


        /// <summary>
        /// Pairs a view model type with one of its receiver methods under a contract; the type is
        /// used to find the live instances to invoke on.
        /// </summary>
        internal class TypeAndMethodTuple
        {
            private readonly Type _type;
            private readonly MethodInfo _methodInfo;

            public TypeAndMethodTuple(Type type, MethodInfo methodInfo)
            {
                _type = type;
                _methodInfo = methodInfo;
            }

            public MethodInfo MethodInfo
            {
                get
                {
                    return _methodInfo;
                }
            }

            public Type Type
            {
                get
                {
                    return _type;
                }
            }
        }

    }
}
