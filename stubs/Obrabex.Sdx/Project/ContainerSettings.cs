// Stand-in for the maker's project container settings (Obrabex.Sdx.Project): where the package file goes and whether it was written.
namespace Obrabex.Sdx.Project
{
    /// <summary>The package file of a project.</summary>
    public class ContainerSettings
    {
        string _fileName;

        /// <summary>Path of the package file; changing it marks the package as not written.</summary>
        public string FileName
        {
            get { return _fileName; }
            set
            {
                _fileName = value;
                Complete = false;
            }
        }

        /// <summary>True once the package has been written to FileName.</summary>
        public bool Complete { get; internal set; }
    }
}
