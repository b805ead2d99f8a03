using System.Collections.Generic;

namespace ProxyViewModel.Commands
{
    /// <summary>
    /// An interface that denotes that a view model holds a list of commands that contains all the commands that
    /// are stored inside that view model
    /// </summary>
    public interface IProxyCommandsContainer
    {
        /// <summary>
        /// Lists every command that is stored in the view model.
        /// </summary>
        IList<ProxyCommand> Commands { get; }
    }
}
