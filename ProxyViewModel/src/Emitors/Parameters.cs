/*
 * Keys under which emitors share builders and methods through the common parameters dictionary, so
 * one emitor can use what another defined.
 */
namespace ProxyViewModel.Emitors
{
    class Parameters
    {
        public const string PropertyChangedFieldKey = " PropertyChangedField";
        public const string RaisePropertyChangedMethodKey = "RaisePropertyChangedMethod";
        public const string MethodsToCallOnConstructionKey = "FunctionsToCallOnConstruction";
        public const string InvalidateParentViewModelMethodKey = "InvalidateParentViewModelMethod";
        public const string ValidationFunctionKey = "ValidationFunction";
    }
}
