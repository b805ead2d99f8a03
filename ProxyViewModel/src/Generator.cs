/*
 * Builds proxy subclasses at run time and caches one per requested type. All proxies live in a
 * single run-only dynamic assembly. Each new type gets its own GUID-named module and a unique
 * public name, derives from the requested type, and is filled in by ten emitters that run in a
 * fixed order and share one dictionary. GetProxy holds a lock while it checks the cache and
 * generates, so each type is built once.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;
using ProxyViewModel.Emitors;

namespace ProxyViewModel
{
    internal class Generator
    {
        private readonly AssemblyBuilder _assemblyBuilder;
        /// <summary>
        /// Maps each requested type to its created proxy type; it is read and written only while
        /// _lockObject is held.
        /// </summary>
        private readonly IDictionary<Type, Type> _typesMap = new Dictionary<Type, Type>();
        private readonly object _lockObject = new object();

        public Generator()
        {
            _assemblyBuilder = DefineAssemblyBuilder();
        }

        private AssemblyBuilder DefineAssemblyBuilder(string name = "ObservablePropertiesAssembly")
        {
            return AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName() { Name = "ObservablePropertiesAssembly" }, AssemblyBuilderAccess.Run);
        }

        public Type GetProxy<T>(params object[] constructorParameters)
        {
            // Monitor.Enter with Exit in a finally block acts like a lock statement: a second
            // caller asking for the same type waits, then finds the cached entry.
            Monitor.Enter(_lockObject);
            try
            {
                if (!_typesMap.ContainsKey(typeof(T)))
                {
                    GenerateType(typeof(T));
                }

                return _typesMap[typeof(T)];
            }
            finally
            {
                Monitor.Exit(_lockObject);
            }
        }

        private void GenerateType(Type inputType)
        {
            var module = _assemblyBuilder.DefineDynamicModule(Guid.NewGuid().ToString());
            var typeBuilder = module.DefineType(GenerateTypeName(inputType), TypeAttributes.Public);

            typeBuilder.SetParent(inputType);

            foreach (var emitor in GetEmitors(typeBuilder, inputType))
            {
                emitor.Emit();
            }

            // The entry is added only after CreateType succeeds; if an emitter or CreateType
            // throws, no entry exists and a later call tries again in a fresh module.
            _typesMap.Add(inputType, typeBuilder.CreateType());
        }

        private string GenerateTypeName(Type inputType)
        {
            // For a type named Person this gives Person_ followed by the GUID with its dashes
            // turned into underscores, so every generated name is unique.
            return string.Format("{0}_{1}", inputType.Name, Guid.NewGuid().ToString().Replace("-", "_"));
        }

        private List<EmitorBase> GetEmitors(TypeBuilder builder, Type operatable)
        {
            var list = new List<EmitorBase>();
            // The shared dictionary is how emitters pass results on, so order matters:
            // RaisePropertyChangedMethodEmitor stores the raise method before
            // PropertyValidationEmitor reads it.
            var dictionary = new Dictionary<string, object>();

            list.Add(new NotifyPropertyChangeEmitor(builder, operatable, dictionary));
            list.Add(new RaisePropertyChangedMethodEmitor(builder, operatable, dictionary));
            list.Add(new ContainedViewModelEmitor(builder, operatable, dictionary));
            list.Add(new DispatcherEmitor(builder, operatable, dictionary));
            list.Add(new PropertyValidationEmitor(builder, operatable, dictionary));
            list.Add(new PropertyOverrideEmitor(builder, operatable, dictionary));
            list.Add(new ValidatableViewModelEmitor(builder, operatable, dictionary));
            list.Add(new CommandsContainerEmitor(builder, operatable, dictionary));
            list.Add(new CommandsEmitor(builder, operatable, dictionary));
            list.Add(new ConstructorsEmitor(builder, operatable, dictionary));

            return list;
        }
    }
}
