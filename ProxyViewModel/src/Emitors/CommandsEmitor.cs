using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Reflection;
using ProxyViewModel.Commands;
using System.Windows.Input;

namespace ProxyViewModel.Emitors
{
	/// <summary>
	/// This emiter generates commands based on a specific pattern.
	/// It looks for all methods with 'Command' method name ending, and based on that name it generates a
	/// 'Ínitialize' method that will initialize each command member, and the appropriate members.
	/// </summary>
	internal class CommandsEmitor : EmitorBase
	{
		public CommandsEmitor(TypeBuilder typeBuilder,Type operatable,IDictionary<string, object> parameters)
			: base(typeBuilder, operatable,parameters)
		{
		}

		protected override void EmitContent()
		{
			//Search for methods whose name ends with 'Command' and does not start with 'CanExecute'.
			MethodInfo[] commandMethods = ReflectionHelper.GetMethodsByNameMatch(Operatable, "^(?!CanExecute).+Command$");
			//Of those, the 'void Command()' or 'void Command(type param)' methods will be used as Command properties.
			IDictionary<string, FieldInfo> commandsToInitialize = new Dictionary<string, FieldInfo>();
			// Methods that return values or take several parameters are skipped without error.
			commandMethods.Where(m => m.ReturnType == typeof(void) && m.GetParameters().Length <= 1).ToList().ForEach(item =>
				{
					FieldInfo commandField = BuildCommandProperty(item);
					commandsToInitialize[item.Name] = commandField;
				});
		
			GenerateInitializeFunction(commandsToInitialize);
		}

		private void GenerateInitializeFunction(IDictionary<string,FieldInfo> commandsToInitialize)
		{
			// Runs after the base constructor and after the container list is created, since each
			// new ProxyCommand adds itself to that list.
			MethodBuilder initializerBuilder = TypeBuilder.DefineMethod("CommandsInitialization", MethodAttributes.Private);
			var ilGenerator = initializerBuilder.GetILGenerator();
			ilGenerator.Emit(OpCodes.Nop);
			ilGenerator.Emit(OpCodes.Nop);
			foreach (var command in commandsToInitialize)
			{
				ilGenerator.Emit(OpCodes.Ldarg_0);
				ilGenerator.Emit(OpCodes.Ldarg_0); //put reference to this on top of the stack, as argument for the viewModel param
				ilGenerator.Emit(OpCodes.Ldstr, command.Key); //put the name of the execute method as argument for the executeMethodName param
				ilGenerator.Emit(OpCodes.Newobj, typeof(ProxyCommand).GetConstructor(new Type[] { typeof(object), typeof(string) })); //call the constructor of ProxyCommand
				ilGenerator.Emit(OpCodes.Stfld, command.Value);
			}
			ilGenerator.Emit(OpCodes.Ret);
			CallMethodOnConsturction(initializerBuilder);
		}
		private FieldInfo BuildCommandProperty(MethodInfo executeMethod)
		{
			// Every occurrence of "Command" is removed, not only the suffix, so
			// ResendCommandCommand becomes Resend.
			var commandName = executeMethod.Name.Replace("Command","");
			//Declare command field, and property
			FieldBuilder fieldBuilder = DefineField(commandName);
			PropertyBuilder commandPropBuilder = TypeBuilder.DefineProperty(commandName, PropertyAttributes.HasDefault, typeof(ICommand), new Type[] { typeof(ICommand) });
			//Add getter for the command
			commandPropBuilder.SetGetMethod(BuildGetter(commandName, executeMethod.Name, fieldBuilder));
			return fieldBuilder;
		}

		private FieldBuilder DefineField(string propertyName)
		{
			return TypeBuilder.DefineField("_" + propertyName, typeof(ICommand), FieldAttributes.Private);
		}

		private MethodBuilder BuildGetter(string commandName,string executeMethodName,FieldBuilder field)
		{
			//Build the method that returns the command
			MethodBuilder commandMethod = TypeBuilder.DefineMethod("get_" + commandName, MethodAttributes.FamANDAssem | MethodAttributes.Family | MethodAttributes.HideBySig | MethodAttributes.SpecialName, typeof(ICommand), Type.EmptyTypes);
			var ilGenerator = commandMethod.GetILGenerator();
			ilGenerator.DeclareLocal(typeof(ProxyCommand));
			ilGenerator.Emit(OpCodes.Nop);
			//Load 'this' pointer on top of the stack(memory operations are stack based)
			ilGenerator.Emit(OpCodes.Ldarg_0);
			//Move the value of the given field to the top of the stack
			ilGenerator.Emit(OpCodes.Ldfld, field);
			//Move the value at the top of the stack into local var 0
			ilGenerator.Emit(OpCodes.Stloc_0);
			//Define the method exit
			var exitTarget = ilGenerator.DefineLabel();
			//Define go to exit
			ilGenerator.Emit(OpCodes.Br_S, exitTarget);
			//Define the exit part, after which the method will return
			ilGenerator.MarkLabel(exitTarget);
			//Load local var 0,and return it
			ilGenerator.Emit(OpCodes.Ldloc_0);
			//Make the method actually return the result
			ilGenerator.Emit(OpCodes.Ret);
			return commandMethod;
		}

	}
}
