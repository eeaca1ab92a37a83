// Stand-in for the maker's cp.v1 UserAccountInfo, AuthenticateResult, BillingInfo and EncodedPolicy: the account data the service returns at sign-in.
using System;

namespace Obrabex.Sdx.ClientServer.CSLib.cp.v1
{
    /// <summary>
    /// The signed-in account. UserId is the sign-in name, UserPrincipalName the e-mail-like name.
    /// </summary>
    [Serializable]
    public class UserAccountInfo
    {
        public string UserId { get; set; }
        public string DisplayName { get; set; }
        public string UserPrincipalName { get; set; }
        public Guid OrganizationId { get; set; }
        public string[] Roles { get; set; }
    }

    /// <summary>
    /// What a successful authentication returns: the account and the service's session id.
    /// </summary>
    [Serializable]
    public class AuthenticateResult
    {
        public UserAccountInfo UserAccountInfo { get; set; }
        public Guid ID { get; set; }
    }

    /// <summary>
    /// The account's plan and the packages it registered this month.
    /// </summary>
    [Serializable]
    public class BillingInfo
    {
        public string Plan { get; set; }
        public int PackagesThisMonth { get; set; }

        public override string ToString()
        {
            return Plan + " (" + PackagesThisMonth + " packages this month)";
        }
    }

    /// <summary>
    /// A client policy as the service sends it: the type name and its XML text.
    /// </summary>
    [Serializable]
    public class EncodedPolicy
    {
        public string PolicyType { get; set; }
        public string Data { get; set; }
    }
}
