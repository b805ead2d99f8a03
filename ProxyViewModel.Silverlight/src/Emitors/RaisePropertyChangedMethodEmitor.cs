/*
 * Chooses the method the proxy uses to raise PropertyChanged and stores it in the shared
 * parameters under RaisePropertyChangedMethodKey for later emitors. It first looks for a base-type
 * method marked with RaisePropertyChangedMethodAttribute, then for a method named
 * RaisePropertyChanged that takes one string. Only when both searches return null does it emit a
 * public RaisePropertyChanged(string) on the proxy. That emitted body either invokes the handler
 * held in the field stored under PropertyChangedFieldKey or, when no such field was stored, calls
 * ReflectionHelper.RaisePropertyChangedEvent.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Reflection;
using System.Reflection.Emit;
using System.Linq;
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
            MethodInfo raisePropertyChangedMetod=null;
            // The attribute search runs first and can throw, so a badly declared marked method
            // stops generation even when a method named RaisePropertyChanged also exists.
            raisePropertyChangedMetod = SearchMethodByAttribute();
            if (raisePropertyChangedMetod == null)
            {
                raisePropertyChangedMetod = SearchMethodByName();
            }
            if (raisePropertyChangedMetod == null)
            {
                raisePropertyChangedMetod = GenerateRaisePropertyChanged();
            }
            CurrentParameters[Parameters.RaisePropertyChangedMethodKey] = raisePropertyChangedMetod;
        }

        private MethodInfo GenerateRaisePropertyChanged()
        {
            var raisePropertyChanged = TypeBuilder.DefineMethod("RaisePropertyChanged", MethodAttributes.Public, null, new[] { typeof(string) });
            var il = raisePropertyChanged.GetILGenerator();

            // The field is read from the shared parameters, which an earlier emitor may have
            // filled. When it is absent, the body emitted instead calls the reflection helper.
            if (GetParameter<FieldInfo>(Parameters.PropertyChangedFieldKey) != null)
            {
                GenerateEventInvokeNormal(il, GetParameter<FieldInfo>(Parameters.PropertyChangedFieldKey));
            }
            else
            {
                GenerateEventInvokeForPrivateField(il);
            }
            return raisePropertyChanged;
        }

        private void GenerateEventInvokeNormal(ILGenerator il, FieldInfo propertyChangedField)
        {
            // Local 0 holds whether the field is null. When it is, the branch jumps to the end, so
            // raising with no subscribers does nothing.
            il.DeclareLocal(typeof(bool));
            il.Emit(OpCodes.Nop);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, propertyChangedField);
            il.Emit(OpCodes.Ldnull);
            il.Emit(OpCodes.Ceq);
            il.Emit(OpCodes.Stloc_0);
            il.Emit(OpCodes.Ldloc_0);
            Label label = il.DefineLabel();
            il.Emit(OpCodes.Brtrue_S, label);

            //IF NOT NULL - INVOKE EVENT
            il.Emit(OpCodes.Nop);
            // The field is loaded again and invoked as handler(this, new
            // PropertyChangedEventArgs(name)).
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, propertyChangedField);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldarg_1); //argument 1 is the name of the property of the base object
            il.Emit(OpCodes.Newobj, typeof(PropertyChangedEventArgs).GetConstructor(new Type[] { typeof(string) }));
            il.Emit(OpCodes.Callvirt, typeof(PropertyChangedEventHandler).GetMethod("Invoke", new Type[] { typeof(object), typeof(PropertyChangedEventArgs) }));
            il.Emit(OpCodes.Nop);
            il.MarkLabel(label);
            il.Emit(OpCodes.Nop);
            il.Emit(OpCodes.Ret);
        }

        private void GenerateEventInvokeForPrivateField(ILGenerator il)
        {
            // Pushes the name and then this, so RaisePropertyChangedEvent receives (string,
            // object) in that order.
            il.Emit(OpCodes.Ldarg_1);
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Call, typeof(ReflectionHelper).GetMethod("RaisePropertyChangedEvent"));
            il.Emit(OpCodes.Ret);
        }




        private MethodInfo SearchMethodByName()
        {
            return ReflectionHelper.GetMethod(Operatable, "RaisePropertyChanged", new[] { typeof(string) });
        }
        private MethodInfo SearchMethodByAttribute()
        {
            MethodInfo raisePropertyMethod = null;
            var methods = ReflectionHelper.GetMethodsMarkedWithAttribute<RaisePropertyChangedMethodAttribute>(Operatable);
            // With no marked method this returns null, so the name search runs next. Two or more
            // marked methods throw.
            if (methods.Count > 1)
            {
                throw new Exception("Only one method in the ViewModel can be marked with RaisePropertyChangedMethodAttribute");
            }
            if (methods.Count==1)
            {
                raisePropertyMethod = methods.First();
                // A marked method must take exactly one string parameter. For example,
                // RaiseChanged(string, bool) and RaiseChanged(object) both throw.
                if (raisePropertyMethod.GetParameters().Count() != 1)
                {
                    throw new Exception("Invalid parameters for method marked with RaisePropertyChangedMethodAttribute. It is required that method must have only one string parameter");                    
                }
                if (raisePropertyMethod.GetParameters()[0].ParameterType != typeof (string))
                {
                    throw new Exception("Invalid parameters for method marked with RaisePropertyChangedMethodAttribute. It is required that method must have only one string parameter");                    
                }
            }
            return raisePropertyMethod;
        }
    }
}
