// Stand-in for the maker's Obrabex.Sdx.DemLibrary.DemUtilities / DemTextParameters: fills the e-mail header templates from a project.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Text.RegularExpressions;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Obrabex.Sdx.Project;

namespace Obrabex.Sdx.DemLibrary
{
    /// <summary>The texts an e-mail client puts into a message carrying a package.</summary>
    public class DemTextParameters
    {
        public string PlainTextMessage { get; set; }

        public string HtmlMessage { get; set; }

        public string Bcc { get; set; }
    }

    public static class DemUtilities
    {
        /// <summary>
        /// Expands the templates of the project's mechanism (or, when it has none, of the policy's mechanism
        /// with its id or type, else the policy's Email mechanism). Tokens: {Label} (media label),
        /// {Description}, {Sender}, {SenderEmail}, {Recipients} ("; "-joined), {PackageId}, {DownloadUrl}.
        /// </summary>
        public static DemTextParameters GetDemText(SDXProject project, DEMPolicy policy)
        {
            var chosen = project.DemMechanism;
            var mechanisms = policy?.Mechanisms?.ToList() ?? new List<DataExchangeMechanism>();
            var source = new[]
            {
                chosen,
                chosen == null || chosen.Id == Guid.Empty ? null : mechanisms.FirstOrDefault(m => m.Id == chosen.Id),
                chosen == null ? null : mechanisms.FirstOrDefault(m => m.Type == chosen.Type && HasTemplates(m)),
                mechanisms.FirstOrDefault(m => m.Type == DEMType.Email)
            }.FirstOrDefault(m => m != null && HasTemplates(m));

            var p = project.Info.Properties;
            var values = new Dictionary<string, string>
            {
                { "Label", project.MediaLabel },
                { "Description", project.Description },
                { "Sender", p.OwnerDisplayName },
                { "SenderEmail", p.OwnerPrincipalName },
                { "Recipients", string.Join("; ", project.Recipients.Select(r => r.Filter)) },
                { "PackageId", project.Id.ToString() },
                { "DownloadUrl", p.DownloadUrl }
            };
            return new DemTextParameters
            {
                PlainTextMessage = Expand(source?.PlainTextHeaderTemplate, values, false),
                HtmlMessage = Expand(source?.HtmlHeaderTemplate, values, true),
                Bcc = Expand(source?.BccTemplate, values, false)
            };
        }

        static bool HasTemplates(DataExchangeMechanism m)
        {
            return !string.IsNullOrEmpty(m.PlainTextHeaderTemplate) || !string.IsNullOrEmpty(m.HtmlHeaderTemplate) || !string.IsNullOrEmpty(m.BccTemplate);
        }

        static string Expand(string template, Dictionary<string, string> values, bool html)
        {
            if (template == null)
            {
                return string.Empty;
            }
            return Regex.Replace(template, @"\{(\w+)\}", m =>
            {
                string value;
                if (!values.TryGetValue(m.Groups[1].Value, out value))
                {
                    return m.Value;
                }
                return html ? WebUtility.HtmlEncode(value ?? string.Empty) : value ?? string.Empty;
            });
        }
    }
}
