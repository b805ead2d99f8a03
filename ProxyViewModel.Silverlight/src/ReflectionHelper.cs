/*
 * Static reflection queries over view model types: finding properties whose setters can be
 * overridden, and methods by attribute, by name up the base type chain, by exact parameter types
 * or by a name pattern. It also compares method signatures and raises PropertyChanged on an object
 * from outside by reading the event's backing field. Lookups that find nothing return null or an
 * empty result, except the event raiser, which throws.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Reflection;
using System.Text.RegularExpressions;

namespace ProxyViewModel
{
    public class ReflectionHelper
    {
        private static readonly BindingFlags Public = BindingFlags.Instance | BindingFlags.Public;
        private static readonly BindingFlags PublicProtectedPrivate = BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public;
        
        #region Extracting target view model type information

        internal static IList<PropertyInfo> GetPublicVirtualProperties(Type inputType)
        {

            var properties = inputType.GetProperties(Public);
            return properties.Where(e => CanOverrideProperty(e)).ToArray();
        }

        /// <summary>
        /// The setter must be public, virtual and not final; an implicit interface implementation
        /// is virtual but final, so it is rejected.
        /// </summary>
        internal static bool CanOverrideProperty(PropertyInfo info)
        {
            return info.GetSetMethod() != null && info.GetSetMethod().IsVirtual && !info.GetSetMethod().IsFinal;

        }

        /// <summary>
        /// Matches the exact attribute type, so an attribute derived from TAttribute does not
        /// count.
        /// </summary>
        internal static IList<MethodInfo> GetMethodsMarkedWithAttribute<TAttribute>(Type inputType) 
        {
            return inputType.GetMethods(PublicProtectedPrivate)
                .Where(e => e.GetCustomAttributes(true)
                .Select(a => a.GetType()).Contains(typeof(TAttribute))).ToList();
        }

        /// <summary>
        /// Reflection does not return private methods declared on base types, so each base type is
        /// asked in turn; the update clause does the lookup, which leaves the body empty. Gives
        /// null if no type in the chain has the name.
        /// </summary>
        internal static MethodInfo GetMethodByName(Type inputType, string methodName)
        {
            var method = inputType.GetMethod(methodName, PublicProtectedPrivate);

            for (Type t = inputType.BaseType; method == null && t != null; method = t.GetMethod(methodName, PublicProtectedPrivate), t = t.BaseType)
            {                
            }
            return method;
        }

        /// <summary>
        /// Gets methodinfo by method params (ugly). This is used because the static method of Type.GetMethod with parameters was insufficient
        /// in case when generics are used. Thats why we need to loop through all methods and compare the method signature.
        /// </summary>
        internal static MethodInfo GetMethod(Type inputType, string name, params Type[] parameters)
        {
            // Returns the first method, in reflection order, whose name matches and whose
            // parameter types each equal the requested ones exactly.
            foreach (var methodInfo in inputType.GetMethods(PublicProtectedPrivate))
            {
                if (name == methodInfo.Name)
                {
                    var methodParameterTypes = methodInfo.GetParameters().Select(e=>e.ParameterType).ToArray();
                    if(methodParameterTypes.Length == parameters.Length)
                    {
                        //compare signature
                        bool signatureMatch = true;
                        for (  int i = 0; i < methodParameterTypes.Length; i++)
                        {
                            if(methodParameterTypes[i] != parameters[i])
                            {
                                signatureMatch = false;
                            }
                        }
                        if(signatureMatch)
                        {
                            return methodInfo;
                        }

                    }

                }
            }

            return null;
        }

        /// <summary>
        /// IsMatch searches anywhere in the name, so the pattern Can matches both CanSave and
        /// OnCanSave unless it is anchored.
        /// </summary>
        internal static MethodInfo[] GetMethodsByNameMatch(Type inputType, string regexExpr)
        {
            var regex = new Regex(regexExpr);
            return inputType.GetMethods(PublicProtectedPrivate).Where(e => regex.IsMatch(e.Name)).ToArray();
        }



        /// <summary>
        /// Only parameter count and types are compared, so any two parameterless methods are equal.
        /// </summary>
        internal static bool MethodSignatureEquals(MethodInfo info1, MethodInfo info2)
        {
            if(info1.GetParameters().Length != info2.GetParameters().Length)
            {
                return false;
            }

            for (int i = 0; i < info1.GetParameters().Length; i++)
            {
                if(info1.GetParameters()[i].ParameterType != info2.GetParameters()[i].ParameterType)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// This is a slightly ugly thing to do, but I think it is the only way. I am trying to raise PropertyChanged event, but I have no access to it (its put in a field) and at the moment of edit I don't know if subscribers are present. 
        /// </summary>
        public static void RaisePropertyChangedEvent(string propertyName, object targetObject)
        {
            FieldInfo field = null;
            // Starts at the object's own type and walks up; the non-public field behind a
            // field-like event carries the event's name.
            for (Type t = targetObject.GetType(); field == null && t != null; field = t.GetField("PropertyChanged", BindingFlags.Instance|BindingFlags.NonPublic), t = t.BaseType)
        { }

            if (field == null)
            {
                throw new InvalidOperationException(string.Format("PropertyChanged event was not found for object of '{0}' type", targetObject.GetType().FullName));
            }
            var handler = field.GetValue(targetObject);
            // A null delegate means no one is subscribed.
            if (handler == null)
            {
                return;
            }
            MethodInfo method = typeof (PropertyChangedEventHandler).GetMethod("Invoke", new[] {typeof (object), typeof (PropertyChangedEventArgs)});
            method.Invoke(handler, new object[] {targetObject, new PropertyChangedEventArgs(propertyName)});
        }

        #endregion
    }
}
