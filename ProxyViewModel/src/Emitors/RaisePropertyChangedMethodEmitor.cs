/*
 * Decides which method the proxy uses to raise PropertyChanged and stores it under
 * RaisePropertyChangedMethodKey, where later emitters such as the validation setters read it. A
 * method marked with RaisePropertyChangedMethodAttribute is chosen first. Failing that, a method
 * named RaisePropertyChanged that takes one string is used. Failing that, a public
 * RaisePropertyChanged(string) is emitted. The emitted body either invokes the event field stored
 * under PropertyChangedFieldKey or, when there is no such field, hands the work to
 * ReflectionHelper.RaisePropertyChangedEvent.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.ComponentModel;
using ProxyViewModel.Attributes;

namespace ProxyViewModel.Emitors
{
    internal class RaisePropertyChangedMethodEmitor : EmitorBase
    {
        public RaisePropertyChangedMethodEmitor(TypeBuilder typeBuilder, Type operatable, IDictionary<string, object> parameters)
            : base(typeBuilder, operatable, parameters)
        {
        }

        protected override void EmitContent()
        {
            MethodInfo method = null;

            method = SearchMethodByAttribute();

            if (method == null)
            {
                method = SearchMethodByName();
            }

            if (method == null)
            {
                method = GenerateRaisePropertyChanged();
            }

            // The generation branch returns a method whenever both searches return null, so
            // readers of this key find a non-null method.
            CurrentParameters[Parameters.RaisePropertyChangedMethodKey] = method;
        }

        private MethodInfo GenerateRaisePropertyChanged()
        {
            MethodBuilder method = TypeBuilder.DefineMethod("RaisePropertyChanged",MethodAttributes.Public, null, new Type[] { typeof(string) });

            ILGenerator il = method.GetILGenerator();

            if (GetParameter<FieldInfo>(Parameters.PropertyChangedFieldKey) != null)
            {
                GenerateEventInvokeNormal(il, GetParameter<FieldInfo>(Parameters.PropertyChangedFieldKey));
            }
            else
            {
                GenerateEventInvokeForPrivateField(il);
            }

            return method;

        }

        /// <summary>
        /// Emitted body: if the event field is null, jump to the return; otherwise read the field
        /// again and call its Invoke with this as sender and new PropertyChangedEventArgs(name).
        /// With no subscribers, RaisePropertyChanged("Name") does nothing.
        /// </summary>
        private void GenerateEventInvokeNormal(ILGenerator il, FieldInfo propertyChangedField)
        {

            il.DeclareLocal(typeof (bool));

            il.Emit(OpCodes.Nop);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, propertyChangedField);
            il.Emit(OpCodes.Ldnull);
            il.Emit(OpCodes.Ceq);
            il.Emit(OpCodes.Stloc_0);
            il.Emit(OpCodes.Ldloc_0);
            Label endLabel = il.DefineLabel();
            il.Emit(OpCodes.Brtrue_S, endLabel);
            il.Emit(OpCodes.Nop);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, propertyChangedField);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Newobj,
                typeof (PropertyChangedEventArgs).GetConstructor(new Type[] {typeof (string)}));
            il.Emit(OpCodes.Callvirt,
                typeof (PropertyChangedEventHandler).GetMethod("Invoke",
                    new Type[] {typeof (object), typeof (PropertyChangedEventArgs)}));
            il.Emit(OpCodes.Nop);
            il.MarkLabel(endLabel);
            il.Emit(OpCodes.Nop);
            il.Emit(OpCodes.Ret);

        }


        private void GenerateEventInvokeForPrivateField(ILGenerator il)
        {

            // Pushes the name first and then this, so RaisePropertyChangedEvent receives them in
            // that order.
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Call, typeof(ReflectionHelper).GetMethod("RaisePropertyChangedEvent"));
            il.Emit(OpCodes.Ret);

        }

        private MethodInfo SearchMethodByName()
        {
           return ReflectionHelper.GetMethod(Operatable, "RaisePropertyChanged", new Type[] { typeof(string) });
        }

        private MethodInfo SearchMethodByAttribute()
        {
            MethodInfo method = null;
            IList<MethodInfo> methods = ReflectionHelper.GetMethodsMarkedWithAttribute<RaisePropertyChangedMethodAttribute>(Operatable);

            // Zero marked methods is not an error: null is returned and EmitContent falls back to
            // the lookup by name.
            if (methods.Count > 1)
            {
                throw new Exception("Only one method in the ViewModel can be marked with RaisePropertyChangedMethodAttribute");
            }

            if (methods.Count == 1)
            {
                method = methods.First();
                // Both checks throw the same message, so a marked method with two parameters, or
                // with one int parameter, fails here at proxy generation time.
                if (method.GetParameters().Count() != 1)
                {
                    throw new Exception(
                        "Invalid parameters for method marked with RaisePropertyChangedMethodAttribute. It is required that method must have only one string parameter");
                }

                if (method.GetParameters()[0].ParameterType != typeof(string))
                {
                    throw new Exception(
                        "Invalid parameters for method marked with RaisePropertyChangedMethodAttribute. It is required that method must have only one string parameter");
                }
            }

            return method;
        }

    }
}
