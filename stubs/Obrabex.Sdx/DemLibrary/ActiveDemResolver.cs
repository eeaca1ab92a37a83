// Stand-in for the maker's Obrabex.Sdx.DemLibrary.ActiveDemResolver: picks the mechanisms usable for a project from the DEM policy.
using System;
using System.Linq;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Obrabex.Sdx.Project;

namespace Obrabex.Sdx.DemLibrary
{
    /// <summary>Resolves the policy's mechanisms against a project sent from an application.</summary>
    public class ActiveDemResolver : IActiveDemResolver
    {
        readonly DEMPolicy _demPolicy;
        readonly ClassificationPolicy _classificationPolicy;

        public ActiveDemResolver(DEMPolicy demPolicy, ClassificationPolicy classificationPolicy)
        {
            _demPolicy = demPolicy;
            _classificationPolicy = classificationPolicy;
        }

        public string Subject { get; set; }

        public string EmailBody { get; set; }

        public SDXProject Project { get; set; }

        public DEMApplication DemApplication { get; set; }

        /// <summary>Give a project without a security label the policy's default e-mail label.</summary>
        public bool AutoSelectDefaultLabel { get; set; }

        public ActiveDemInfo ActiveDEMInfo { get; private set; }

        /// <summary>
        /// Offers every policy mechanism except the receive-side e-mail ones. Server upload needs files.
        /// The project's current mechanism is preselected, else the policy default.
        /// </summary>
        public void Resolve()
        {
            var info = new ActiveDemInfo { SkipWizard = _demPolicy != null && _demPolicy.SkipWizard, SelectedIndex = -1 };
            var hasFiles = Project != null && Project.Files.RootNode.Children.Count > 0;
            var mechanisms = _demPolicy?.Mechanisms ?? Enumerable.Empty<DataExchangeMechanism>();
            foreach (var m in mechanisms.Where(m => m.Type != DEMType.ReceiveEmail && m.Type != DEMType.SenderConfirmationEmail))
            {
                info.Items.Add(new ActiveDemItem { Mechanism = m, Enabled = m.Type != DEMType.ServerUpload || hasFiles });
            }
            var current = Project?.DemMechanism;
            if (current != null)
            {
                info.SelectedIndex = info.Items.FindIndex(i => i.Enabled && (current.Id != Guid.Empty ? i.Mechanism.Id == current.Id : i.Mechanism.Type == current.Type));
            }
            if (info.SelectedIndex < 0 && _demPolicy != null && _demPolicy.DefaultMechanismId != Guid.Empty)
            {
                info.SelectedIndex = info.Items.FindIndex(i => i.Enabled && i.Mechanism.Id == _demPolicy.DefaultMechanismId);
            }
            ActiveDEMInfo = info;

            if (AutoSelectDefaultLabel && Project != null && _classificationPolicy != null
                && string.IsNullOrEmpty(Project.Info.Properties.SecurityLabelId)
                && !string.IsNullOrEmpty(_classificationPolicy.DefaultEmailLabelId))
            {
                var label = _classificationPolicy.Labels?.FirstOrDefault(l => l.Id == _classificationPolicy.DefaultEmailLabelId);
                Project.Info.Properties.SecurityLabelId = _classificationPolicy.DefaultEmailLabelId;
                Project.Info.Properties.SecurityLabelName = label?.Name;
            }
        }

        /// <summary>Gives a project without a description the e-mail's subject and body.</summary>
        public void UpdateContainer()
        {
            if (Project == null || !string.IsNullOrEmpty(Project.Description))
            {
                return;
            }
            var parts = new[] { Subject, EmailBody }.Where(s => !string.IsNullOrEmpty(s)).ToArray();
            if (parts.Length > 0)
            {
                Project.Description = string.Join(Environment.NewLine, parts);
            }
        }
    }
}
