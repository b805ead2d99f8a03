/*
 * Exposes the list of ProxyCommand objects held by an implementing type.
 */
using System.Collections.Generic;

namespace ProxyViewModel.Commands
{
    public interface IProxyCommandsContainer
    {
        IList<ProxyCommand> Commands { get; }
    }
}
