/*
 * Gives a generated proxy type INotifyPropertyChanged support when the base type lacks it.
 * EmitContent first inspects the base type's interfaces, which sets a flag, and DeclareEvent then
 * reads that flag, so the two calls must keep this order. When the interface is missing, the
 * emitter declares a PropertyChanged event with a private delegate field of the same name. It
 * publishes that field in the shared parameters and builds add and remove accessors that update
 * the field through a lock-free compare-and-swap retry loop.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Reflection.Emit;
using System.Threading;

namespace ProxyViewModel.Emitors
{
    internal class NotifyPropertyChangeEmitor: EmitorBase
    {
        /// <summary>
        /// True when the base type already implements INotifyPropertyChanged; then no event, field
        /// or accessors are emitted, and nothing is stored under PropertyChangedFieldKey.
        /// </summary>
        private bool _notifyPropertyChangedIsAlreadyImplemented;
        public NotifyPropertyChangeEmitor(TypeBuilder builder, Type operatable, IDictionary<string, object> parameters)
            :base(builder, operatable, parameters)
        { }

        protected override void EmitContent()
        {
            ImplementINotifyPropertyChanged();
            DeclareEvent();
        }

        private void ImplementINotifyPropertyChanged()
        {
            // Only the interfaces of the base type are checked; when it already has
            // INotifyPropertyChanged, nothing is added to the type here.
            if(!Operatable.GetInterfaces().Contains(typeof(System.ComponentModel.INotifyPropertyChanged)))
            { 
                TypeBuilder.AddInterfaceImplementation(typeof(System.ComponentModel.INotifyPropertyChanged)); 
                return;
            }
            _notifyPropertyChangedIsAlreadyImplemented = true;
        }

        private void DeclareEvent()
        {
            if (!_notifyPropertyChangedIsAlreadyImplemented)
            {
                var ev = TypeBuilder.DefineEvent("PropertyChanged", EventAttributes.None, typeof(System.ComponentModel.PropertyChangedEventHandler));
                var propertyChangedField = TypeBuilder.DefineField("PropertyChanged", typeof(System.ComponentModel.PropertyChangedEventHandler), FieldAttributes.Private);

                // Stored so other emitters sharing this dictionary can reach the backing field;
                // the entry exists only when this branch runs.
                CurrentParameters[Parameters.PropertyChangedFieldKey] = propertyChangedField;
                DefineAddEventMethod(ev, propertyChangedField, "add_PropertyChanged");
                DefineRemoveEventMethod(ev, propertyChangedField, "remove_PropertyChanged");
            }
        }

        private void DefineAddEventMethod(EventBuilder ev, FieldInfo propertyChangedField, string name)
        {
            MethodBuilder methodBuilder = TypeBuilder.DefineMethod(name,
                MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.Virtual | MethodAttributes.HideBySig
                    | MethodAttributes.NewSlot | MethodAttributes.Final,
                null, new Type[] { typeof(System.ComponentModel.PropertyChangedEventHandler) });

            methodBuilder.SetImplementationFlags(MethodImplAttributes.Managed);
            ILGenerator il = methodBuilder.GetILGenerator();

            // The method is set as the event's add accessor and mapped explicitly onto the
            // interface's add_PropertyChanged, so the interface slot is filled by this method
            // whatever its name.
            ev.SetAddOnMethod(methodBuilder);

            MethodInfo methodInfo = typeof(System.ComponentModel.INotifyPropertyChanged).GetMethod("add_PropertyChanged");
            TypeBuilder.DefineMethodOverride(methodBuilder, methodInfo);

            // Local 0 holds the last seen field value, local 1 the snapshot the new delegate is
            // built from, local 2 the combined delegate and local 3 the retry flag.
            il.DeclareLocal(typeof(System.ComponentModel.PropertyChangedEventHandler));
            il.DeclareLocal(typeof(System.ComponentModel.PropertyChangedEventHandler));
            il.DeclareLocal(typeof(System.ComponentModel.PropertyChangedEventHandler));
            il.DeclareLocal(typeof(bool));

            Label loopLabel = il.DefineLabel();
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, propertyChangedField);
            il.Emit(OpCodes.Stloc_0);

            il.MarkLabel(loopLabel);
            il.Emit(OpCodes.Ldloc_0);
            il.Emit(OpCodes.Stloc_1);

            il.Emit(OpCodes.Ldloc_1);
            il.Emit(OpCodes.Ldarg_1);

            // Combine returns Delegate, so castclass restores the handler type; when the field is
            // empty, combining null with the handler yields just the handler.
            il.Emit(OpCodes.Call, typeof(Delegate).GetMethod("Combine", new Type[] { typeof(Delegate), typeof(Delegate) }));
            il.Emit(OpCodes.Castclass, typeof(System.ComponentModel.PropertyChangedEventHandler));
            il.Emit(OpCodes.Stloc_2);

            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldflda, propertyChangedField);
            il.Emit(OpCodes.Ldloc_2);
            il.Emit(OpCodes.Ldloc_1);

            // Picks the generic CompareExchange<T>(ref T, T, T) and closes it over the handler
            // type, so the field address pushed by ldflda can be passed to it.
            var compareExcange = typeof(Interlocked).GetMethods().Where(e => e.IsGenericMethod && e.Name == "CompareExchange").First();
            var compareExcangeCreated = compareExcange.MakeGenericMethod(new[] { typeof(System.ComponentModel.PropertyChangedEventHandler) });

            // Writes the combined delegate only if the field still holds the snapshot in local 1,
            // and returns the field's previous value into local 0.
            il.Emit(OpCodes.Call, compareExcangeCreated);
            il.Emit(OpCodes.Stloc_0);

            il.Emit(OpCodes.Ldloc_0);
            il.Emit(OpCodes.Ldloc_1);

            // ceq followed by a compare with 0 negates the result. When the returned value equals
            // the snapshot, this gives 1 then 0, and the loop ends. If another thread changed the
            // field between the read and the exchange, the flag is 1 and the loop retries from the
            // newer value now in local 0.
            il.Emit(OpCodes.Ceq);
            il.Emit(OpCodes.Ldc_I4_0);
            il.Emit(OpCodes.Ceq);
            il.Emit(OpCodes.Stloc_3);
            il.Emit(OpCodes.Ldloc_3);
            il.Emit(OpCodes.Brtrue_S, loopLabel);

            il.Emit(OpCodes.Ret);
        }

        private void DefineRemoveEventMethod(EventBuilder ev, FieldInfo propertyChangedField, string name)
        {
            MethodBuilder methodBuilder = TypeBuilder.DefineMethod(name,
                MethodAttributes.Public | MethodAttributes.SpecialName | MethodAttributes.Virtual | MethodAttributes.HideBySig
                    | MethodAttributes.NewSlot | MethodAttributes.Final,
                null, new Type[] { typeof(System.ComponentModel.PropertyChangedEventHandler) });

            methodBuilder.SetImplementationFlags(MethodImplAttributes.Managed);
            ILGenerator il = methodBuilder.GetILGenerator();

            ev.SetRemoveOnMethod(methodBuilder);

            MethodInfo methodInfo = typeof(System.ComponentModel.INotifyPropertyChanged).GetMethod("remove_PropertyChanged");
            TypeBuilder.DefineMethodOverride(methodBuilder, methodInfo);

            il.DeclareLocal(typeof(System.ComponentModel.PropertyChangedEventHandler));
            il.DeclareLocal(typeof(System.ComponentModel.PropertyChangedEventHandler));
            il.DeclareLocal(typeof(System.ComponentModel.PropertyChangedEventHandler));
            il.DeclareLocal(typeof(bool));

            Label loopLabel = il.DefineLabel();
            // Uses the same retry loop as the add accessor, with Delegate.Remove in place of
            // Combine; removing the last handler leaves null in the field.
            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldfld, propertyChangedField);
            il.Emit(OpCodes.Stloc_0);

            il.MarkLabel(loopLabel);
            il.Emit(OpCodes.Ldloc_0);
            il.Emit(OpCodes.Stloc_1);

            il.Emit(OpCodes.Ldloc_1);
            il.Emit(OpCodes.Ldarg_1);

            il.Emit(OpCodes.Call, typeof(Delegate).GetMethod("Remove", new Type[] { typeof(Delegate), typeof(Delegate) }));
            il.Emit(OpCodes.Castclass, typeof(System.ComponentModel.PropertyChangedEventHandler));
            il.Emit(OpCodes.Stloc_2);

            il.Emit(OpCodes.Ldarg_0);
            il.Emit(OpCodes.Ldflda, propertyChangedField);
            il.Emit(OpCodes.Ldloc_2);
            il.Emit(OpCodes.Ldloc_1);

            var compareExcange = typeof(Interlocked).GetMethods().Where(e => e.IsGenericMethod && e.Name == "CompareExchange").First();
            var compareExcangeCreated = compareExcange.MakeGenericMethod(new[] { typeof(System.ComponentModel.PropertyChangedEventHandler) });

            il.Emit(OpCodes.Call, compareExcangeCreated);
            il.Emit(OpCodes.Stloc_0);

            il.Emit(OpCodes.Ldloc_0);
            il.Emit(OpCodes.Ldloc_1);

            il.Emit(OpCodes.Ceq);
            il.Emit(OpCodes.Ldc_I4_0);
            il.Emit(OpCodes.Ceq);
            il.Emit(OpCodes.Stloc_3);
            il.Emit(OpCodes.Ldloc_3);
            il.Emit(OpCodes.Brtrue_S, loopLabel);

            il.Emit(OpCodes.Ret);
        }
    }
}
