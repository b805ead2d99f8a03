/*
 * An inherited attribute, allowed once per property, holding a name that is fixed by the
 * constructor and exposed read-only.
 */
using System;

namespace ProxyViewModel.Attributes
{
	[AttributeUsage(AttributeTargets.Property,AllowMultiple=false,Inherited=true)]
	public class ValidationFriendlyNameAttribute : Attribute
	{
		private readonly string _name;
		public string Name { get { return _name; } }
		public ValidationFriendlyNameAttribute(string name)
		{
			_name = name;
		}
	}
}
