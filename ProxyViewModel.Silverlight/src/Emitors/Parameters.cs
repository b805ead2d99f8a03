/*
 * Key strings for the shared parameters dictionary that emitters use to pass built fields and
 * methods to one another; lookups match these strings exactly.
 */
using System.Reflection.Emit;

namespace ProxyViewModel.Emitors
{
    internal class Parameters
    {
        public const string PropertyChangedFieldKey = " PropertyChangedField";
        public const string RaisePropertyChangedMethodKey = "RaisePropertyChangedMethod";
        public const string MethodsToCallOnConstructionKey = "FunctionsToCallOnConstruction";
        public const string InvalidateParentViewModelMethodKey = "InvalidateParentViewModelMethod";
        public const string ValidationFunctionKey = "ValidationFunction";
    }
}
