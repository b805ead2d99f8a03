/*
 * A marker attribute with no members, allowed only on methods.
 */
using System;

namespace ProxyViewModel.Attributes
{
	[AttributeUsage(AttributeTargets.Method)]
	public class RaisePropertyChangedMethodAttribute : Attribute
	{
	}
}
