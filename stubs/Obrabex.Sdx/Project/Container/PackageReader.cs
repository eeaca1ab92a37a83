// Stand-in for the maker's package reader (Obrabex.Sdx.Project.Container): an IContainerReader over a package's zip archive.
using System.IO;
using System.IO.Compression;
using Obrabex.Sdx.Container;

namespace Obrabex.Sdx.Project.Container
{
    /// <summary>Opens a package file and keeps it open until Close, so its files can be extracted.</summary>
    public class PackageReader : IContainerReader
    {
        readonly ZipArchive _archive;

        public PackageReader(string path)
        {
            try
            {
                _archive = ZipFile.OpenRead(path);
            }
            catch (InvalidDataException e)
            {
                throw new ContainerCorruptedException("The file is not a package: " + path, e);
            }
            try
            {
                Header = PackageHeader.Read(_archive, path);
                Files = NodeTree.FromArchive(_archive);
            }
            catch
            {
                _archive.Dispose();
                throw;
            }
        }

        public PackageHeader Header { get; }

        public NodeTree Files { get; }

        public long FolderCount
        {
            get { return Files.FolderCount; }
        }

        public long FileCount
        {
            get { return Files.FileCount; }
        }

        public long Size
        {
            get { return Files.Size; }
        }

        public void Close()
        {
            _archive.Dispose();
        }
    }
}
