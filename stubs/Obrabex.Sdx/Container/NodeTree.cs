// Stand-in for the maker's package file tree (Obrabex.Sdx.Container): folders and files, each backed by a source file or a zip entry.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;

namespace Obrabex.Sdx.Container
{
    /// <summary>The file tree of a package or project. The root is a folder with an empty name.</summary>
    public class NodeTree
    {
        /// <summary>Prefix of the file entries in a package archive.</summary>
        internal const string FilesPrefix = "files/";

        public NodeTree()
        {
            Root = new Node("", true, null, null, 0);
        }

        public INode RootNode
        {
            get { return Root; }
        }

        internal Node Root { get; }

        /// <summary>Removes every file and folder.</summary>
        public void Clear()
        {
            Root.Items.Clear();
        }

        public long FileCount
        {
            get { return All(Root).Count(n => !n.IsFolder); }
        }

        public long FolderCount
        {
            get { return All(Root).Count(n => n.IsFolder) - 1; }
        }

        public long Size
        {
            get { return All(Root).Sum(n => n.Size); }
        }

        /// <summary>Adds a file, or a folder with everything below it, from the local disk.</summary>
        internal Node AddFromDisk(Node parent, string path)
        {
            var full = Path.GetFullPath(path);
            if (Directory.Exists(full))
            {
                var name = Path.GetFileName(full.TrimEnd(Path.DirectorySeparatorChar));
                var folder = parent.Replace(new Node(name, true, full, null, 0));
                foreach (var entry in Directory.GetFileSystemEntries(full).OrderBy(e => e, StringComparer.Ordinal))
                {
                    AddFromDisk(folder, entry);
                }
                return folder;
            }
            if (!File.Exists(full))
            {
                throw new FileNotFoundException("File not found: " + path, path);
            }
            return parent.Replace(new Node(Path.GetFileName(full), false, full, null, new FileInfo(full).Length));
        }

        /// <summary>Builds the tree from the "files/" entries of a package archive.</summary>
        internal static NodeTree FromArchive(ZipArchive archive)
        {
            var tree = new NodeTree();
            foreach (var entry in archive.Entries)
            {
                if (!entry.FullName.StartsWith(FilesPrefix, StringComparison.Ordinal))
                {
                    continue;
                }
                var parts = entry.FullName.Substring(FilesPrefix.Length).Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
                if (parts.Length == 0 || parts.Any(p => p == "." || p == ".."))
                {
                    continue;
                }
                var isFolder = entry.FullName.EndsWith("/", StringComparison.Ordinal);
                var parent = tree.Root;
                for (int i = 0; i < parts.Length - (isFolder ? 0 : 1); i++)
                {
                    parent = parent.Items.FirstOrDefault(n => n.IsFolder && Node.Same(n.Name, parts[i]))
                             ?? parent.Replace(new Node(parts[i], true, null, null, 0));
                }
                if (!isFolder)
                {
                    parent.Replace(new Node(parts[parts.Length - 1], false, null, entry, entry.Length));
                }
            }
            return tree;
        }

        /// <summary>Writes the files and folders into an archive under "files/".</summary>
        internal void WriteTo(ZipArchive archive)
        {
            Write(archive, Root, FilesPrefix);
        }

        static void Write(ZipArchive archive, Node folder, string prefix)
        {
            foreach (var node in folder.Items)
            {
                if (node.IsFolder)
                {
                    archive.CreateEntry(prefix + node.Name + "/");
                    Write(archive, node, prefix + node.Name + "/");
                    continue;
                }
                using (var source = node.OpenRead())
                using (var target = archive.CreateEntry(prefix + node.Name).Open())
                {
                    source.CopyTo(target);
                }
            }
        }

        static IEnumerable<INode> All(INode node)
        {
            return new[] { node }.Concat(node.Children.SelectMany(All));
        }
    }

    /// <summary>A file (from a local path or a zip entry) or a folder.</summary>
    internal class Node : INode
    {
        internal readonly List<Node> Items = new List<Node>();

        internal Node(string name, bool isFolder, string sourcePath, ZipArchiveEntry entry, long size)
        {
            NodeId = Guid.NewGuid();
            Name = name;
            IsFolder = isFolder;
            SourcePath = sourcePath;
            Entry = entry;
            Size = size;
        }

        public Guid NodeId { get; }

        public string Name { get; }

        public bool IsFolder { get; }

        public long Size { get; }

        public IReadOnlyList<INode> Children
        {
            get { return Items; }
        }

        internal string SourcePath { get; }

        internal ZipArchiveEntry Entry { get; }

        public INode FindChild(string nameOrPath)
        {
            if (string.IsNullOrEmpty(nameOrPath))
            {
                return null;
            }
            var direct = Items.FirstOrDefault(n => Same(n.Name, nameOrPath) || Same(n.SourcePath, nameOrPath));
            if (direct != null)
            {
                return direct;
            }
            var parts = nameOrPath.Split(new[] { '/', '\\' }, StringSplitOptions.RemoveEmptyEntries);
            INode node = this;
            foreach (var part in parts)
            {
                node = node.Children.FirstOrDefault(n => Same(n.Name, part));
                if (node == null)
                {
                    return null;
                }
            }
            return parts.Length > 1 ? node : null;
        }

        public void DeleteChild(Guid nodeId)
        {
            if (Items.RemoveAll(n => n.NodeId == nodeId) == 0)
            {
                foreach (Node child in Items)
                {
                    child.DeleteChild(nodeId);
                }
            }
        }

        /// <summary>Adds the node, replacing a child of the same name; returns it.</summary>
        internal Node Replace(Node node)
        {
            Items.RemoveAll(n => Same(n.Name, node.Name));
            Items.Add(node);
            return node;
        }

        internal Stream OpenRead()
        {
            return Entry != null ? Entry.Open() : File.OpenRead(SourcePath);
        }

        internal static bool Same(string a, string b)
        {
            return a != null && string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}
