/*
 * Overrides the setter of each public virtual read-write property of the base type. The emitted
 * setter returns early when the new value equals the current one. It runs the validation function
 * when the property has validator attributes and returns if that fails. It then calls the base
 * setter, invalidates commands unless opted out, and raises property change unless a matching
 * NotifyPredicate method returns false. The raise method, validation function and
 * parent-invalidation method are read from the shared parameters dictionary while the setter is
 * emitted.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using ProxyViewModel.Commands;
using ProxyViewModel.Attributes;

namespace ProxyViewModel.Emitors
{
    internal class PropertyOverrideEmitor : EmitorBase
    {
        public PropertyOverrideEmitor(TypeBuilder typeBuilder, Type operatable, IDictionary<string, object> parameters)
            : base(typeBuilder, operatable, parameters)
        {
        }

        protected override void EmitContent()
        {
            MethodInfo notifyPredicate;

            // Only properties with both accessors get an override. The method named
            // NotifyPredicate plus the property name is used only if DoesMethodQulifyAsPredicate
            // accepts it; otherwise it is ignored.
            foreach (var info in ReflectionHelper.GetPublicVirtualProperties(Operatable))
            {
                notifyPredicate = ReflectionHelper.GetMethodByName(Operatable, string.Format("NotifyPredicate{0}", info.Name));

                if (info.GetSetMethod() != null && info.GetGetMethod() != null)
                {
                    // override set method
                    OverrideSetMethod(info, TypeBuilder, info.Name, DoesMethodQulifyAsPredicate(notifyPredicate, info) ? notifyPredicate : null);
                }
            }
        }

        /// <summary>
        /// A predicate qualifies only with exactly two parameters of the property's type and a bool
        /// return; it is later called with the new value first and the old value second.
        /// </summary>
        private bool DoesMethodQulifyAsPredicate(MethodInfo notifyPredicateInfo, PropertyInfo propertyInfo)
        {
            return notifyPredicateInfo != null &&
                   notifyPredicateInfo.GetParameters().Length == 2 &&
                   notifyPredicateInfo.GetParameters()[0].ParameterType == propertyInfo.PropertyType &&
                   notifyPredicateInfo.GetParameters()[1].ParameterType == propertyInfo.PropertyType &&
                   notifyPredicateInfo.ReturnType == typeof(bool);
        }

        private void OverrideSetMethod(PropertyInfo info, TypeBuilder typeBuilder, string propertyName, MethodInfo notifyPredicate)
        {
            // Virtual without NewSlot and with the base setter's name and signature, so the
            // runtime treats it as an override of the base setter.
            MethodBuilder setter = typeBuilder.DefineMethod(string.Format("set_{0}", propertyName),
                MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.HideBySig | MethodAttributes.Virtual, null, new[] { info.PropertyType });

            ILGenerator il = setter.GetILGenerator();
            // Locals 1 and 2 must be declared before LoadOpInequality may add its own local;
            // otherwise the fixed Stloc_1 and Stloc_2 in SetTemporaryVariable and
            // EvaluatePredicate would address the wrong slots.
            il.DeclareLocal(typeof(bool));
            if (notifyPredicate != null)
            {
                il.DeclareLocal(info.PropertyType);
                il.DeclareLocal(typeof(bool));
            }


            il.Emit(OpCodes.Nop);
            // Ceq compares the new value with the current one; this is by reference for classes,
            // raw for primitives and by value for structs (see LoadOpInequality). Equal values skip
            // everything and return.
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Call, Operatable.GetMethod(string.Format("get_{0}", propertyName)));
            LoadOpInequality(info.PropertyType, il);
            il.Emit(OpCodes.Ceq);
            il.Emit(OpCodes.Stloc_0);
            il.Emit(OpCodes.Ldloc_0);
            Label methodLabel = il.DefineLabel();
            il.Emit(OpCodes.Brtrue_S, methodLabel);
            il.Emit(OpCodes.Nop);

            // The validation function's result goes into local 0, and false (invalid) also jumps
            // to the end, skipping the base setter and notification.
            if (HasVlidators(info))
            {
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Ldstr, info.Name);
                il.Emit(OpCodes.Ldarg_1);
                if (info.PropertyType.IsValueType)
                {
                    il.Emit(OpCodes.Box, info.PropertyType);
                }
                il.Emit(OpCodes.Call, GetParameter<MethodBuilder>(Parameters.ValidationFunctionKey));
                il.Emit(OpCodes.Stloc_0);
                il.Emit(OpCodes.Ldloc_0);
                il.Emit(OpCodes.Brfalse_S, methodLabel);
                il.Emit(OpCodes.Nop);
            }


            if (notifyPredicate != null)
            {
                // The old value is read before the base setter runs, because afterwards the getter
                // would return the new value.
                SetTemporaryVariable(il, propertyName, info.PropertyType);
            }

            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_1);
            // Call rather than callvirt runs the base setter directly; a virtual call would
            // dispatch back into this override and recurse.
            il.Emit(OpCodes.Call, Operatable.GetMethod(string.Format("set_{0}", propertyName)));

            // Invalidation comes after the base setter, so anything requerying sees the new value.
            if (info.GetCustomAttributes(typeof(DonotInvalidateCommandsAttribute), true).Length == 0)
            {
                InvalidateCommands(il);
            }

            // Without a predicate this label stays default and is never marked or branched to.
            Label predicateTrueLabel = new Label();
            if (notifyPredicate != null)
            {
                predicateTrueLabel = EvaluatePredicate(il, notifyPredicate);
            }

            // Reached only when the value changed, validation passed and the predicate, if any,
            // returned true.
            InvokeRaisePropertyChanged(il, propertyName, GetParameter<MethodInfo>(Parameters.RaisePropertyChangedMethodKey));

            // Both labels sit just before ret, so the equality and validation branches and a false
            // predicate all end without notification.
            il.MarkLabel(methodLabel);
            if (notifyPredicate != null)
            {
                il.MarkLabel(predicateTrueLabel);
            }

            il.Emit(OpCodes.Ret);

        }

        private bool HasVlidators(PropertyInfo info)
        {
            // Any attribute deriving from ValidatorBaseAttribute switches on the validation call.
            return info.GetCustomAttributes(true).OfType<ValidatorBaseAttribute>().Count() > 0;
        }

        /// <summary>
        /// Emits this.raisePropertyChangedMethod(propertyName), so the method must be an instance
        /// method that accepts one string.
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
            // This is pushed as the argument of the static
            // ProxyCommandManager.InvalidateRequerySuggested.
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Call, typeof(ProxyCommandManager).GetMethod("InvalidateRequerySuggested", BindingFlags.Static | BindingFlags.Public));
            il.Emit(OpCodes.Nop);
            il.Emit(OpCodes.Nop);

            // The parent is invalidated only when some emitor registered that method under
            // InvalidateParentViewModelMethodKey.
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
            // The same non-virtual base getter call as in the equality check, stored in local 1
            // for EvaluatePredicate.
            il.Emit(OpCodes.Call, Operatable.GetMethod(string.Format("get_{0}", propertyName)));
            il.Emit(OpCodes.Stloc_1);
            il.Emit(OpCodes.Nop);
        }

        private Label EvaluatePredicate(ILGenerator il, MethodInfo notifyPredicate)
        {
            Label predicateTrueLabel = il.DefineLabel();

            il.Emit(OpCodes.Nop);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Ldloc_1);
            // Calls notifyPredicate(newValue, oldValue) on this; ceq with 0 sets local 2 when it
            // returned false, and the branch then skips RaisePropertyChanged. Example: if the
            // predicate returns false for 5 to 6, the base setter still stores 6 but no event is
            // raised.
            il.Emit(OpCodes.Call, notifyPredicate);
            il.Emit(OpCodes.Ldc_I4_0);
            il.Emit(OpCodes.Ceq);
            il.Emit(OpCodes.Stloc_2);
            il.Emit(OpCodes.Ldloc_2);

            il.Emit(OpCodes.Brtrue_S, predicateTrueLabel);

            return predicateTrueLabel;
        }


        /// <summary>
        /// For decimal, op_Inequality followed by pushing 0 lets the ceq that follows yield
        /// "equal". Example: 1.0m and 1.00m are equal, so the setter skips; a raw ceq would not be
        /// valid on the struct. Other structs, such as DateTime or int?, are boxed and compared with
        /// object.Equals, followed by pushing 1.
        /// </summary>
        private void LoadOpInequality(Type propertyType, ILGenerator ilGenerator)
        {
            // Primitives, enums and reference types emit nothing here, leaving both values for the
            // caller's raw ceq.
            if (propertyType == typeof(decimal))
            {
                ilGenerator.Emit(OpCodes.Call, typeof(decimal).GetMethod("op_Inequality"));
                ilGenerator.Emit(OpCodes.Ldc_I4_0);
            }
            else if (propertyType.IsValueType && !propertyType.IsPrimitive && !propertyType.IsEnum)
            {
                // The stack holds the new value below the current one, so the current value is
                // parked in a local; the new value is then boxed first and the current value
                // reloaded and boxed after it.
                var currentValue = ilGenerator.DeclareLocal(propertyType);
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
