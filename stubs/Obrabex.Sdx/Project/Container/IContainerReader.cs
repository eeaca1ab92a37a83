// Stand-in for the maker's Obrabex.Sdx.Project.Container.IContainerReader: read access to an opened package's files.
using Obrabex.Sdx.Container;

namespace Obrabex.Sdx.Project.Container
{
    /// <summary>An opened package: its file tree, counts and size. Close releases the file.</summary>
    public interface IContainerReader
    {
        NodeTree Files { get; }

        long FolderCount { get; }

        long FileCount { get; }

        /// <summary>Total uncompressed size of the files in bytes.</summary>
        long Size { get; }

        void Close();
    }
}
