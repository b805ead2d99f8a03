/*
 * Adds a private Dispatcher field and a private method that stores Dispatcher.CurrentDispatcher in
 * it, registered to run at construction. It also adds a public Dispatcher property that reads the
 * field, and the IDispatcherContainer interface. Because the value is read while an instance is
 * built, each instance keeps the dispatcher of the thread that constructed it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Windows.Threading;

namespace ProxyViewModel.Emitors
{
    public class DispatcherEmitor : EmitorBase
    {
        public DispatcherEmitor(TypeBuilder builder, Type operatable, IDictionary<string, object> parameters)
            : base(builder, operatable, parameters)
        {
        }

        protected override void EmitContent()
        {
            TypeBuilder.AddInterfaceImplementation(typeof(IDispatcherContainer));

            var fieldBuilder = TypeBuilder.DefineField("_initialDispatcher", typeof(Dispatcher), FieldAttributes.Private);

            // The initializer is handed over so the constructor calls it; without this call the
            // field stays null and the Dispatcher property returns null.
            CallMethodOnConsturction(InitializeDispatcher(fieldBuilder));

            GenerateDispatcherProperty(fieldBuilder);

        }

        private void GenerateDispatcherProperty(FieldBuilder dispatcherField)
        {
            var prop = this.TypeBuilder.DefineProperty("Dispatcher", PropertyAttributes.HasDefault, typeof(Dispatcher), Type.EmptyTypes);

            var dispatcherMethod = this.TypeBuilder.DefineMethod("get_Dispatcher", MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.HideBySig | MethodAttributes.Virtual | MethodAttributes.VtableLayoutMask, typeof(Dispatcher), new Type[] { });
            var il = dispatcherMethod.GetILGenerator();
            // The getter only loads this and reads the field filled at construction.
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, dispatcherField);
            il.Emit(OpCodes.Nop);
            il.Emit(OpCodes.Ret);

            prop.SetGetMethod(dispatcherMethod);


        }

        private MethodBuilder InitializeDispatcher(FieldBuilder initialDispatcher)
        {
            var methodBuilder = TypeBuilder.DefineMethod("InitializeDispatcher", MethodAttributes.Private);

            var ilGenerator = methodBuilder.GetILGenerator();

            // This is pushed before the static call so that stfld finds the target object beneath
            // the dispatcher value on the stack.
            ilGenerator.Emit(OpCodes.Ldarg_0);
            ilGenerator.Emit(OpCodes.Call, typeof(Dispatcher).GetMethod("get_CurrentDispatcher"));
            ilGenerator.Emit(OpCodes.Stfld, initialDispatcher);
            ilGenerator.Emit(OpCodes.Nop);

            ilGenerator.Emit(OpCodes.Ret);

            return methodBuilder;
        }
    }
}
