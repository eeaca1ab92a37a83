// Stand-in for the maker's Obrabex.Sdx.Project.SDXProject: a package being made (files, media record, DEM choice) and its writing to a package file.
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;
using Obrabex.Sdx.Container;

namespace Obrabex.Sdx.Project
{
    /// <summary>
    /// A package project. Its properties read and write one MediaInfo record, so MediaInfo is always in
    /// step with them; its files are a NodeTree of local files.
    /// </summary>
    public class SDXProject
    {
        MediaInfo _info;

        internal SDXProject(MediaInfo info)
        {
            _info = info;
            Files = new NodeTree();
            ContainerSettings = new ContainerSettings();
        }

        /// <summary>The project's files.</summary>
        public NodeTree Files { get; }

        /// <summary>The package's content (the file tree); Clear() removes every file.</summary>
        public NodeTree Container
        {
            get { return Files; }
        }

        public ContainerSettings ContainerSettings { get; }

        /// <summary>The data exchange mechanism chosen for the package; null until one is chosen.</summary>
        public DataExchangeMechanism DemMechanism
        {
            get { return _info.Properties.DemMechanism; }
            set { _info.Properties.DemMechanism = value; }
        }

        public MediaInfo MediaInfo
        {
            get { return _info; }
        }

        public MediaInfo Info
        {
            get { return _info; }
        }

        public Guid Id
        {
            get { return _info.Id.MediaGuid; }
        }

        public string MediaLabel
        {
            get { return _info.Contents.MediaLabel; }
            set { _info.Contents.MediaLabel = value; }
        }

        public string Description
        {
            get { return _info.Properties.Description; }
            set { _info.Properties.Description = value; }
        }

        public MediaRecipients Recipients
        {
            get { return _info.Properties.Recipients ?? (_info.Properties.Recipients = new MediaRecipients()); }
            set { _info.Properties.Recipients = value; }
        }

        public string[] TagList
        {
            get { return _info.Properties.Tags ?? (_info.Properties.Tags = new string[0]); }
            set { _info.Properties.Tags = value; }
        }

        public DateTime? NotBeforeUtc
        {
            get { return _info.Properties.NotBeforeUtc; }
            set { _info.Properties.NotBeforeUtc = value; }
        }

        public DateTime? NotAfterUtc
        {
            get { return _info.Properties.NotAfterUtc; }
            set { _info.Properties.NotAfterUtc = value; }
        }

        /// <summary>
        /// Adds a local file, or a folder with its tree, under parent (an INode of Files; null for the root).
        /// A node of the same name there is replaced.
        /// </summary>
        public void AddFile(object parent, string fileName, object progress)
        {
            var folder = (parent as Node) ?? Files.Root;
            if (!folder.IsFolder)
            {
                throw new ArgumentException("The parent is not a folder", nameof(parent));
            }
            Files.AddFromDisk(folder, fileName);
        }

        /// <summary>
        /// Takes over a registered media record: id, label, description, recipients, tags, dates, labels and mechanism.
        /// The package file is the record's download location when that is a local path.
        /// </summary>
        public void Load(MediaInfo info)
        {
            if (info == null)
            {
                throw new InvalidOperationException("The package is not registered with the service");
            }
            _info = info;
            if (_info.Contents == null)
            {
                _info.Contents = new MediaContents();
            }
            if (_info.Properties == null)
            {
                _info.Properties = new MediaProperties();
            }
            Files.Clear();
            ContainerSettings.FileName = LocalPath(_info.Properties.DownloadUrl);
        }

        /// <summary>Writes the package file (header and files) to ContainerSettings.FileName.</summary>
        internal void WritePackage()
        {
            var path = ContainerSettings.FileName;
            if (string.IsNullOrEmpty(path))
            {
                throw new InvalidOperationException("No package file name set");
            }
            var dir = Path.GetDirectoryName(Path.GetFullPath(path));
            Directory.CreateDirectory(dir);
            var p = _info.Properties;
            var header = new PackageHeader
            {
                MediaId = _info.Id,
                MediaLabel = MediaLabel,
                ServiceName = _info.Id.ServerName,
                SecurityLabelName = p.SecurityLabelName,
                Description = p.Description,
                CreatorUserId = p.OwnerUserId,
                CreatorDisplayName = p.OwnerDisplayName,
                CreatorPrincipalName = p.OwnerPrincipalName,
                NotBeforeUtc = p.NotBeforeUtc,
                NotAfterUtc = p.NotAfterUtc,
                Restrictions = DateRestrictions(p)
            };
            var temp = path + ".tmp";
            using (var stream = File.Create(temp))
            using (var archive = new ZipArchive(stream, ZipArchiveMode.Create))
            {
                header.Write(archive);
                Files.WriteTo(archive);
            }
            File.Delete(path);
            File.Move(temp, path);
            ContainerSettings.Complete = true;
        }

        /// <summary>The access dates as "notbefore" / "notafter" restrictions (round-trip UTC text).</summary>
        static Restriction[] DateRestrictions(MediaProperties p)
        {
            var list = new List<Restriction>();
            if (p.NotBeforeUtc.HasValue)
            {
                list.Add(new Restriction { Id = "notbefore", Value = p.NotBeforeUtc.Value.ToUniversalTime().ToString("o") });
            }
            if (p.NotAfterUtc.HasValue)
            {
                list.Add(new Restriction { Id = "notafter", Value = p.NotAfterUtc.Value.ToUniversalTime().ToString("o") });
            }
            return list.ToArray();
        }

        static string LocalPath(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return null;
            }
            Uri uri;
            if (Uri.TryCreate(url, UriKind.Absolute, out uri) && uri.IsFile)
            {
                return uri.LocalPath;
            }
            return url;
        }
    }
}
