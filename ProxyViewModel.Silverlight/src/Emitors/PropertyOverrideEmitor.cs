/*
 * Overrides the setter of each public virtual read-write property of the base type. The new setter
 * skips unchanged values, optionally validates, calls the base setter, invalidates commands and
 * raises PropertyChanged. A NotifyPredicate{Name} method gates notification only if it takes two
 * parameters of the property's type and returns bool. The helpers share locals and must be emitted
 * in order: local 0 holds equality or validation results, local 1 the old value and local 2 the
 * predicate result.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using ProxyViewModel.Attributes;
using ProxyViewModel.Commands;

namespace ProxyViewModel.Emitors
{
    internal class PropertyOverrideEmitor: EmitorBase
    {
        public PropertyOverrideEmitor(TypeBuilder typeBuilder, Type operatable, IDictionary<string, object> parameters)
            : base(typeBuilder, operatable, parameters){ }

        protected override void EmitContent()
        {
            foreach (var propertyInfo in ReflectionHelper.GetPublicVirtualProperties(Operatable))
            {
                var methodInfo = ReflectionHelper.GetMethodByName(Operatable, string.Format("NotifyPredicate{0}", propertyInfo.Name));
                // GetSetMethod and GetGetMethod without arguments return only public accessors, so
                // a property with a non-public getter or setter keeps its base setter.
                if (propertyInfo.GetSetMethod() != null && propertyInfo.GetGetMethod() !=null
                    )
                    OverrideSetMethod(propertyInfo, TypeBuilder, propertyInfo.Name, DoesMethodQulifyAsPredicate(methodInfo, propertyInfo) ?  methodInfo : null);

            }
        }

        private bool DoesMethodQulifyAsPredicate(MethodInfo notifyPredicateInfo, PropertyInfo propertyInfo)
        {
            return notifyPredicateInfo != null
                && notifyPredicateInfo.GetParameters().Length == 2 && notifyPredicateInfo.GetParameters()[0].ParameterType == propertyInfo.PropertyType &&
                    notifyPredicateInfo.GetParameters()[1].ParameterType == propertyInfo.PropertyType && notifyPredicateInfo.ReturnType == typeof(bool);
                    
        }

        private void OverrideSetMethod(PropertyInfo info, TypeBuilder typeBuilder, string propertyName,
            MethodInfo notifyPredicate)
        {
            // No NewSlot flag is set, so this method overrides the base virtual set_{Name} instead
            // of adding a new slot.
            var method = typeBuilder.DefineMethod(string.Format("set_{0}", propertyName),
                MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.Virtual | MethodAttributes.HideBySig,
                null, new Type[] { info.PropertyType });

            ILGenerator il = method.GetILGenerator();
            il.DeclareLocal(typeof(bool));
            
            if (notifyPredicate != null)
            {
                // Locals 1 and 2 exist only when there is a predicate; any local that
                // LoadOpInequality declares comes after them.
                il.DeclareLocal(info.PropertyType);
                il.DeclareLocal(typeof(bool));
            }

            il.Emit(OpCodes.Nop);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Ldarg_0);
            // The stack now holds the new value and then the current value; call is non-virtual,
            // so the base getter's implementation is read.
            il.Emit(OpCodes.Call, Operatable.GetMethod(string.Format("get_{0}", propertyName)));

            LoadOpInequality(info.PropertyType, il);


            // Leaves 1 in local 0 when the values are equal. For int 5 against 5, ceq gives 1 and
            // the branch returns without setting or notifying. Primitives, enums and reference
            // types, strings included, are compared here by raw value or reference identity.
            il.Emit(OpCodes.Ceq);
            il.Emit(OpCodes.Stloc_0);
            il.Emit(OpCodes.Ldloc_0);

            var loadEnd = il.DefineLabel();
            il.Emit(OpCodes.Brtrue_S, loadEnd);
            il.Emit(OpCodes.Nop);

            // Validation runs only when the property carries validator attributes; a false
            // (invalid) result from the validation function skips the assignment and every
            // notification.
            if (HasVlidators(info))
            { 
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Ldstr, info.Name);
                il.Emit(OpCodes.Ldarg_1);
                if (info.PropertyType.IsValueType)
                    il.Emit(OpCodes.Box, info.PropertyType);
                il.Emit(OpCodes.Call, GetParameter<MethodBuilder>(Parameters.ValidationFunctionKey));
                il.Emit(OpCodes.Stloc_0);
                il.Emit(OpCodes.Ldloc_0);
                il.Emit(OpCodes.Brfalse_S, loadEnd);
                il.Emit(OpCodes.Nop);
            }

            if (notifyPredicate != null)
            {
                // The old value must be read into local 1 before the base setter runs, because the
                // predicate compares the new value against it.
                SetTemporaryVariable(il, propertyName, info.PropertyType);
            }

            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Call, Operatable.GetMethod(string.Format("set_{0}", propertyName)));

            // Commands are invalidated for every applied change unless this attribute is present,
            // and the notify predicate does not gate this step.
            if (info.GetCustomAttributes(typeof(DonotInvalidateCommandsAttribute), true).Length == 0)
            { 
                InvalidateCommands(il);
            }

            // Placeholder label for the case without a predicate; it is marked only when
            // EvaluatePredicate has defined it.
            Label skipLabel = new Label();
            if (notifyPredicate != null)
            {
                skipLabel = EvaluatePredicate(il, notifyPredicate);
            }

            InvokeRaisePropertyChanged(il, propertyName, GetParameter<MethodInfo>(Parameters.RaisePropertyChangedMethodKey));

            // The equality exit, the validation exit and the predicate skip all land here, just
            // before ret.
            il.MarkLabel(loadEnd);

            if (notifyPredicate != null)
            {
                il.MarkLabel(skipLabel);
            }

            il.Emit(OpCodes.Ret); 
        }

        private bool HasVlidators(PropertyInfo info)
        {
            // OfType also matches attributes derived from ValidatorBaseAttribute, and the true
            // argument includes inherited attributes.
            return info.GetCustomAttributes(true).OfType<ValidatorBaseAttribute>().Count() > 0;
        }

        /// <summary>
        /// Emits a call of the given method on this with the property name as its argument; since
        /// it is static, it needs only the generator and the method.
        /// </summary>
        public static void InvokeRaisePropertyChanged(ILGenerator il, string propertyName, MethodInfo raisePropertyChangedMethod)
        {
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldstr, propertyName);
            il.Emit(OpCodes.Call, raisePropertyChangedMethod);
            il.Emit(OpCodes.Nop);
            il.Emit(OpCodes.Nop);
        }

        private void InvalidateCommands(ILGenerator il)
        {
            il.Emit(OpCodes.Ldarg_0);
            // this is pushed as the argument to the static InvalidateRequerySuggested.
            il.Emit(OpCodes.Call, typeof(ProxyCommandManager).GetMethod("InvalidateRequerySuggested", BindingFlags.Static | BindingFlags.Public));
            il.Emit(OpCodes.Nop);
            il.Emit(OpCodes.Nop);

            // The parent invalidation call is emitted only when that method was registered under
            // its key in the shared parameters.
            if (CurrentParameters.ContainsKey(Parameters.InvalidateParentViewModelMethodKey))
            {
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Call, GetParameter<MethodBuilder>(Parameters.InvalidateParentViewModelMethodKey));
                il.Emit(OpCodes.Nop);
                il.Emit(OpCodes.Nop);
            }
        }

        private void SetTemporaryVariable(ILGenerator il, string propertyName, Type propertyType)
        {
            il.Emit(OpCodes.Nop);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Call, Operatable.GetMethod(string.Format("get_{0}", propertyName)));
            il.Emit(OpCodes.Stloc_1);
            il.Emit(OpCodes.Nop);
        }

        private Label EvaluatePredicate(ILGenerator il, MethodInfo notifyPredicate)
        {
            Label skipLabel = il.DefineLabel();
            il.Emit(OpCodes.Nop);
            // Calls notifyPredicate(newValue, oldValue) on this. If the predicate returns false,
            // ceq with 0 puts 1 in local 2, and the branch jumps past the PropertyChanged call.
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Ldloc_1);
            il.Emit(OpCodes.Call, notifyPredicate);
            il.Emit(OpCodes.Ldc_I4_0);
            il.Emit(OpCodes.Ceq);
            il.Emit(OpCodes.Stloc_2);
            il.Emit(OpCodes.Ldloc_2);
            il.Emit(OpCodes.Brtrue_S, skipLabel);
            return skipLabel;
        }

        /// <summary>
        /// Decimal gets a call to op_Inequality here, and other structs, such as DateTime or int?,
        /// are boxed and compared with object.Equals; other types are compared by the ceq that
        /// follows alone.
        /// </summary>
        private void LoadOpInequality(Type propertyType, ILGenerator ilGenerator)
        {
            if (propertyType == typeof(decimal))
            {
                ilGenerator.Emit(OpCodes.Call, typeof(decimal).GetMethod("op_Inequality"));
                // For 1.5m against 1.5m, op_Inequality gives 0, and the following ceq with 0 gives
                // 1, meaning equal.
                ilGenerator.Emit(OpCodes.Ldc_I4_0);
            }
            else if (propertyType.IsValueType && !propertyType.IsPrimitive && !propertyType.IsEnum)
            {
                var currentValue = ilGenerator.DeclareLocal(propertyType);
                // Stloc pops the current value, leaving the new value on top so it is boxed first.
                // Equals then returns 1 for equal values, and the following ceq against 1 keeps
                // that result.
                ilGenerator.Emit(OpCodes.Stloc, currentValue);
                ilGenerator.Emit(OpCodes.Box, propertyType);
                ilGenerator.Emit(OpCodes.Ldloc, currentValue);
                ilGenerator.Emit(OpCodes.Box, propertyType);
                ilGenerator.Emit(OpCodes.Call, typeof(object).GetMethod("Equals", new[] { typeof(object), typeof(object) }));
                ilGenerator.Emit(OpCodes.Ldc_I4_1);
            }
        }
    }
}
