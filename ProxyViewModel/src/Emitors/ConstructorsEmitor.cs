/*
 * Gives the built type one public constructor for each public instance constructor of Operatable,
 * with the same parameter types. Each forwards its arguments to the base constructor and then
 * calls, on this, every method in the MethodsToCallOnConstructionKey list, in the order queued.
 * The list is read when this emitor runs, so methods queued later are not called.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using System.Reflection;

namespace ProxyViewModel.Emitors
{
	public class ConstructorsEmitor : EmitorBase
	{
		public ConstructorsEmitor(TypeBuilder builder,Type operatable,IDictionary<string, object> parameters)
			:base(builder,operatable,parameters)
		{
		}
		protected override void EmitContent()
		{
			ConstructorInfo[] constructors = Operatable.GetConstructors(BindingFlags.Public | BindingFlags.Instance);
			constructors.ToList().ForEach(cInfo => EmitConstructor(cInfo));

		}
		
		private void EmitConstructor(ConstructorInfo inputConstructor)
		{
			var builder = TypeBuilder.DefineConstructor(MethodAttributes.Public, CallingConventions.Standard, inputConstructor.GetParameters().Select(e => e.ParameterType).ToArray());
			var gen = builder.GetILGenerator();
			gen.Emit(OpCodes.Ldarg_0);
			// Argument 0 is this, so constructor parameter i is argument i+1: a two-parameter
			// constructor loads arguments 1 and 2.
			for (var i = 0; i < inputConstructor.GetParameters().Count(); i++)
				gen.Emit(OpCodes.Ldarg,(short)(i + 1));
			gen.Emit(OpCodes.Call, inputConstructor);
			if (GetParameter<List<MethodInfo>>(Parameters.MethodsToCallOnConstructionKey)!=null)
			{
				foreach (var methodCall in GetParameter<List<MethodInfo>>(Parameters.MethodsToCallOnConstructionKey))
				{
					gen.Emit(OpCodes.Ldarg_0);
					gen.Emit(OpCodes.Call,methodCall);
				}
			}
			gen.Emit(OpCodes.Ret);
		}
	}
}
