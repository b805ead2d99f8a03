/*
 * Creates and caches proxy subclasses: GetProxy returns one generated type per requested base type
 * and builds it on the first request. Building defines a public class that derives from the base
 * type, runs a fixed list of emitors that all share one parameters dictionary, and stores the
 * created type in the map. The emitor order matters, because later emitors read values that
 * earlier ones put into that dictionary, such as the RaisePropertyChanged method.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using ProxyViewModel.Emitors;

namespace ProxyViewModel
{
    internal class Generator
    {
        private readonly AssemblyBuilder _assemblyBuilder;
        private readonly IDictionary<Type, Type> _typesMap = new Dictionary<Type, Type>();
        private readonly object _lockObject = new object();

        public Generator()
        {
            _assemblyBuilder = DefineAssemblyBuilder("ObservablePropertiesAssembly");
        }

        private AssemblyBuilder DefineAssemblyBuilder(string name = "ObservablePropertiesAssembly")
        {
            return AppDomain.CurrentDomain.DefineDynamicAssembly(new AssemblyName() { Name = "ObservablePropertiesAssembly" }, AssemblyBuilderAccess.Run);
        }

        public Type GetProxy<T>(params object[] constructorParameters)
        {
            // The check and the generation happen under one lock, so concurrent first requests for
            // the same type build it only once. Every later request returns the cached type.
            lock (_lockObject)
            {
                if (!_typesMap.ContainsKey(typeof(T)))
                {
                    GenerateType(typeof(T));
                }
                return _typesMap[typeof(T)];
            }
        }

        private void GenerateType(Type inputType)
        {
            // Each generated type gets its own dynamic assembly, and its module is named with a
            // new GUID.
            var moduleBuilder = DefineAssemblyBuilder(inputType.GetType().Name).DefineDynamicModule(Guid.NewGuid().ToString());

            var typeBuilder = moduleBuilder.DefineType(
                                        GenerateTypeName(inputType),
                                        TypeAttributes.Public | TypeAttributes.Class);
            typeBuilder.SetParent(inputType);
            var emitors = GetEmitors(typeBuilder, inputType);
            foreach (var emittor in emitors)
            {
                emittor.Emit();
            }
            // The type is added only after every emitor has finished and CreateType has succeeded.
            // If any step throws, nothing is cached and the next request tries again.
            _typesMap.Add(inputType, typeBuilder.CreateType());

        }
        private string GenerateTypeName(Type inputType)
        {
            // For a base type Person this yields "Person_" followed by a new GUID whose hyphens
            // are replaced by underscores, which gives a distinct type name each time.
            return string.Format("{0}_{1}", inputType.Name, Guid.NewGuid().ToString().Replace("-", "_"));
        }

        private List<EmitorBase> GetEmitors(TypeBuilder builder, Type operatable)
        {
            var emitors = new List<EmitorBase>();
            // A single dictionary instance is passed to every emitor. It is how the emitors hand
            // built members to one another.
            Dictionary<string, object> parameters = new Dictionary<string, object>();

            emitors.Add(new NotifyPropertyChangeEmitor(builder, operatable, parameters));
            emitors.Add(new RaisePropertyChangedMethodEmitor(builder, operatable, parameters));
            emitors.Add(new ContainedViewModelEmitor(builder, operatable, parameters));
            emitors.Add(new DispatcherEmitor(builder, operatable, parameters));
            emitors.Add(new PropertyValidationEmitor(builder, operatable, parameters));
            emitors.Add(new PropertyOverrideEmitor(builder, operatable, parameters));
            emitors.Add(new ValidatableViewModelEmitor(builder, operatable, parameters));
            emitors.Add(new CommandsContainerEmitor(builder, operatable, parameters));
            emitors.Add(new CommandsEmitor(builder, operatable, parameters));
            emitors.Add(new ConstructorsEmitor(builder, operatable, parameters));

            return emitors;
        }

    }
}
