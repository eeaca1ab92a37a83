// Stand-in for the maker's Obrabex.Sdx.Project.MountRequest: what a package's header says about it, read before it is opened.
using System;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;

namespace Obrabex.Sdx.Project
{
    /// <summary>The identity and header details of a package file.</summary>
    [Serializable]
    public class MountRequest
    {
        public string FilePath { get; set; }

        public string MediaLabel { get; set; }

        public MediaId Id { get; set; }

        public string Description { get; set; }

        public string CreatorDisplayName { get; set; }

        public DateTime? NotBeforeUtc { get; set; }

        public DateTime? NotAfterUtc { get; set; }
    }
}
