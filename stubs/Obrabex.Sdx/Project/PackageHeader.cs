// Stand-in for the maker's package header: the "header.xml" entry of a package archive (XmlSerializer), read and written here.
using System;
using System.IO;
using System.IO.Compression;
using System.Xml.Serialization;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using Obrabex.Sdx.Container;

namespace Obrabex.Sdx.Project
{
    /// <summary>The header stored in every package file as "header.xml".</summary>
    [Serializable]
    public class PackageHeader
    {
        internal const string EntryName = "header.xml";

        public MediaId MediaId { get; set; }

        public string MediaLabel { get; set; }

        public string ServiceName { get; set; }

        public string SecurityLabelName { get; set; }

        public string Description { get; set; }

        public string CreatorUserId { get; set; }

        public string CreatorDisplayName { get; set; }

        public string CreatorPrincipalName { get; set; }

        public DateTime? NotBeforeUtc { get; set; }

        public DateTime? NotAfterUtc { get; set; }

        public Restriction[] Restrictions { get; set; }

        /// <summary>Reads the header of a package file; ContainerCorruptedException when it is not a package.</summary>
        internal static PackageHeader Read(string path)
        {
            if (!File.Exists(path))
            {
                throw new FileNotFoundException("Package not found: " + path, path);
            }
            try
            {
                using (var archive = ZipFile.OpenRead(path))
                {
                    return Read(archive, path);
                }
            }
            catch (InvalidDataException e)
            {
                throw new ContainerCorruptedException("The file is not a package: " + path, e);
            }
        }

        internal static PackageHeader Read(ZipArchive archive, string path)
        {
            var entry = archive.GetEntry(EntryName);
            if (entry == null)
            {
                throw new ContainerCorruptedException("The package has no header: " + path);
            }
            try
            {
                using (var s = entry.Open())
                {
                    var header = (PackageHeader)new XmlSerializer(typeof(PackageHeader)).Deserialize(s);
                    if (header.MediaId == null)
                    {
                        throw new InvalidDataException("The header has no media id");
                    }
                    return header;
                }
            }
            catch (Exception e) when (e is InvalidOperationException || e is InvalidDataException)
            {
                throw new ContainerCorruptedException("The package header cannot be read: " + path, e);
            }
        }

        internal void Write(ZipArchive archive)
        {
            using (var s = archive.CreateEntry(EntryName).Open())
            {
                new XmlSerializer(typeof(PackageHeader)).Serialize(s, this);
            }
        }

        internal MountRequest ToMountRequest(string path)
        {
            return new MountRequest
            {
                FilePath = path,
                MediaLabel = MediaLabel,
                Id = MediaId,
                Description = Description,
                CreatorDisplayName = CreatorDisplayName,
                NotBeforeUtc = NotBeforeUtc,
                NotAfterUtc = NotAfterUtc
            };
        }
    }
}
