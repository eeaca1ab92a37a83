// Stand-in for the maker's Obrabex.Sdx.Container.INode: one file or folder of a package's file tree.
using System;
using System.Collections.Generic;

namespace Obrabex.Sdx.Container
{
    /// <summary>A file or folder in a package's file tree.</summary>
    public interface INode
    {
        Guid NodeId { get; }

        string Name { get; }

        bool IsFolder { get; }

        /// <summary>File size in bytes; 0 for folders.</summary>
        long Size { get; }

        IReadOnlyList<INode> Children { get; }

        /// <summary>
        /// A direct child by name or by the source path it was added from, or a descendant by a relative
        /// path ('/' or '\' separated); case-insensitive. Null when nothing matches.
        /// </summary>
        INode FindChild(string nameOrPath);

        /// <summary>Removes the node with this id from anywhere below this node.</summary>
        void DeleteChild(Guid nodeId);
    }
}
