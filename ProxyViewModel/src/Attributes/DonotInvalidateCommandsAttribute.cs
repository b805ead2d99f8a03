/*
 * A marker attribute with no members, allowed only on properties.
 */
using System;

namespace ProxyViewModel.Attributes
{
	[AttributeUsage(AttributeTargets.Property)]
	public class DonotInvalidateCommandsAttribute : Attribute
	{
	}
}
