/*
 * Adds IValidatableViewModel to the proxy type under construction by defining two private fields,
 * a private method that fills them, and the ValidationMessages and IsViewModelValid properties
 * that expose them. The filling method is only defined here and handed to
 * CallMethodOnConsturction, so the fields are set when an instance is built. The IsViewModelValid
 * setter needs the notifier method stored under RaisePropertyChangedMethodKey, so this emitor must
 * run after RaisePropertyChangedMethodEmitor, as it does in the Generator's emitor list.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Reflection.Emit;

namespace ProxyViewModel.Emitors
{
    /// <summary>
    /// Implements IValidatableViewModel with a ValidationMessages collection and an
    /// IsViewModelValid flag, both set up when the object is constructed.
    /// </summary>
    public class ValidatableViewModelEmitor : EmitorBase
    {
        /// <summary>
        /// The parameters dictionary is the one shared by all emitors of the same proxy type, which
        /// is how this emitor reads the notifier method.
        /// </summary>
        public ValidatableViewModelEmitor(TypeBuilder typeBuilder, Type operatable, IDictionary<string, object> parameters) : base(typeBuilder, operatable, parameters)
        {
        }

        protected override void EmitContent()
        {
            TypeBuilder.AddInterfaceImplementation(typeof(IValidatableViewModel));
            var validationMessagesField = TypeBuilder.DefineField("_validationMessages",
                                                                  typeof (ObservableCollection<ValidationMessage>),
                                                                  FieldAttributes.Private);
            var isValidField = TypeBuilder.DefineField("_isViewModelValid",
                                                                  typeof (bool),
                                                                  FieldAttributes.Private);
            // The initializer has to exist before it can be registered, so it is built first; the
            // getters only read the fields and never create them.
            CallMethodOnConsturction(InitializeValidationMessages(validationMessagesField, isValidField));
            DefineValidationMessagesProperty(validationMessagesField);
            // This reads RaisePropertyChangedMethodKey, so the notifier must already be in the
            // shared parameters by this point.
            DefineIsViewModelValidProperty(isValidField);
        }

        private MethodBuilder InitializeValidationMessages(FieldBuilder validationMessagesField, FieldBuilder isValidField)
        {
            var builder = TypeBuilder.DefineMethod("InitializeValidationMessagesAndIsValid", MethodAttributes.Private);
            var il = builder.GetILGenerator();
            il.Emit(OpCodes.Nop);
            il.Emit(OpCodes.Ldarg_0);
            // A new, empty collection is created for each instance, so instances never share
            // messages and the getter does not return null after construction.
            il.Emit(OpCodes.Newobj, typeof(ObservableCollection<ValidationMessage>).GetConstructor(Type.EmptyTypes));
            il.Emit(OpCodes.Stfld, validationMessagesField);
            il.Emit(OpCodes.Nop);
            il.Emit(OpCodes.Ldarg_0);
            // The view model starts out valid until some validation marks it otherwise.
            il.Emit(OpCodes.Ldc_I4_1);
            il.Emit(OpCodes.Stfld, isValidField);
            il.Emit(OpCodes.Ret);
            return builder;
        }


        private void DefineIsViewModelValidProperty(FieldBuilder isValidField)
        {
            var info = TypeBuilder.DefineProperty("IsViewModelValid", PropertyAttributes.HasDefault, typeof(bool), new[] { typeof(bool) });
            // The get_ name together with SpecialName in _attributes makes this method the
            // property's accessor, matching the interface's getter.
            var getter = TypeBuilder.DefineMethod("get_IsViewModelValid", _attributes, typeof (bool), Type.EmptyTypes);

            var il = getter.GetILGenerator();
            il.DeclareLocal(typeof(bool));
            il.Emit(OpCodes.Nop);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, isValidField);
            il.Emit(OpCodes.Nop);
            il.Emit(OpCodes.Ret);

            // The setter raises change notification and uses the same virtual, new-slot attributes
            // as the getter, so both accessors can implement the interface.
            info.SetSetMethod(PropertyValidationEmitor.GenerateObservableSetter(info, isValidField, TypeBuilder, GetParameter<MethodInfo>(Parameters.RaisePropertyChangedMethodKey), _attributes));
            info.SetGetMethod(getter);
        }



        /// <summary>
        /// Read-only; consumers change the collection's contents, never the instance itself.
        /// </summary>
        private void DefineValidationMessagesProperty(FieldBuilder validationMessagesField)
        {
            var info = TypeBuilder.DefineProperty("ValidationMessages", PropertyAttributes.HasDefault, typeof(ObservableCollection<ValidationMessage>), new[] { typeof(ObservableCollection<ValidationMessage>) });
            // These are the same attributes as the IsViewModelValid getter, so both getters
            // satisfy the interface in the same way.
            var getter = TypeBuilder.DefineMethod("get_ValidationMessages", _attributes, typeof(ObservableCollection<ValidationMessage>), Type.EmptyTypes);
            
            var il = getter.GetILGenerator();
            il.Emit(OpCodes.Nop);
            il.Emit(OpCodes.Ldarg_0);
            // This returns the instance stored at construction, so callers that add or remove
            // messages all work on that one collection.
            il.Emit(OpCodes.Ldfld, validationMessagesField);
            il.Emit(OpCodes.Nop);
            il.Emit(OpCodes.Ret);

            info.SetGetMethod(getter);
        }
        /// <summary>
        /// Virtual together with NewSlot is needed for these accessors to satisfy the interface's
        /// members implicitly.
        /// </summary>
        private static MethodAttributes _attributes = MethodAttributes.Virtual | MethodAttributes.Public | MethodAttributes.HideBySig | MethodAttributes.NewSlot | MethodAttributes.SpecialName;
    }
}
