// Stand-in for the maker's Obrabex.Sdx.DemLibrary.IActiveDemResolver: what the DEM wizard needs from a resolver.
using Obrabex.Sdx.Project;

namespace Obrabex.Sdx.DemLibrary
{
    /// <summary>Works out which mechanisms a project may use.</summary>
    public interface IActiveDemResolver
    {
        SDXProject Project { get; set; }

        /// <summary>The result of the last Resolve; null before it.</summary>
        ActiveDemInfo ActiveDEMInfo { get; }

        void Resolve();
    }
}
