// Stand-in for the maker's Obrabex.Sdx.DemLibrary.DEMApplication: the application a package is sent from.
namespace Obrabex.Sdx.DemLibrary
{
    public enum DEMApplication
    {
        Unknown,
        Outlook
    }
}
