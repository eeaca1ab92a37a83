// Stand-in for the maker's cp.v1 MediaAccessInfo, CreatorInfo and Restriction: what a package's header tells about access to it.
using System;

namespace Obrabex.Sdx.ClientServer.CSLib.cp.v1
{
    [Serializable]
    public class MediaAccessInfo
    {
        public Restriction[] RestrictionList { get; set; }
        public CreatorInfo CreatorInfo { get; set; }
        public string Description { get; set; }
    }

    [Serializable]
    public class CreatorInfo
    {
        public string DisplayName { get; set; }
    }

    /// <summary>
    /// One named restriction of a package (e.g. notbefore / notafter) and its value.
    /// </summary>
    [Serializable]
    public class Restriction
    {
        public string Id { get; set; }
        public string Value { get; set; }
    }
}
