/*
 * Lets a view model be handed the object acting as its parent.
 */
namespace ProxyViewModel
{
    public interface IContainedViewModel
    {
        void SetParentViewModel(object parentViewModel);

    }
}
