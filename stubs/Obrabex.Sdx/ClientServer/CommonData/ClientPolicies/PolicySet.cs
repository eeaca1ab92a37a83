// Stand-in for the maker's ClientPolicies Policy and PolicySet: the client policies of a session, kept encoded (XML text) and decoded on request.
using System;
using System.Collections.Generic;
using System.IO;
using System.Xml.Serialization;
using Obrabex.Sdx.ClientServer.CSLib.cp.v1;

namespace Obrabex.Sdx.ClientServer.CommonData.ClientPolicies
{
    /// <summary>
    /// Base of every client policy; a policy's type name is its name in the service and in a PolicySet.
    /// </summary>
    [Serializable]
    public abstract class Policy
    {
    }

    /// <summary>
    /// The encoded policies of a session (cached with it for offline use).
    /// </summary>
    [Serializable]
    public class PolicySet
    {
        public PolicySet()
        {
            Policies = new List<EncodedPolicy>();
        }

        public List<EncodedPolicy> Policies { get; set; }

        /// <summary>
        /// The encoded policy of that type name (case-insensitive), or null.
        /// </summary>
        public EncodedPolicy GetEncodedPolicy(string policyType)
        {
            return Policies.Find(p => string.Equals(p.PolicyType, policyType, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Decodes the policy named typeof(T).Name with XmlSerializer; null when the set has none.
        /// </summary>
        public T FindAndDecode<T>() where T : Policy
        {
            var encoded = GetEncodedPolicy(typeof(T).Name);
            if (encoded == null || string.IsNullOrEmpty(encoded.Data))
                return null;
            using (var reader = new StringReader(encoded.Data))
                return (T)new XmlSerializer(typeof(T)).Deserialize(reader);
        }
    }
}
