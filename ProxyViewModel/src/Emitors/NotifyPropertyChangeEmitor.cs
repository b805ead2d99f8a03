/*
 * Makes the generated type implement INotifyPropertyChanged unless the base type already does, in
 * which case nothing else is emitted. Otherwise it defines a PropertyChanged event backed by a
 * private delegate field of the same name and stores that field in the shared parameters. It also
 * emits add and remove accessors that implement the interface methods. Both accessors update the
 * field without locks: they read it, build a new delegate and publish it with
 * Interlocked.CompareExchange, retrying while another thread changed the field in between.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.ComponentModel;
using System.Threading;

namespace ProxyViewModel.Emitors
{
    internal class NotifyPropertyChangeEmitor : EmitorBase
    {
        /// <summary>
        /// Set when the base type already implements INotifyPropertyChanged; DeclareEvent reads it,
        /// so ImplementINotifyPropertyChanged must run first.
        /// </summary>
        private bool _notifyPropertyChangedIsAlreadyImplemented = false;

        public NotifyPropertyChangeEmitor(TypeBuilder builder, Type operatable, IDictionary<string, object> parameters)
            : base(builder, operatable, parameters)
        {
        }

        protected override void EmitContent()
        {
            ImplementINotifyPropertyChanged();
            DeclareEvent();
        }

        private void ImplementINotifyPropertyChanged()
        {
            // GetInterfaces also returns interfaces inherited through base types, so an ancestor's
            // implementation counts too.
            if (!Operatable.GetInterfaces().Contains(typeof(INotifyPropertyChanged)))
            {
                TypeBuilder.AddInterfaceImplementation(typeof(INotifyPropertyChanged));
            }
            else
            {
                _notifyPropertyChangedIsAlreadyImplemented = true;
            }
        }

        /// <summary>
        /// Declares an event that would be raised on property change.
        /// </summary>
        private void DeclareEvent()
        {
            // When the base type already has the interface, no event, field or accessors are
            // emitted, and PropertyChangedFieldKey is left unset in the parameters.
            if (!_notifyPropertyChangedIsAlreadyImplemented)
            {
                EventBuilder eventBuilder = TypeBuilder.DefineEvent("PropertyChanged", EventAttributes.None, typeof(PropertyChangedEventHandler));

                FieldBuilder propertyChangedField = TypeBuilder.DefineField("PropertyChanged", typeof(PropertyChangedEventHandler), FieldAttributes.Private);
                // Stored in the shared parameters so other emitors can reach the backing delegate.
                CurrentParameters[Parameters.PropertyChangedFieldKey] = propertyChangedField;


                DefineAddEventMethod(eventBuilder, propertyChangedField, "add_PropertyChanged");
                DefineRemoveEventMethod(eventBuilder, propertyChangedField, "remove_PropertyChanged");

            }
        }

        private void DefineAddEventMethod(EventBuilder ev, FieldInfo propertyChangedField, string name)
        {
            // Public, virtual and final so it can serve as the interface method;
            // DefineMethodOverride below binds it explicitly to
            // INotifyPropertyChanged.add_PropertyChanged.
            MethodBuilder mb = TypeBuilder.DefineMethod(name,
                   MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.Final | MethodAttributes.VtableLayoutMask | MethodAttributes.SpecialName,
                   null, new[] { typeof(PropertyChangedEventHandler) });

            mb.SetImplementationFlags(MethodImplAttributes.IL);
            var ilAccesors = mb.GetILGenerator();
            ev.SetAddOnMethod(mb);

            MethodInfo methodInfoBody = typeof(INotifyPropertyChanged).GetMethod("add_PropertyChanged");
            TypeBuilder.DefineMethodOverride(mb, methodInfoBody);

            // Local 0 holds the field as last read, local 1 the snapshot the new delegate is built
            // from, local 2 the new delegate, and local 3 whether the swap failed and the loop
            // must retry.
            ilAccesors.DeclareLocal(typeof(PropertyChangedEventHandler));
            ilAccesors.DeclareLocal(typeof(PropertyChangedEventHandler));
            ilAccesors.DeclareLocal(typeof(PropertyChangedEventHandler));
            ilAccesors.DeclareLocal(typeof(bool));

            Label loopLabel = ilAccesors.DefineLabel();

            ilAccesors.Emit(OpCodes.Ldarg_0);
            ilAccesors.Emit(OpCodes.Ldfld, propertyChangedField);
            ilAccesors.Emit(OpCodes.Stloc_0);

            ilAccesors.MarkLabel(loopLabel);

            ilAccesors.Emit(OpCodes.Ldloc_0);
            ilAccesors.Emit(OpCodes.Stloc_1);
            ilAccesors.Emit(OpCodes.Ldloc_1);
            ilAccesors.Emit(OpCodes.Ldarg_1);
            // Delegate.Combine returns the handler alone when the snapshot is null, so the first
            // subscriber needs no special case. Castclass turns the Delegate result back into
            // PropertyChangedEventHandler for CompareExchange<T>.
            ilAccesors.Emit(OpCodes.Call, typeof(Delegate).GetMethod("Combine", new[] { typeof(Delegate), typeof(Delegate) }));

            ilAccesors.Emit(OpCodes.Castclass, typeof(PropertyChangedEventHandler));
            ilAccesors.Emit(OpCodes.Stloc_2);
            ilAccesors.Emit(OpCodes.Ldarg_0);
            ilAccesors.Emit(OpCodes.Ldflda, propertyChangedField);

            ilAccesors.Emit(OpCodes.Ldloc_2);
            ilAccesors.Emit(OpCodes.Ldloc_1);
            // The generic overload is picked by filtering, since looking up CompareExchange by
            // name alone would be ambiguous among its many overloads.
            MethodInfo methodInfo = typeof(Interlocked).GetMethods().Where(e => e.IsGenericMethod && e.Name == "CompareExchange").First();
            MethodInfo genericMethodInfo = methodInfo.MakeGenericMethod(typeof(PropertyChangedEventHandler));

            // CompareExchange writes local 2 into the field only if the field still equals the
            // snapshot in local 1, and returns the value it found. Example: with snapshot A and
            // handler B, if another thread set the field to C meanwhile, C is returned. C differs
            // from A, so the loop repeats with C and stores C+B.
            ilAccesors.Emit(OpCodes.Call, genericMethodInfo);
            ilAccesors.Emit(OpCodes.Stloc_0);
            ilAccesors.Emit(OpCodes.Ldloc_0);
            ilAccesors.Emit(OpCodes.Ldloc_1);
            // Comparing with ceq and then with 0 inverts the result, so local 3 is true exactly
            // when the swap failed.
            ilAccesors.Emit(OpCodes.Ceq);
            ilAccesors.Emit(OpCodes.Ldc_I4_0);
            ilAccesors.Emit(OpCodes.Ceq);
            ilAccesors.Emit(OpCodes.Stloc_3);
            ilAccesors.Emit(OpCodes.Ldloc_3);
            ilAccesors.Emit(OpCodes.Brtrue_S, loopLabel);
            ilAccesors.Emit(OpCodes.Ret);
        }

        private void DefineRemoveEventMethod(EventBuilder ev, FieldInfo propertyChangedField, string name)
        {
            // Mirrors the add accessor with the same retry loop.
            MethodBuilder mb = TypeBuilder.DefineMethod(name,
                   MethodAttributes.Public | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.Final | MethodAttributes.VtableLayoutMask | MethodAttributes.SpecialName,
                   null, new[] { typeof(PropertyChangedEventHandler) });

            mb.SetImplementationFlags(MethodImplAttributes.IL);
            var ilAccesors = mb.GetILGenerator();
            ev.SetRemoveOnMethod(mb);

            MethodInfo methodInfoBody = typeof(INotifyPropertyChanged).GetMethod("remove_PropertyChanged");
            TypeBuilder.DefineMethodOverride(mb, methodInfoBody);

            ilAccesors.DeclareLocal(typeof(PropertyChangedEventHandler));
            ilAccesors.DeclareLocal(typeof(PropertyChangedEventHandler));
            ilAccesors.DeclareLocal(typeof(PropertyChangedEventHandler));
            ilAccesors.DeclareLocal(typeof(bool));

            Label loopLabel = ilAccesors.DefineLabel();

            ilAccesors.Emit(OpCodes.Ldarg_0);
            ilAccesors.Emit(OpCodes.Ldfld, propertyChangedField);
            ilAccesors.Emit(OpCodes.Stloc_0);

            ilAccesors.MarkLabel(loopLabel);

            ilAccesors.Emit(OpCodes.Ldloc_0);
            ilAccesors.Emit(OpCodes.Stloc_1);
            ilAccesors.Emit(OpCodes.Ldloc_1);
            ilAccesors.Emit(OpCodes.Ldarg_1);
            // Delegate.Remove returns the snapshot unchanged when the handler is not in it, and
            // null when the last handler is removed; both results go through the same
            // CompareExchange loop.
            ilAccesors.Emit(OpCodes.Call, typeof(Delegate).GetMethod("Remove", new[] { typeof(Delegate), typeof(Delegate) }));

            ilAccesors.Emit(OpCodes.Castclass, typeof(PropertyChangedEventHandler));
            ilAccesors.Emit(OpCodes.Stloc_2);
            ilAccesors.Emit(OpCodes.Ldarg_0);
            ilAccesors.Emit(OpCodes.Ldflda, propertyChangedField);

            ilAccesors.Emit(OpCodes.Ldloc_2);
            ilAccesors.Emit(OpCodes.Ldloc_1);
            MethodInfo methodInfo = typeof(Interlocked).GetMethods().Where(e => e.IsGenericMethod && e.Name == "CompareExchange").First();
            MethodInfo genericMethodInfo = methodInfo.MakeGenericMethod(typeof(PropertyChangedEventHandler));

            ilAccesors.Emit(OpCodes.Call, genericMethodInfo);
            ilAccesors.Emit(OpCodes.Stloc_0);
            ilAccesors.Emit(OpCodes.Ldloc_0);
            ilAccesors.Emit(OpCodes.Ldloc_1);
            ilAccesors.Emit(OpCodes.Ceq);
            ilAccesors.Emit(OpCodes.Ldc_I4_0);
            ilAccesors.Emit(OpCodes.Ceq);
            ilAccesors.Emit(OpCodes.Stloc_3);
            ilAccesors.Emit(OpCodes.Ldloc_3);
            ilAccesors.Emit(OpCodes.Brtrue_S, loopLabel);
            ilAccesors.Emit(OpCodes.Ret);
        }
    }
}
