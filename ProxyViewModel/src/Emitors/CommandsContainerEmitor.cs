/*
 * Makes the type being built implement IProxyCommandsContainer. EmitContent refuses a source type
 * that already implements it, then defines a private _commands field of List<ProxyCommand>, a
 * Commands property returning it as IList<ProxyCommand>, and a private InitializeCommandsContainer
 * method that stores a new empty list there. That method is queued to run on construction, so
 * _commands stays null until a generated constructor calls it.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Reflection;
using ProxyViewModel.Commands;

namespace ProxyViewModel.Emitors
{
	public class CommandsContainerEmitor : EmitorBase
	{
		public CommandsContainerEmitor(TypeBuilder typeBuilder,Type operatable,IDictionary<string, object> parameters)
			: base(typeBuilder,operatable,parameters)
		{
		}

		protected override void EmitContent()
		{
			if (Operatable.GetInterfaces().Contains(typeof(ProxyViewModel.Commands.IProxyCommandsContainer)))
				throw new Exception("IProxyCommandsContainer cannot be implemented directly by a ViewModel");
			TypeBuilder.AddInterfaceImplementation(typeof(ProxyViewModel.Commands.IProxyCommandsContainer));
			FieldBuilder commandsField = DefineField();
			DefineProperty(commandsField);
			DefineMethodToInitializeField(commandsField);
		}

		private FieldBuilder DefineField()
		{
			return TypeBuilder.DefineField("_commands", typeof(List<ProxyCommand>), FieldAttributes.Private);
		}

		private void DefineProperty(FieldBuilder field)
		{
			// FamANDAssem|Family together equal Public, and VtableLayoutMask equals NewSlot, so
			// get_Commands is public, virtual and new-slot, which lets the runtime map it by name
			// and signature to the interface getter.
			var prop = TypeBuilder.DefineProperty("Commands", PropertyAttributes.HasDefault, typeof(IList<ProxyCommand>), new Type[] { typeof(IList<ProxyCommand>) });
			//Property get impl
			var getter = TypeBuilder.DefineMethod("get_Commands", MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.Virtual | MethodAttributes.HideBySig | MethodAttributes.VtableLayoutMask | MethodAttributes.SpecialName, typeof(IList<ProxyCommand>), Type.EmptyTypes);
			//Generate IL
			var ilGenerator = getter.GetILGenerator();
			ilGenerator.DeclareLocal(typeof(IList<ProxyCommand>));
			ilGenerator.Emit(OpCodes.Nop);
			ilGenerator.Emit(OpCodes.Ldarg_0);
			ilGenerator.Emit(OpCodes.Ldfld, field);
			ilGenerator.Emit(OpCodes.Stloc_0);
			var exitTarget = ilGenerator.DefineLabel();
			ilGenerator.Emit(OpCodes.Br_S, exitTarget);
			ilGenerator.MarkLabel(exitTarget);
			ilGenerator.Emit(OpCodes.Ldloc_0);
			ilGenerator.Emit(OpCodes.Ret);
			prop.SetGetMethod(getter);
		}
		private void DefineMethodToInitializeField(FieldBuilder fieldBuilder)
		{
			MethodBuilder builder = TypeBuilder.DefineMethod("InitializeCommandsContainer", MethodAttributes.Private);
			var ILGenerator = builder.GetILGenerator();
			ILGenerator.Emit(OpCodes.Ldarg_0);
			ILGenerator.Emit(OpCodes.Newobj, typeof(List<ProxyCommand>).GetConstructor(new Type[] { }));
			ILGenerator.Emit(OpCodes.Stfld, fieldBuilder);
			ILGenerator.Emit(OpCodes.Ret);
			// This only queues the method; ConstructorsEmitor reads the queue when it emits, so it
			// must run after this emitor for the call to be included.
			CallMethodOnConsturction(builder);
		}
	}
}
