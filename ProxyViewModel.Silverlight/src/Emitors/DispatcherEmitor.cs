/*
 * Makes a generated proxy type carry the Silverlight dispatcher that was current when an instance
 * was set up. EmitContent adds IDispatcherContainer to the type and defines a private Dispatcher
 * field. It then builds a private InitializeDispatcher method that fills that field from
 * Deployment.Current, and hands that method to CallMethodOnConsturction. Last, it adds a public
 * Dispatcher property whose getter returns the field.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Windows;
using System.Windows.Threading;

namespace ProxyViewModel.Emitors
{
    public class DispatcherEmitor: EmitorBase
    {
        public DispatcherEmitor(TypeBuilder builder, Type operatable, IDictionary<string, object> parameters)
            :base(builder, operatable, parameters)
        { }

        protected override void EmitContent()
        {
            TypeBuilder.AddInterfaceImplementation(typeof(IDispatcherContainer));
            FieldBuilder initialDispatcher = TypeBuilder.DefineField("_initialDispatcher", typeof(Dispatcher), FieldAttributes.Private);
            // InitializeDispatcher is fully built before it is passed on; on each instance the
            // field holds null until that method has run.
            CallMethodOnConsturction(InitializeDispatcher(initialDispatcher));
            GenerateDispatcherProperty(initialDispatcher);
        }

        void GenerateDispatcherProperty(FieldBuilder dispatcherField)
        {
            PropertyBuilder pb = TypeBuilder.DefineProperty("Dispatcher", PropertyAttributes.HasDefault, typeof(Dispatcher), Type.EmptyTypes);
            // The getter is the property's only accessor, so Dispatcher is read-only; its IL just
            // loads this and reads the captured field.
            MethodBuilder getMethod = TypeBuilder.DefineMethod("get_Dispatcher",
                MethodAttributes.SpecialName | MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.NewSlot,
                typeof(Dispatcher), Type.EmptyTypes);

            ILGenerator il_Get = getMethod.GetILGenerator();
            il_Get.Emit(OpCodes.Ldarg_0);
            il_Get.Emit(OpCodes.Ldfld, dispatcherField);
            il_Get.Emit(OpCodes.Nop);
            il_Get.Emit(OpCodes.Ret);

            pb.SetGetMethod(getMethod);
        }

        MethodBuilder InitializeDispatcher(FieldBuilder initialDispatcher)
        {
            MethodBuilder methodBuilder = TypeBuilder.DefineMethod("InitializeDispatcher",
                MethodAttributes.Private, CallingConventions.Standard);

            ILGenerator ilGenerator = methodBuilder.GetILGenerator();
            ilGenerator.DeclareLocal(typeof(Deployment));

            // this is pushed first so it stays at the bottom of the stack, beneath the two
            // Deployment calls, and becomes the target object of the final stfld.
            ilGenerator.Emit(OpCodes.Ldarg_0);
            ilGenerator.Emit(OpCodes.Call, typeof(Deployment).GetMethod("get_Current"));
            ilGenerator.Emit(OpCodes.Stloc_0);
            ilGenerator.Emit(OpCodes.Nop);
            ilGenerator.Emit(OpCodes.Ldloc_0);
            ilGenerator.Emit(OpCodes.Call, typeof(Deployment).GetMethod("get_Dispatcher"));
            ilGenerator.Emit(OpCodes.Stfld, initialDispatcher);
            ilGenerator.Emit(OpCodes.Nop);
            ilGenerator.Emit(OpCodes.Ret);
            return methodBuilder;
        }
    }
}
