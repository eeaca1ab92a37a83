// Stand-in for the maker's ClientPolicies DEMPolicy, DataExchangeMechanism, DEMType, DEMHashAlgorithms, DEMConfiguration and ServerUpload_DEMConfiguration: the ways a package may be sent.
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;

namespace Obrabex.Sdx.ClientServer.CommonData.ClientPolicies
{
    public enum DEMType
    {
        Undefined,
        Obrabex,
        Email,
        ExchangeRestrictedAccess,
        ReceiveEmail,
        SenderConfirmationEmail,
        ServerUpload
    }

    [Flags]
    public enum DEMHashAlgorithms
    {
        None = 0,
        Sha1 = 1,
        Sha256 = 2
    }

    [Serializable]
    public class DEMPolicy : Policy
    {
        public DEMPolicy()
        {
            Mechanisms = new List<DataExchangeMechanism>();
        }

        public List<DataExchangeMechanism> Mechanisms { get; set; }
        public bool SkipWizard { get; set; }
        public Guid DefaultMechanismId { get; set; }
    }

    /// <summary>
    /// One data exchange mechanism. The templates use {Label}, {Description}, {Sender},
    /// {SenderEmail}, {Recipients}, {PackageId} and {DownloadUrl}.
    /// </summary>
    [Serializable]
    public class DataExchangeMechanism
    {
        public Guid Id { get; set; }
        public string Name { get; set; }
        public DEMType Type { get; set; }
        public DEMHashAlgorithms HashAlgorithms { get; set; }
        public DEMConfiguration Configuration { get; set; }
        public string HtmlHeaderTemplate { get; set; }
        public string PlainTextHeaderTemplate { get; set; }
        public string BccTemplate { get; set; }

        public override string ToString()
        {
            return Name;
        }
    }

    /// <summary>
    /// Base of a mechanism's configuration (written as xsi:type in the policy XML).
    /// </summary>
    [Serializable]
    [XmlInclude(typeof(ServerUpload_DEMConfiguration))]
    public class DEMConfiguration
    {
    }

    /// <summary>
    /// Upload to a server: part size (null: one part), whether the service confirms the location,
    /// and the location.
    /// </summary>
    [Serializable]
    public class ServerUpload_DEMConfiguration : DEMConfiguration
    {
        public long? UploadPartSize { get; set; }
        public bool ConfirmUploadLocation { get; set; }
        public UploadLocation Location { get; set; }
    }
}
