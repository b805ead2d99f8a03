/*
 * Declares an empty public class with no members or behavior.
 */
namespace ProxyViewModel
{
    public class ProxyViewModelTemplate
    {
    }
}
