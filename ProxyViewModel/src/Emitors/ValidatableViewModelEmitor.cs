/*
 * Adds validation state to the proxy type being built. EmitContent declares the interface, defines
 * two private backing fields and emits a private initializer that it hands to
 * CallMethodOnConsturction. It then builds the two properties over those fields. The
 * IsViewModelValid setter reads the raise method from the shared parameters, so this emitter must
 * run after the one that stores that method, which is the order Generator uses.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Reflection.Emit;
using System.Windows;
using ProxyViewModel.Attributes;


namespace ProxyViewModel.Emitors
{
    /// <summary>
    /// Makes the proxy implement IValidatableViewModel with a ValidationMessages collection and an
    /// IsViewModelValid flag.
    /// </summary>
    public class ValidatableViewModelEmitor : EmitorBase
    {
        public ValidatableViewModelEmitor(TypeBuilder typeBuilder, Type operatable,
            IDictionary<string, object> parameters)
            : base(typeBuilder, operatable, parameters)
        {

        }

        protected override void EmitContent()
        {
            TypeBuilder.AddInterfaceImplementation(typeof(IValidatableViewModel));

            // Backs ValidationMessages. No setter is emitted for it, so the initializer is the
            // only shown code that assigns it.
            var field = TypeBuilder.DefineField("_validationMessages",
                               typeof(ObservableCollection<ValidationMessage>), FieldAttributes.Private);

            // Stays at the bool default of false until the initializer stores true.
            var validField = TypeBuilder.DefineField("_isViewModelValid",
                               typeof(bool), FieldAttributes.Private);

            
            // The collection is created and the flag set to true at construction, so a new view
            // model counts as valid and its message list is never null.
            CallMethodOnConsturction(InitializeValidationMessages(field,validField));

            DefineValidationMessagesProperty(field);
            DefineIsViewModelValidProperty(validField);

        }

        /// <summary>
        /// Emits a parameterless instance method whose body is this._validationMessages = new
        /// collection; this._isViewModelValid = true.
        /// </summary>
        private MethodBuilder InitializeValidationMessages(FieldBuilder validationMessagesField
            ,FieldBuilder isValidField)
        {
            var method = TypeBuilder.DefineMethod("InitializeValidationMessagesAndIsValid",
                MethodAttributes.Private);

            var il = method.GetILGenerator();
            
            il.Emit(OpCodes.Nop);
            // The instance is loaded before the new collection, so Stfld finds the object beneath
            // the value on the stack.
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Newobj,
                typeof(ObservableCollection<ValidationMessage>).GetConstructor(Type.EmptyTypes));
            il.Emit(OpCodes.Stfld, validationMessagesField);

            il.Emit(OpCodes.Nop);
            il.Emit(OpCodes.Ldarg_0);
            // Ldc_I4_1 pushes 1, which the bool field stores as true.
            il.Emit(OpCodes.Ldc_I4_1);
            il.Emit(OpCodes.Stfld, isValidField);

            il.Emit(OpCodes.Ret);
            return method;
        }

        /// <summary>
        /// Virtual and public with the VtableLayoutMask bits set, so these accessors can implement
        /// the IValidatableViewModel members.
        /// </summary>
        private static MethodAttributes _attributes = MethodAttributes.Family | MethodAttributes.Public | MethodAttributes.HideBySig| MethodAttributes.SpecialName | MethodAttributes.VtableLayoutMask | MethodAttributes.FamANDAssem | MethodAttributes.Virtual;
        
        private void DefineIsViewModelValidProperty(FieldBuilder isValidField)
        {
            var validProperty = TypeBuilder.DefineProperty("IsViewModelValid",
                PropertyAttributes.HasDefault, typeof(bool), new[] { typeof(bool) });

            // Uses the shared _attributes, so this getter has the same virtual, public flags as
            // the setter built with them below.
            var validMethod = TypeBuilder.DefineMethod("get_IsViewModelValid", _attributes,
                typeof(bool), Type.EmptyTypes);

            var ilValid = validMethod.GetILGenerator();

            ilValid.DeclareLocal(typeof(bool));

            ilValid.Emit(OpCodes.Nop);
            ilValid.Emit(OpCodes.Ldarg_0);
            // The getter returns the field directly and raises nothing. Notification happens only
            // through the setter.
            ilValid.Emit(OpCodes.Ldfld, isValidField);
            ilValid.Emit(OpCodes.Nop);
            ilValid.Emit(OpCodes.Ret);

            // The setter notifies only on a change, using the raise method chosen earlier.
            validProperty.SetSetMethod(PropertyValidationEmitor.GenerateObservableSetter(validProperty, isValidField,TypeBuilder,
                GetParameter<MethodInfo>(Parameters.RaisePropertyChangedMethodKey), _attributes));
            validProperty.SetGetMethod(validMethod);




        }

        private void DefineValidationMessagesProperty(FieldBuilder validationMessagesField)
        {
            var property = TypeBuilder.DefineProperty("ValidationMessages",
                PropertyAttributes.HasDefault, typeof(ObservableCollection<ValidationMessage>),
                new[] {typeof(ObservableCollection<ValidationMessage>)});

            // Only a getter is defined, so callers change the collection's contents rather than
            // replace it. Those changes are announced by the collection's own events, not by
            // PropertyChanged.
            var getter = TypeBuilder.DefineMethod("get_ValidationMessages", _attributes,
                typeof(ObservableCollection<ValidationMessage>), Type.EmptyTypes);

            var il = getter.GetILGenerator();
            
            il.Emit(OpCodes.Nop);

            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, validationMessagesField);

            il.Emit(OpCodes.Nop);
            il.Emit(OpCodes.Ret);

            property.SetGetMethod(getter);
        }
    }
}
