// Stand-in for the maker's ClientPolicies ClassificationPolicy, SecurityLabel and EventFormatStringsPolicy: security labels of the service; the service sends no notice texts.
using System;
using System.Collections.Generic;

namespace Obrabex.Sdx.ClientServer.CommonData.ClientPolicies
{
    [Serializable]
    public class ClassificationPolicy : Policy
    {
        public ClassificationPolicy()
        {
            Labels = new List<SecurityLabel>();
        }

        public List<SecurityLabel> Labels { get; set; }
        public string DefaultEmailLabelId { get; set; }
    }

    /// <summary>
    /// A security label; Icon (16 px) and Icon32 are image file bytes.
    /// </summary>
    [Serializable]
    public class SecurityLabel
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string Description { get; set; }
        public byte[] Icon { get; set; }
        public byte[] Icon32 { get; set; }
        public bool ShowInEmailClient { get; set; }
    }

    [Serializable]
    public class EventFormatStringsPolicy : Policy
    {
    }
}
