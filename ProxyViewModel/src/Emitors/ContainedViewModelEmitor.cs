/*
 * Emits into the subclass a private Object field for the parent, a SetParentViewModel method that
 * stores its one argument there, and a private InvalidateParentViewModel that reads the field
 * back. EmitContent builds them in that order, because both methods need the FieldBuilder.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Reflection;

namespace ProxyViewModel.Emitors
{
	/// <summary>
	/// Adds a settable parent reference and a private method that re-queries the parent's commands.
	/// </summary>
	public class ContainedViewModelEmitor : EmitorBase
	{
		public ContainedViewModelEmitor(TypeBuilder typeBuilder,Type operatable, IDictionary<string, object> parameters)
			:base(typeBuilder, operatable, parameters)
		{
		}

		protected override void EmitContent()
		{
			// SetParentViewModel is emitted virtual and final, the form an implicit interface
			// method needs in the runtime.
			TypeBuilder.AddInterfaceImplementation(typeof(IContainedViewModel));
			FieldBuilder parentViewModelField = DefineField();
			DefineSetMethod(parentViewModelField);
			MethodBuilder invalidateParentCommandsMethod = DefineInvalidateParentCommandsMethod(parentViewModelField);
			// The method is handed on to later emitters through the shared parameters.
			CurrentParameters[Parameters.InvalidateParentViewModelMethodKey] = invalidateParentCommandsMethod;
		}

		private FieldBuilder DefineField()
		{
			// Typed as Object, so any value can be stored. Its type is only checked when
			// InvalidateRequerySuggested runs on it.
			return TypeBuilder.DefineField("_parentViewModel", typeof(Object), FieldAttributes.Private);
		}

		private void DefineSetMethod(FieldBuilder parentViewModelField)
		{
			MethodBuilder setMethod = TypeBuilder.DefineMethod("SetParentViewModel", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.HideBySig, CallingConventions.Standard, null, new Type[] { typeof(Object) });
			var ilGenerator = setMethod.GetILGenerator();
			ilGenerator.Emit(OpCodes.Ldarg_0);
			ilGenerator.Emit(OpCodes.Ldarg_1);
			ilGenerator.Emit(OpCodes.Stfld, parentViewModelField);
			ilGenerator.Emit(OpCodes.Ret);
		}

		private MethodBuilder DefineInvalidateParentCommandsMethod(FieldBuilder parentViewModelField)
		{
			// The parent must implement IProxyCommandsContainer, or InvalidateRequerySuggested
			// throws when this method runs.
			MethodBuilder builder = TypeBuilder.DefineMethod("InvalidateParentViewModel", MethodAttributes.Private | MethodAttributes.Final | MethodAttributes.Virtual | MethodAttributes.HideBySig, CallingConventions.Standard, null, null);
			var ilGenerator = builder.GetILGenerator();
			// Local 0 holds the result of comparing the field with null. Ceq pushes 1 when they
			// are equal, so a null parent stores 1, Brtrue_S jumps to the Ret, and nothing is
			// called.
			ilGenerator.DeclareLocal(typeof(bool));
			ilGenerator.Emit(OpCodes.Nop);
			ilGenerator.Emit(OpCodes.Ldarg_0);
			ilGenerator.Emit(OpCodes.Ldfld, parentViewModelField);
			ilGenerator.Emit(OpCodes.Ldnull);
			ilGenerator.Emit(OpCodes.Ceq);
			ilGenerator.Emit(OpCodes.Stloc_0);
			ilGenerator.Emit(OpCodes.Ldloc_0);
			var skipTarget = ilGenerator.DefineLabel();
			// With no parent set, the method returns without doing anything.
			ilGenerator.Emit(OpCodes.Brtrue_S, skipTarget);
			ilGenerator.Emit(OpCodes.Nop);
			// The field is loaded a second time because the compare consumed the first copy.
			ilGenerator.Emit(OpCodes.Ldarg_0);
			ilGenerator.Emit(OpCodes.Ldfld, parentViewModelField);
			// The parent is the only argument of the static InvalidateRequerySuggested.
			ilGenerator.Emit(OpCodes.Call, typeof(ProxyViewModel.Commands.ProxyCommandManager).GetMethod("InvalidateRequerySuggested", BindingFlags.Public | BindingFlags.Static));
			ilGenerator.Emit(OpCodes.Nop);
			ilGenerator.Emit(OpCodes.Nop);
			ilGenerator.MarkLabel(skipTarget);
			ilGenerator.Emit(OpCodes.Ret);
			return builder;
		}

	}
}
