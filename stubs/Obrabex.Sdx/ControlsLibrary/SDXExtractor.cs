// Stand-in for the maker's Obrabex.Sdx.ControlsLibrary.SDXExtractor: writes a package's files and folders to a local folder.
using System;
using System.IO;
using Obrabex.Sdx.Container;

namespace Obrabex.Sdx.ControlsLibrary
{
    /// <summary>Extracts nodes of a file tree (an opened package or a project) to disk.</summary>
    public class SDXExtractor
    {
        public NodeTree Files { get; set; }

        /// <summary>
        /// Writes each node into destFolder: a file as itself, a folder as a sub-folder with its tree, and
        /// the root as its contents. Existing files are overwritten.
        /// </summary>
        public void ExtractNodes(INode[] nodes, string destFolder, object progress)
        {
            Directory.CreateDirectory(destFolder);
            foreach (var node in nodes)
            {
                Extract(node, destFolder, Files != null && node == Files.RootNode);
            }
        }

        static void Extract(INode node, string destFolder, bool isRoot)
        {
            if (!node.IsFolder)
            {
                using (var source = ((Node)node).OpenRead())
                using (var target = File.Create(Path.Combine(destFolder, SafeName(node.Name))))
                {
                    source.CopyTo(target);
                }
                return;
            }
            var folder = isRoot || node.Name.Length == 0 ? destFolder : Path.Combine(destFolder, SafeName(node.Name));
            Directory.CreateDirectory(folder);
            foreach (var child in node.Children)
            {
                Extract(child, folder, false);
            }
        }

        static string SafeName(string name)
        {
            if (name == "." || name == ".." || name.IndexOfAny(new[] { '/', '\\' }) >= 0)
            {
                throw new InvalidDataException("Invalid file name in package: " + name);
            }
            return name;
        }
    }
}
