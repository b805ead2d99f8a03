/*
 * Base for emitors that add members to a TypeBuilder based on a source type. Emit simply runs the
 * subclass's EmitContent. The parameters dictionary is kept as passed, so emitors sharing one
 * dictionary see each other's entries; CallMethodOnConsturction appends to the list under
 * MethodsToCallOnConstructionKey that ConstructorsEmitor turns into constructor calls.
 */
using System;
using System.Collections.Generic;
using System.Reflection.Emit;
using System.Reflection;

namespace ProxyViewModel.Emitors
{
	public abstract class EmitorBase
	{
		private readonly TypeBuilder _typeBuilder;
		private readonly Type _operatable;
		private readonly IDictionary<string, object> _parameters;
		private EmitorBase _nextEmitor = null;
		protected IDictionary<string, object> CurrentParameters
		{
			get { return _parameters; }
		}
		protected abstract void EmitContent();
		public Type Operatable
		{
			get { return _operatable; }
		}

		protected TypeBuilder TypeBuilder
		{
			get { return _typeBuilder; }
		}
		public EmitorBase(TypeBuilder typeBuilder,Type operatable, IDictionary<string, object> parameters)
		{
			_typeBuilder = typeBuilder;
			_operatable = operatable;
			_parameters = parameters;
		}

		protected virtual void OnConstruction(ILGenerator il)
		{
		}

		/// <summary>
		/// A missing key gives default(T), null for a list; a stored value of another type makes
		/// the cast throw.
		/// </summary>
		protected T GetParameter<T>(string parameterName)
		{
			if (_parameters.ContainsKey(parameterName))
				return (T)_parameters[parameterName];
			else
				return default(T);
		}
		public void Emit()
		{
			EmitContent();
		}

		public void CallMethodOnConsturction(MethodInfo info)
		{
			if (!_parameters.ContainsKey(Parameters.MethodsToCallOnConstructionKey)) 
			{
				_parameters[Parameters.MethodsToCallOnConstructionKey] = new List<MethodInfo>();
			}

			((List<MethodInfo>)_parameters[Parameters.MethodsToCallOnConstructionKey]).Add(info);
		}
		

	}
}
