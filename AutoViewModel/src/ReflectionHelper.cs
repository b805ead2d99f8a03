/*
 * Reflection lookups used by the view model machinery. These cover overridable properties, methods
 * found by attribute, by exact name and parameter types, or by a name pattern, and parameter-type
 * comparison of two methods. ProxyCommand uses the name-pattern search and the signature
 * comparison to pair an execute method with its CanExecute companion. RaisePropertyChangedEvent
 * reads the delegate behind an object's PropertyChanged event and invokes it from outside the
 * declaring class.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Security.Permissions;
using System.Text.RegularExpressions;

namespace AutoViewModel
{
    public class ReflectionHelper
    {
        private static readonly BindingFlags Public = BindingFlags.Instance | BindingFlags.Public;
        private static readonly BindingFlags PublicProtectedPrivate = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Получает список всех свойств с открытым виртуальным методом записи из указанного класса
        /// </summary>
        /// <param name="inputType">Класс-источник - содержит информацию о нужных свойствах</param>
        /// <returns>Список свойств</returns>
        internal static IList<PropertyInfo> GetPublicVirtualProperties(Type inputType)
        {
            var allProperties = inputType.GetProperties(Public);
            return allProperties.Where(e => CanOverrideProperty(e)).ToArray();
        }

        /// <summary>
        /// GetSetMethod() without arguments returns only a public setter, so properties with
        /// non-public setters are excluded.
        /// </summary>
        internal static bool CanOverrideProperty(PropertyInfo info)
        {
            return info.GetSetMethod() != null && info.GetSetMethod().IsVirtual;
        }

        /// <summary>
        /// Matches the attribute's exact runtime type, so attributes derived from TAttribute are
        /// not counted; inherited attributes are included.
        /// </summary>
        internal static IList<MethodInfo> GetMethodsMarkedWithAttribute<TAttribute>(Type inputType)
        {
            return inputType
                .GetMethods(PublicProtectedPrivate)
                .Where(e => e.GetCustomAttributes(true).Select(a => a.GetType()).Contains(typeof(TAttribute)))
                .ToList();
        }

        /// <summary>
        /// Parameter types must equal the requested ones exactly, with no assignability. The first
        /// such method in reflection order is returned, or null if there is none.
        /// </summary>
        internal static MethodInfo GetMethod(Type inputType, string name, params Type[] parameters)
        {
            var methods = inputType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            foreach (var method in methods)
            {
                if (name == method.Name)
                {
                    var paramsTypes = method.GetParameters().Select(e => e.ParameterType).ToArray();

					if (paramsTypes.Length == parameters.Length)
						{
						bool result = true;

							for (var i = 0; i < paramsTypes.Length; i++)
							{
								if (paramsTypes[i] != parameters[i])
								{
									result = false;
								}
							}

							if (result)
							{
								return method;
							}
						}
                    }
                }

                return null;
		}

        /// <summary>
        /// The pattern is unanchored, so it matches any method name that merely contains it.
        /// </summary>
        internal static MethodInfo[] GetMethodsByNameMatch(Type inputType, string regexExpr)
        {
            var regex = new Regex(regexExpr);
            return
                inputType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(e => regex.IsMatch(e.Name)).ToArray();
        }

        /// <summary>
        /// Compare parameters types of methods
        /// </summary>
        /// <param name="info1">Method</param>
        /// <param name="info2">Method</param>
        /// <returns></returns>
        internal static bool MethodSignatureEquals(MethodInfo info1, MethodInfo info2)
        {
            if (info1.GetParameters().Length != info2.GetParameters().Length)
            {
                return false;
            }

            for (var i = 0; i < info1.GetParameters().Length; i++)
            {
                if (info1.GetParameters()[i].ParameterType != info2.GetParameters()[i].ParameterType)
                {
                    return false;
                }
            }

            return true;
        }

	    public static void RaisePropertyChangedEvent(string propertyName, object targetObject)
	    {
		    FieldInfo eventField = null;
		    // A field-like event stores its delegate in a private field of the same name on the
		    // declaring type. GetField does not return private fields of base types, so each type
		    // up the chain is searched in turn until one is found.
		    for (Type type = targetObject.GetType(); eventField == null && type != null; type = type.BaseType)
		    {
			    eventField = type.GetField("PropertyChanged", BindingFlags.Instance | BindingFlags.NonPublic);
		    }

		    if (eventField == null)
		    {
			    // This branch is reached, for example, when the event has custom add/remove
			    // accessors and so has no field named PropertyChanged.
			    throw new InvalidOperationException(string.Format("PropertyChanged event was not found for object of '{0}' type", targetObject.GetType().FullName));
		    }

		    MethodInfo raiseMethod = typeof(PropertyChangedEventHandler).GetMethod("Invoke", new[] { typeof(object), typeof(PropertyChangedEventArgs) });
		    object handler = eventField.GetValue(targetObject);
		    // No handler attached leaves the field null: there is nobody to raise the event for.
		    if (handler == null)
		    {
			    return;
		    }

		    // Invoking the stored multicast delegate calls every attached handler, with the target
		    // object as sender.
		    raiseMethod.Invoke(handler, new[] { targetObject, new PropertyChangedEventArgs(propertyName) });
	    }
    }
}
