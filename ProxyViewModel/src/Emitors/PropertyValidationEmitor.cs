/*
 * For each public virtual property of the base type that carries validator attributes, this code
 * registers those attributes with ValidationManager under the type being built and the property
 * name. It then emits three companion properties for that property: a last message string, an
 * IsValid flag set to true at construction, and an errors collection created at construction. The
 * two value properties get setters that store a value only when it changes and then call the
 * raise-property-changed method, which an earlier emitter must have stored under
 * RaisePropertyChangedMethodKey. When at least one property was handled, a private IsValid(string,
 * object) method that forwards to ValidationManager.IsValid is emitted and stored under
 * ValidationFunctionKey for later emitters.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using ProxyViewModel.Attributes;

namespace ProxyViewModel.Emitors
{
    public class PropertyValidationEmitor : EmitorBase
    {
        public PropertyValidationEmitor(TypeBuilder typeBuilder, Type operatable, IDictionary<string, object> parameters)
            : base(typeBuilder, operatable, parameters)
        {
            
        }

        protected override void EmitContent()
        {
            // Tracks whether any property got validators, so a type with no validated property
            // gets no IsValid method and no ValidationFunctionKey entry.
            bool modifiedProperties = false;

            foreach (var info in ReflectionHelper.GetPublicVirtualProperties(Operatable))
            {
                // Inherited attributes are included because the argument is true, and only
                // attributes deriving from ValidatorBaseAttribute count; a property with several
                // validators stores each one in turn.
                var attributes = info.GetCustomAttributes(true)
                    .OfType<ValidatorBaseAttribute>().ToArray();

                if (attributes.Length > 0)
                {
                    attributes.ToList().ForEach(e =>
                    {
                        ValidationManager.StoreValidator(TypeBuilder, info.Name, e);
                    });

                    // The companion properties are emitted once per property, however many
                    // validators it carries.
                    GenerateValidationProperties(info);

                    modifiedProperties = true;
                }
            }

            if (modifiedProperties)
                GenerateValidationMethod();
        }

        private void GenerateValidationMethod()
        {
            // The emitted body pushes this.GetType(), the property name (arg 1), the value (arg 2)
            // and this, in that order, calls ValidationManager.IsValid with them and returns its
            // bool. GetType runs on the instance, so it yields the instance's runtime type.
            var method = TypeBuilder.DefineMethod("IsValid",
               MethodAttributes.Private | MethodAttributes.Final,
               typeof(bool),
               new Type[] { typeof(string), typeof(object) });

            var il = method.GetILGenerator();

            il.DeclareLocal(typeof(bool));

            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Call, Operatable.GetMethod("GetType"));
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Ldarg_2);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Call, typeof(ValidationManager).GetMethod("IsValid"));
            il.Emit(OpCodes.Stloc_0);

            Label methodLabel = il.DefineLabel();
            // The branch targets the very next instruction, so the result simply flows through
            // local 0 to the return.
            il.Emit(OpCodes.Br_S, methodLabel);

            il.MarkLabel(methodLabel);

            il.Emit(OpCodes.Ldloc_0);

            il.Emit(OpCodes.Ret);

            // Later emitters find the method under this key; it is private, so only code emitted
            // into this same type can call it directly.
            CurrentParameters[Parameters.ValidationFunctionKey] = method;
        }

        private void GenerateValidationProperties(PropertyInfo info)
        {
            // For a property named Name these give NameLastValidationMessage, IsValidName and
            // NameValidationErrors; each backing field is named with a leading underscore, such as
            // _IsValidName.
            var lastErrorPropertyName = string.Format("{0}LastValidationMessage", info.Name);
            var isValidPropertyName = string.Format("IsValid{0}", info.Name);
            var errorsPropertyName = string.Format("{0}ValidationErrors", info.Name);

            var lastErrorProperty = TypeBuilder.DefineProperty(lastErrorPropertyName, PropertyAttributes.HasDefault, typeof(string), new Type[] { typeof(string) });
            var isValidProperty = TypeBuilder.DefineProperty(isValidPropertyName, PropertyAttributes.HasDefault, typeof(bool), new Type[] { typeof(bool) });
            var validationErrorsProperty = TypeBuilder.DefineProperty(errorsPropertyName, PropertyAttributes.HasDefault, typeof(ObservableCollection<string>),
                new Type[] { typeof(ObservableCollection<string>) });

            GenerateSetterAndGetterForValidationMessageProperty(lastErrorProperty);
            GenerateSetterAndGetterForIsValidProperty(isValidProperty);
            GenerateValidationMessagesProperty(validationErrorsProperty);
        }

        private void GenerateSetterAndGetterForValidationMessageProperty(
            PropertyBuilder lastValidationErrorProperty)
        {
            // Nothing initializes this field, unlike the other two fields, so the message starts
            // out null.
            var field = TypeBuilder.DefineField(string.Format("_{0}",lastValidationErrorProperty.Name),
                typeof(string), FieldAttributes.Private);

            
            // Family | FamANDAssem is 4 | 2 = 6, which is the value of MethodAttributes.Public, so
            // the getter is public; every accessor emitted here uses the same combination.
            var getterMethod = TypeBuilder.DefineMethod(string.Format("get_{0}", lastValidationErrorProperty.Name),
               MethodAttributes.SpecialName | MethodAttributes.HideBySig | MethodAttributes.Family
               | MethodAttributes.FamANDAssem, typeof(string), Type.EmptyTypes);


            var getterMethodIL = getterMethod.GetILGenerator();

            getterMethodIL.DeclareLocal(typeof(string));

            getterMethodIL.Emit(OpCodes.Nop);

            getterMethodIL.Emit(OpCodes.Ldarg_0);
            getterMethodIL.Emit(OpCodes.Ldfld, field);

            getterMethodIL.Emit(OpCodes.Stloc_0);

            Label methodLabel = getterMethodIL.DefineLabel();
            getterMethodIL.Emit(OpCodes.Br_S, methodLabel);

            getterMethodIL.MarkLabel(methodLabel);

            getterMethodIL.Emit(OpCodes.Ldloc_0);
            getterMethodIL.Emit(OpCodes.Ret);


            lastValidationErrorProperty.SetGetMethod(getterMethod);
            // The setter compares with ceq, which compares string references, so assigning an
            // equal string held in a different instance still stores it and raises the change
            // notification.
            lastValidationErrorProperty.SetSetMethod(GenerateObservableSetter(lastValidationErrorProperty, field));
        }

        private void GenerateSetterAndGetterForIsValidProperty(
            PropertyBuilder isValidProperty)
        {
            var field = TypeBuilder.DefineField(string.Format("_{0}", isValidProperty.Name),
                typeof(bool), FieldAttributes.Private);

            // Without this initializer the bool field would start false, so IsValidName would read
            // false before any validation had run.
            CallMethodOnConsturction(DefaultFieldToTrue(field));

            var getterMethod = TypeBuilder.DefineMethod(string.Format("get_{0}", isValidProperty.Name),
               MethodAttributes.SpecialName | MethodAttributes.HideBySig | MethodAttributes.Family
               | MethodAttributes.FamANDAssem, typeof(bool), Type.EmptyTypes);


            var getterMethodIL = getterMethod.GetILGenerator();

            getterMethodIL.DeclareLocal(typeof(bool));

            getterMethodIL.Emit(OpCodes.Nop);

            getterMethodIL.Emit(OpCodes.Ldarg_0);
            getterMethodIL.Emit(OpCodes.Ldfld, field);

            getterMethodIL.Emit(OpCodes.Stloc_0);

            Label methodLabel = getterMethodIL.DefineLabel();
            getterMethodIL.Emit(OpCodes.Br_S, methodLabel);

            getterMethodIL.MarkLabel(methodLabel);

            getterMethodIL.Emit(OpCodes.Ldloc_0);
            getterMethodIL.Emit(OpCodes.Ret);


            isValidProperty.SetGetMethod(getterMethod);
            // Example: with the field true, setting IsValidName to true returns at once; setting
            // it to false stores false and raises a change for IsValidName.
            isValidProperty.SetSetMethod(GenerateObservableSetter(isValidProperty, field));
        }

        private void GenerateValidationMessagesProperty(PropertyBuilder validationErrorsProperty)
        {
            var field = TypeBuilder.DefineField(string.Format("_{0}", validationErrorsProperty.Name),
                typeof(ObservableCollection<string>), FieldAttributes.Private);

            // The collection is created once at construction, and the property gets no setter, so
            // callers change its contents rather than the reference.
            CallMethodOnConsturction(DeclareErrorMessagesCollection(field));

            var getterMethod = TypeBuilder.DefineMethod(string.Format("get_{0}", validationErrorsProperty.Name),
               MethodAttributes.SpecialName | MethodAttributes.HideBySig | MethodAttributes.Family
               | MethodAttributes.FamANDAssem, typeof(ObservableCollection<string>), Type.EmptyTypes);


            var getterMethodIL = getterMethod.GetILGenerator();

            // Returns the field straight from the stack without a local, unlike the other two
            // getters; the nop instructions have no effect.
            getterMethodIL.Emit(OpCodes.Nop);

            getterMethodIL.Emit(OpCodes.Ldarg_0);
            getterMethodIL.Emit(OpCodes.Ldfld, field);

            getterMethodIL.Emit(OpCodes.Nop);
            getterMethodIL.Emit(OpCodes.Ret);
            
            validationErrorsProperty.SetGetMethod(getterMethod);
            
        }

        /// <summary>
        /// Emitted setter: compare arg 1 with the field and jump to the end if they are equal;
        /// otherwise store arg 1 and call the raise method with the property name. Local 0 only
        /// carries the comparison result to the branch.
        /// </summary>
        private MethodBuilder GenerateObservableSetter(PropertyBuilder info, FieldBuilder field)
        {
            var method = TypeBuilder.DefineMethod(string.Format("set_{0}", info.Name),
                MethodAttributes.SpecialName | MethodAttributes.HideBySig | MethodAttributes.Family
                | MethodAttributes.FamANDAssem, null, new Type[] { info.PropertyType });

            var il = method.GetILGenerator();

            il.DeclareLocal(typeof(bool));

            il.Emit(OpCodes.Nop);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, field);
            il.Emit(OpCodes.Ceq);
            il.Emit(OpCodes.Stloc_0);
            il.Emit(OpCodes.Ldloc_0);
            Label endLabel = il.DefineLabel();
            il.Emit(OpCodes.Brtrue_S, endLabel);
            il.Emit(OpCodes.Nop);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Stfld, field);

            // Reads the method stored under RaisePropertyChangedMethodKey, so
            // RaisePropertyChangedMethodEmitor has to run first; Generator places it earlier in
            // its list.
            PropertyOverrideEmitor.InvokeRaisePropertyChanged(il, info.Name,
                GetParameter<MethodInfo>(Parameters.RaisePropertyChangedMethodKey));

            il.MarkLabel(endLabel);
            il.Emit(OpCodes.Ret);

            return method;
        }

        /// <summary>
        /// Emits the same IL as the instance overload, but the caller supplies the type builder and
        /// the raise method and may change the access flags; the default 4 | 2 evaluates to Public.
        /// </summary>
        public static MethodBuilder GenerateObservableSetter(
            PropertyBuilder info, 
            FieldBuilder field,
            TypeBuilder typeBuilder,
            MethodInfo raisePropertyChanged,
            MethodAttributes attributes = MethodAttributes.SpecialName | MethodAttributes.HideBySig | MethodAttributes.Family | MethodAttributes.FamANDAssem)
        {
            var method = typeBuilder.DefineMethod(string.Format("set_{0}", info.Name),
                attributes, null, new Type[] { info.PropertyType });

            var il = method.GetILGenerator();

            il.DeclareLocal(typeof(bool));

            il.Emit(OpCodes.Nop);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, field);
            il.Emit(OpCodes.Ceq);
            il.Emit(OpCodes.Stloc_0);
            il.Emit(OpCodes.Ldloc_0);
            Label endLabel = il.DefineLabel();
            il.Emit(OpCodes.Brtrue_S, endLabel);
            il.Emit(OpCodes.Nop);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Stfld, field);

            PropertyOverrideEmitor.InvokeRaisePropertyChanged(il, info.Name, raisePropertyChanged);

            il.MarkLabel(endLabel);
            il.Emit(OpCodes.Ret);

            return method;
        }

        private MethodInfo DeclareErrorMessagesCollection(FieldBuilder field)
        {
            // For field _NameValidationErrors this builds Intialize_NameValidationErrors, which
            // stores a new empty ObservableCollection<string> in the field.
            var method = TypeBuilder.DefineMethod(string.Format("Intialize{0}", field.Name),
                MethodAttributes.Private, typeof(void), Type.EmptyTypes);
            var il = method.GetILGenerator();

            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Newobj, typeof(ObservableCollection<string>).GetConstructor(Type.EmptyTypes));
            
            il.Emit(OpCodes.Stfld, field);

            il.Emit(OpCodes.Ret);
            return method;
        }

        private MethodInfo DefaultFieldToTrue(FieldBuilder field)
        {
            // For field _IsValidName this builds SetIsValid_IsValidName, which stores the constant
            // 1, that is true, in the bool field.
            var method = TypeBuilder.DefineMethod(string.Format("SetIsValid{0}", field.Name),
                MethodAttributes.Private, typeof(void), Type.EmptyTypes);
            var il = method.GetILGenerator();

            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldc_I4_1);
            il.Emit(OpCodes.Stfld, field);

            il.Emit(OpCodes.Ret);
            return method;
        }


    }
}
