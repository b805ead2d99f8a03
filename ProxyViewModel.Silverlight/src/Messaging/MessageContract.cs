/*
 * Gives MessageContract value equality over its parameter types and selector. Two contracts built
 * separately, with the same types in the same order and equivalent selectors, compare equal and
 * hash alike.
 */
using System;
using System.Linq;

namespace ProxyViewModel.Messaging
{
    /// <summary>
    /// Identifies a message by its selector and its parameter types; a null selector is the same
    /// as an empty one.
    /// </summary>
    internal class MessageContract : IEquatable<MessageContract>
    {
        private int _hashCode;
        private readonly Type[] _parametersTypes;
        private readonly string _selector;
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

        /// <summary>
        /// Types are compared element by element in order, so (int, string) and (string, int)
        /// differ.
        /// </summary>
        public bool Equals(MessageContract other)
        {
            // Passing null throws.
            return this.ParametersTypes.SequenceEqual(other.ParametersTypes) &&
                (this.Selector ?? string.Empty) == (other.Selector ?? string.Empty);
        }

        public override bool Equals(object obj)
        {
            if (!(obj is MessageContract))
            {
                return false;
            }
            return this.Equals((MessageContract)obj);
        }

        public override int GetHashCode()
        {
            // Zero marks a hash not yet computed, so a hash that happens to be zero is recomputed
            // on every call. The cached value stays valid because both fields it is built from are
            // readonly.
            if (_hashCode!=0)
            {
                return _hashCode;
            }
            var message = string.Empty;
            for (int i = 0; i < ParametersTypes.Length; i++)
            {
                message += ParametersTypes[i].FullName;
            }
            // As in Equals, a null selector and an empty one both add nothing, so they give the
            // same hash.
            if (!string.IsNullOrEmpty(Selector))
            {
                message += Selector;
            }
            _hashCode = message.GetHashCode();
            return _hashCode;
        }
    }
}
