using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Threading;
using System.Windows.Input;

namespace ViewModelTests
{
    /// <summary>
    /// Reads the members that the proxy adds at run time, and waits for deliveries on other threads.
    /// </summary>
    internal static class Proxy
    {
        public static object Get(object proxy, string property)
        {
            return proxy.GetType().GetProperty(property).GetValue(proxy, null);
        }

        public static ICommand Command(object proxy, string name)
        {
            return (ICommand)Get(proxy, name);
        }

        public static List<string> RecordChanges(object proxy)
        {
            var names = new List<string>();
            ((INotifyPropertyChanged)proxy).PropertyChanged += (s, e) => names.Add(e.PropertyName);
            return names;
        }

        public static bool Arrives(WaitHandle handle)
        {
            return handle.WaitOne(TimeSpan.FromSeconds(10));
        }
    }
}
