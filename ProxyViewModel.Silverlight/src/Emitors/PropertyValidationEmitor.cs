/*
 * Adds validation support to a dynamically built proxy type. For each public virtual property of
 * the base type that carries attributes derived from ValidatorBaseAttribute, it registers those
 * validators with ValidationManager under the type builder and property name, then emits three
 * companion properties for that property. If at least one property qualifies, it also emits a
 * private IsValid(string, object) method that defers to ValidationManager.IsValid, and it
 * publishes that method in the shared parameters dictionary. The emitted setters call the
 * RaisePropertyChanged method stored under RaisePropertyChangedMethodKey, so
 * RaisePropertyChangedMethodEmitor must run first; the Generator's emitor list places it first.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Reflection;
using System.Reflection.Emit;
using System.Linq;
using ProxyViewModel.Attributes;

namespace ProxyViewModel.Emitors
{
    public class PropertyValidationEmitor : EmitorBase
    {
        public PropertyValidationEmitor(TypeBuilder typeBuilder, Type operatable, IDictionary<string, object> parameters) : base(typeBuilder, operatable, parameters)
        {
        }

        protected override void EmitContent()
        {
            // Records whether any property had validators. IsValid is emitted once, after the
            // loop, and only in that case, so a type with no validated properties gets no
            // validation members at all.
            bool generateIsValidMethod = false;
            foreach (var info in ReflectionHelper.GetPublicVirtualProperties(Operatable))
            {
                // Passing true also returns attributes inherited from overridden declarations.
                // Only attributes deriving from ValidatorBaseAttribute count.
                var attributes = info.GetCustomAttributes(true).OfType<ValidatorBaseAttribute>().ToArray();
                if (attributes.Length > 0)
                {
                    attributes.ToList().ForEach(e =>
                                                    {
                                                        // Each validator is stored on its own, so a property
                                                        // with three validator attributes causes three
                                                        // StoreValidator calls under the same property name.
                                                        ValidationManager.StoreValidator(TypeBuilder, info.Name, e);
                                                    });
                    GenerateValidationProperties(info);
                    generateIsValidMethod = true;
                }
            }
            if (generateIsValidMethod)
            {
                GenerateValidationMethod();                
            }
        }

        private void GenerateValidationMethod()
        {
            // The emitted IL amounts to returning ValidationManager.IsValid(GetType(), first
            // argument, second argument, this). GetType is called on the instance, so the object's
            // runtime type is passed rather than the base type.
            var validationMethod = TypeBuilder.DefineMethod("IsValid",
                                                         MethodAttributes.Private |
                                                         MethodAttributes.Final,
                                                         typeof(bool),
                                                         new[] { typeof(string), typeof(object) });

            ILGenerator il = validationMethod.GetILGenerator();
            il.DeclareLocal(typeof(bool));
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Call, Operatable.GetMethod("GetType"));
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Ldarg_2);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Call, typeof (ValidationManager).GetMethod("IsValid"));
            il.Emit(OpCodes.Stloc_0);
            var label = il.DefineLabel();
            // The short branch targets the label marked directly after it, so it has no effect:
            // the value stored in local 0 is loaded and returned.
            il.Emit(OpCodes.Br_S, label);
            il.MarkLabel(label);
            il.Emit(OpCodes.Ldloc_0);
            il.Emit(OpCodes.Ret);
            // Later emitors share this dictionary and can find the method under
            // ValidationFunctionKey. The key stays unset when no property has validators.
            CurrentParameters[Parameters.ValidationFunctionKey] = validationMethod;
        }

        private void GenerateValidationProperties(PropertyInfo info)
        {
            // For a property named Age this yields AgeLastValidationMessage, IsValidAge and
            // AgeValidationErrors.
            var errorMessageName = string.Format("{0}LastValidationMessage", info.Name);
            var isValidPropertyName = string.Format("IsValid{0}", info.Name);
            var validationErrorsPropertyName = string.Format("{0}ValidationErrors", info.Name);

            var lastValidationErrorProperty = TypeBuilder.DefineProperty(errorMessageName, PropertyAttributes.HasDefault, typeof(string), new[] { typeof(string) });
            var isValidProperty = TypeBuilder.DefineProperty(isValidPropertyName, PropertyAttributes.HasDefault, typeof(bool), new[] { typeof(bool) });
            var validationErrorsProperty = TypeBuilder.DefineProperty(validationErrorsPropertyName, PropertyAttributes.HasDefault, typeof(ObservableCollection<string>), new[] { typeof(ObservableCollection<string>) });


            // Each helper adds a private backing field named with a leading underscore, such as
            // _IsValidAge. Only the message and IsValid properties get setters; the errors
            // collection is get-only.
            GenerateSetterAndGetterForValidationMessageProperty(lastValidationErrorProperty);
            GenerateSetterAndGetterForIsValidProperty(isValidProperty);
            GenerateValidationMessagesProperty(validationErrorsProperty);
        }


        private void GenerateSetterAndGetterForValidationMessageProperty(PropertyBuilder lastValidationErrorProperty)
        {
            // No initializer method is registered for this field, so the message stays null until
            // it is first set.
            var lastValidationErrorField = TypeBuilder.DefineField(string.Format("_{0}", lastValidationErrorProperty.Name), typeof(string), FieldAttributes.Private);

            // The getter copies the field into local 0 and returns it. The branch to the label
            // that follows it does not change the value.
            var getter = TypeBuilder.DefineMethod(string.Format("get_{0}", lastValidationErrorProperty.Name), MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.HideBySig, typeof(string), Type.EmptyTypes);
            var il = getter.GetILGenerator();
            il.DeclareLocal(typeof(string));
            il.Emit(OpCodes.Nop);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, lastValidationErrorField);
            il.Emit(OpCodes.Stloc_0);
            var label = il.DefineLabel();
            il.Emit(OpCodes.Br_S, label);
            il.MarkLabel(label);
            il.Emit(OpCodes.Ldloc_0);
            il.Emit(OpCodes.Ret);
            lastValidationErrorProperty.SetGetMethod(getter);
            // Setting the message raises PropertyChanged with the property's name, but only when
            // the new value compares unequal to the stored one.
            lastValidationErrorProperty.SetSetMethod(GenerateObservableSetter(lastValidationErrorProperty, lastValidationErrorField));
        }
        private void GenerateSetterAndGetterForIsValidProperty(PropertyBuilder isValidProperty)
        {
            var isValidField = TypeBuilder.DefineField(string.Format("_{0}", isValidProperty.Name), typeof(bool), FieldAttributes.Private);
            // Passes CallMethodOnConsturction a private method that stores true in the field.
            // Without it the field would hold false, the bool default, so every validated property
            // would read as invalid before any validation ran.
            CallMethodOnConsturction(DefaultFieldToTrue(isValidField));
            var getter = TypeBuilder.DefineMethod(string.Format("get_{0}", isValidProperty.Name), MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.HideBySig, typeof(bool), Type.EmptyTypes);
            var il = getter.GetILGenerator();
            il.DeclareLocal(typeof(bool));
            il.Emit(OpCodes.Nop);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, isValidField);
            il.Emit(OpCodes.Stloc_0);
            var label = il.DefineLabel();
            il.Emit(OpCodes.Br_S, label);
            il.MarkLabel(label);
            il.Emit(OpCodes.Ldloc_0);
            il.Emit(OpCodes.Ret);
            isValidProperty.SetGetMethod(getter);
            isValidProperty.SetSetMethod(GenerateObservableSetter(isValidProperty, isValidField));
        }

        private void GenerateValidationMessagesProperty(PropertyBuilder validationErrorsProperty)
        {
            var validationErrorsField = TypeBuilder.DefineField(
                                                        string.Format("_{0}", validationErrorsProperty.Name),
                                                        typeof(ObservableCollection<string>),
                                                        FieldAttributes.Private);
            // Likewise passes a method that assigns a new empty ObservableCollection<string>. The
            // property has no setter, so without this the getter would return null.
            CallMethodOnConsturction(DeclareErrorMessagesCollection(validationErrorsField));

            var getter = TypeBuilder.DefineMethod(string.Format("get_{0}", validationErrorsProperty.Name), MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.HideBySig, typeof(ObservableCollection<string>), Type.EmptyTypes);

            var il = getter.GetILGenerator();

            // The getter returns the field's current reference directly, so callers work on the
            // collection instance the object holds.
            il.Emit(OpCodes.Nop);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, validationErrorsField);
            il.Emit(OpCodes.Nop);
            il.Emit(OpCodes.Ret);
            validationErrorsProperty.SetGetMethod(getter);
        }

        /// <summary>
        /// Emits set_X(value). When value and the field compare equal under ceq, it returns at
        /// once; otherwise it stores the value and raises PropertyChanged for X. ceq compares bools
        /// by value, and strings and collections by reference. Example: setting IsValidAge to true
        /// while it is already true does nothing, while setting it to false stores false and raises
        /// the event for "IsValidAge".
        /// </summary>
        private MethodBuilder GenerateObservableSetter(PropertyBuilder info, FieldBuilder field)
        {
            var setterBuilder = TypeBuilder.DefineMethod(string.Format("set_{0}", info.Name), MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.HideBySig, null, new[] { info.PropertyType });
            var il = setterBuilder.GetILGenerator();
            il.DeclareLocal(typeof(bool));
            il.Emit(OpCodes.Nop);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, field);
            il.Emit(OpCodes.Ceq);
            il.Emit(OpCodes.Stloc_0);
            il.Emit(OpCodes.Ldloc_0);
            var label = il.DefineLabel();
            il.Emit(OpCodes.Brtrue_S, label);
            il.Emit(OpCodes.Nop);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Stfld, field);
            // The raise method is read from the shared parameters, which
            // RaisePropertyChangedMethodEmitor must already have filled.
            PropertyOverrideEmitor.InvokeRaisePropertyChanged(il, info.Name, GetParameter<MethodInfo>(Parameters.RaisePropertyChangedMethodKey));
            il.MarkLabel(label);
            il.Emit(OpCodes.Ret);
            return setterBuilder;
        }

        /// <summary>
        /// A static form of the same setter, for callers that supply their own TypeBuilder and
        /// raise method. The attributes default to a public special-name method, but callers can
        /// pass others, such as a private setter.
        /// </summary>
        public static MethodBuilder GenerateObservableSetter(PropertyBuilder info, FieldBuilder field, TypeBuilder typeBuilder, MethodInfo raisePropertyChanged, MethodAttributes attributes = MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.HideBySig)
        {
            var setterBuilder = typeBuilder.DefineMethod(string.Format("set_{0}", info.Name), attributes, null, new[] { info.PropertyType });
            var il = setterBuilder.GetILGenerator();
            il.DeclareLocal(typeof(bool));
            il.Emit(OpCodes.Nop);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, field);
            il.Emit(OpCodes.Ceq);
            il.Emit(OpCodes.Stloc_0);
            il.Emit(OpCodes.Ldloc_0);
            var label = il.DefineLabel();
            il.Emit(OpCodes.Brtrue_S, label);
            il.Emit(OpCodes.Nop);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Stfld, field);
            PropertyOverrideEmitor.InvokeRaisePropertyChanged(il, info.Name, raisePropertyChanged);
            il.MarkLabel(label);
            il.Emit(OpCodes.Ret);
            return setterBuilder;
        }


        private MethodInfo DeclareErrorMessagesCollection(FieldBuilder field)
        {
            // For the field _AgeValidationErrors the method is named
            // Intialize_AgeValidationErrors. It is private, takes no parameters and only assigns
            // the field.
            var builder = TypeBuilder.DefineMethod(string.Format("Intialize{0}", field.Name), MethodAttributes.Private, typeof(void), Type.EmptyTypes);
            var il = builder.GetILGenerator();

            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Newobj, typeof(ObservableCollection<string>).GetConstructor(Type.EmptyTypes));
            il.Emit(OpCodes.Stfld, field);
            il.Emit(OpCodes.Ret);
            return builder;
        }

        private MethodInfo DefaultFieldToTrue(FieldBuilder field)
        {
            // For the field _IsValidAge this defines SetIsValid_IsValidAge, which pushes 1 (true)
            // and stores it in the field.
            var builder = TypeBuilder.DefineMethod(string.Format("SetIsValid{0}", field.Name), MethodAttributes.Private, typeof(void), Type.EmptyTypes);
            var il = builder.GetILGenerator();

            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldc_I4_1);
            il.Emit(OpCodes.Stfld, field);
            il.Emit(OpCodes.Ret);
            return builder;
        }
    }
}
