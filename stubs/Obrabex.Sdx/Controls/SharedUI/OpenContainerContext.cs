// Stand-in for the maker's Obrabex.Sdx.Controls.SharedUI.OpenContainerContext: the package file an open works on.
using Obrabex.Sdx.Project;

namespace Obrabex.Sdx.Controls.SharedUI
{
    /// <summary>A package file and its header, handed to OpenContainerProgressWorker.</summary>
    public class OpenContainerContext
    {
        public OpenContainerContext(string path, MountRequest mountRequest)
        {
            Path = path;
            MountRequest = mountRequest;
        }

        public string Path { get; }

        public MountRequest MountRequest { get; }
    }
}
