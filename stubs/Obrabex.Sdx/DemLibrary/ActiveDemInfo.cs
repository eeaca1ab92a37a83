// Stand-in for the maker's resolved DEM choice (Obrabex.Sdx.DemLibrary): the mechanisms offered, which are usable and which is selected.
using System.Collections.Generic;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;

namespace Obrabex.Sdx.DemLibrary
{
    /// <summary>The mechanisms offered for a package, in policy order.</summary>
    public class ActiveDemInfo
    {
        internal readonly List<ActiveDemItem> Items = new List<ActiveDemItem>();

        public int Count
        {
            get { return Items.Count; }
        }

        public ActiveDemItem this[int index]
        {
            get { return Items[index]; }
        }

        /// <summary>Policy allows skipping the wizard when a mechanism is selected.</summary>
        public bool SkipWizard { get; set; }

        /// <summary>Index of the preselected mechanism, or -1.</summary>
        public int SelectedIndex { get; set; }
    }

    /// <summary>One offered mechanism.</summary>
    public class ActiveDemItem
    {
        public bool Enabled { get; set; }

        public DataExchangeMechanism Mechanism { get; set; }
    }
}
