// Stand-in for the maker's Obrabex.Sdx.Common.ContainerOpener: the result of a successful package open.
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using Obrabex.Sdx.Project.Container;

namespace Obrabex.Sdx.Common
{
    /// <summary>An opened package's reader and what the service allows for it.</summary>
    public class ContainerOpener
    {
        public MediaAccessInfo MediaAccessInfo { get; set; }

        public IContainerReader Reader { get; set; }
    }
}
