// Stand-in for the maker's Obrabex.Sdx.Common.DComOperation: the COM server registration request from the command line.
namespace Obrabex.Sdx.Common
{
    public enum DComOperation
    {
        None,
        Register,
        UnRegister
    }
}
