/*
 * An inherited attribute, allowed once per method, holding Selector and OnNewThread.
 */
using System;

namespace ProxyViewModel.Attributes
{
	[AttributeUsage(AttributeTargets.Method,AllowMultiple=false,Inherited=true)]
	public class MessageRecieverAttribute : Attribute
	{
		public string Selector { get; set; }
		public bool OnNewThread { get; set; }
	}
}
