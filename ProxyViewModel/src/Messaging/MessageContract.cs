/*
 * Identifies a message shape for matching: by its selector when one is given, otherwise by its
 * ordered parameter types. Equality and hashing follow the same rule, and the hash is computed
 * once and then cached in _hashCode.
 */
using System;
using System.Linq;
using System.Linq.Expressions;

namespace ProxyViewModel.Messaging
{
    internal class MessageContract : IEquatable<MessageContract>
    {
        private readonly Type[] _parametersTypes;
        private readonly string _selector;
        private int _hashCode;

        public Type[] ParametersTypes
        {
            get { return _parametersTypes; }
        }

        public string Selector
        {
            get { return _selector; }
        }

        public MessageContract(Type[] parametersTypes, string selector)
        {
            _parametersTypes = parametersTypes; 
            _selector = selector;
        }


        public bool Equals(MessageContract other)
        {
            // Equal selectors, or no selector on either side and the same parameter types, make
            // equal contracts, as GetHashCode hashes the one or the other.
            if (!string.IsNullOrEmpty(Selector) || !string.IsNullOrEmpty(other.Selector))
                return Selector == other.Selector;
            return ParametersTypes.SequenceEqual(other.ParametersTypes);
        }


        public override bool Equals(object obj)
        {
            // Null and objects of other types both fail the is check, so they compare unequal.
            if (!(obj is MessageContract))
                return false;
            return Equals(obj as MessageContract);
        }

        public override int GetHashCode()
        {
            // Zero marks the hash as not yet computed, so a string whose hash really is zero is
            // simply hashed again on every call.
            if (_hashCode != 0)
                return _hashCode;

            string s = string.Empty;

            // Example: the types int and string with no selector hash the text
            // System.Int32System.String; with the selector Save, the types are ignored and Save is
            // hashed.
            for (int i = 0; i < ParametersTypes.Length; i++)
            {
                s += ParametersTypes[i].FullName;
            }

            if (!string.IsNullOrEmpty(Selector))
            {
                s = Selector;
            }

            _hashCode = s.GetHashCode();
            return _hashCode;
        }
    }
}
