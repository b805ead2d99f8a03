using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;
using System.ComponentModel;

namespace ProxyViewModel
{
    /// <summary>
    /// Miscellaneous methods that help in calling reflection related methods
    /// </summary>
    public class ReflectionHelper
    {
        /// <summary>
        /// Instance members only; static properties are never offered for override.
        /// </summary>
        private static readonly BindingFlags Public = BindingFlags.Instance | BindingFlags.Public;
        private static readonly BindingFlags PublicProtectedPrivate = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic;

        /// <summary>
        /// Gets the public and virtual properties of a certain type
        /// </summary>
        /// <param name="inputType">The type to get the properties from</param>
        /// <returns>The properties</returns>
        internal static IList<PropertyInfo> GetPublicVirtualProperties(Type inputType)
        {
            // Getting the properties
            var properties = inputType.GetProperties(Public);

            // Properties without a public setter are dropped even if their getter is virtual.
            return properties.Where(e => CanOverrideProperty(e)).ToArray();
        }

        /// <summary>
        /// Returns true if the property can be overriden ( if it's a virtual and public )
        /// </summary>
        /// <param name="info">Property info</param>
        /// <returns>True if the property can be overriden, false otherwise</returns>
        internal static bool CanOverrideProperty(PropertyInfo info)
        {
            // GetSetMethod() without arguments returns only a public setter. IsVirtual is also
            // true for sealed overrides and interface implementations, which IsFinal rules out.
            return info.GetSetMethod() != null && info.GetSetMethod().IsVirtual && !info.GetSetMethod().IsFinal;
        }

        /// <summary>
        /// Returns the methods that are marked with a certain attribute
        /// </summary>
        /// <typeparam name="TAttribute">The attribute</typeparam>
        /// <param name="inputType">The type</param>
        /// <returns>The methods</returns>
        internal static IList<MethodInfo> GetMethodsMarkedWithAttribute<TAttribute>(Type inputType)
        {
            // Only an exact attribute type matches; an attribute derived from the requested type
            // is not found.
            return inputType.GetMethods(PublicProtectedPrivate).Where(e => (e.GetCustomAttributes(true).Select(a => a.GetType()).Contains(typeof(TAttribute)))).ToList();
        }

        /// <summary>
        /// Retrieves a concrete method (new() or override) of a type that holds that method
        /// </summary>
        /// <param name="inputType">Type to retrieve the method fro</param>
        /// <param name="methodName">The concrete method</param>
        /// <returns>The concrete method of the type</returns>
        internal static MethodInfo GetMethodByName(Type inputType, string methodName)
        {
            // GetMethod throws AmbiguousMatchException if the name is overloaded on a type.
            MethodInfo method = inputType.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);

            Type currentType = inputType.BaseType;
            // Private methods of base types are not returned by GetMethod on the derived type, so
            // each base type is searched in turn.
            while (method == null && currentType != null)
            {
                method = currentType.GetMethod(methodName, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                currentType = currentType.BaseType;
            }

            return method;
        }

        /// <summary>
        /// Returns a method with the given set of parameters
        /// </summary>
        /// <param name="inputType">The type that supposedly holds this overloaded method with the given number and types of params</param>
        /// <param name="name">The name of the method</param>
        /// <param name="parameters">The method's parameters types to distinguish between the overloaded instances of that method</param>
        /// <returns>The matching method, or null if none was found</returns>
        internal static MethodInfo GetMethod(Type inputType, string name, params Type[] parameters)
        {
            var methods = inputType.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            foreach (var method in methods)
            {
                // If the method has the same name
                if (name == method.Name)
                {
                    var currentMethodParametersTypes = method.GetParameters().Select(e => e.ParameterType).ToArray();

                    // Only methods with the same number of parameters as the requested ones are examined
                    if (currentMethodParametersTypes.Length == parameters.Length)
                    {

                        // Parameter types must be equal exactly; a derived or assignable type is
                        // not a match.
                        bool result = true;

                        // If the passed method has the same number of parameters as currently examined method
                        // than loop over the current method parameters and parameter types passed for match, and if they're at the same posistion
                        // and have the same type, return true
                        for (int i = 0; i < currentMethodParametersTypes.Length; i++)
                        {
                            if (currentMethodParametersTypes[i] != parameters[i])
                            {
                                result = false;
                            }
                        }

                        if (result == true)
                        {
                            // If several overloads match, the first one in GetMethods order is
                            // returned.
                            return method;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Retrieves method infos from a type where the method names match a given regex expression
        /// </summary>
        /// <param name="inputType">The type to get the methods from</param>
        /// <param name="regexExpr">The regex expression</param>
        /// <returns>An array of method info</returns>
        internal static MethodInfo[] GetMethodsByNameMatch(Type inputType, string regexExpr)
        {
            // The pattern is unanchored, so "Save" also matches "SaveAll" unless ^ and $ are used.
            var regex = new Regex(regexExpr);
            return inputType.GetMethods(
                BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic).Where(
                    e => regex.IsMatch(e.Name)).ToArray();
        }

        /// <summary>
        /// Compares only parameter types by position; the name and return type are ignored.
        /// </summary>
        internal static bool MethodSignatureEquals(MethodInfo info1, MethodInfo info2)
        {
            var info1Params = info1.GetParameters();
            var info2Params = info2.GetParameters();
            if (info1Params.Length != info2Params.Length)
            {
                return false;
            }

            for (int i = 0; i < info1.GetParameters().Length; i++)
            {
                if (info1.GetParameters()[i].ParameterType != info2.GetParameters()[i].ParameterType)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Raises property changed event for a given object
        /// </summary>
        /// <param name="propertyName">The property name</param>
        /// <param name="targetObject">The target object</param>
        public static void RaisePropertyChangedEvent(string propertyName, object targetObject)
        {
            // PropertyChanged field
            FieldInfo fieldInfo = null;

            Type type;
            // Finding the PropertyChanged event backing field in the type hierarchy
            for (type = targetObject.GetType(); fieldInfo == null && type != null; type = type.BaseType)
            {
                // Looks for a private instance field named PropertyChanged, which is the backing
                // field of a field-like event.
                fieldInfo = type.GetField("PropertyChanged", BindingFlags.Instance | BindingFlags.NonPublic);
            }

            if (fieldInfo == null)
            {
                // An event with custom add and remove accessors has no such field and reaches this
                // exception.
                throw new InvalidOperationException(string.Format("PropertyChanged event was not found for object of '{0}' type", targetObject.GetType().FullName));
            }

            var invokeMethod = typeof(PropertyChangedEventHandler).GetMethod(
               "Invoke",
               new[] { typeof(object), typeof(PropertyChangedEventArgs) });

            var handler = fieldInfo.GetValue(targetObject);
            // No subscribers leaves the field null, and the event is then simply not raised.
            if (handler == null)
            {
                return;
            }

            // Subscribers run on the calling thread.
            invokeMethod.Invoke(handler, new Object[] { targetObject, new PropertyChangedEventArgs(propertyName) });
        }
    }
}
