// Stand-in for the maker's Obrabex.Sdx.Controls.SharedUI.DemWizard: lets the user choose how a package is sent, then writes the package.
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using Obrabex.Sdx.ClientServer.CommonData.ClientPolicies;
using Obrabex.Sdx.DemLibrary;
using Obrabex.Sdx.Project;

namespace Obrabex.Sdx.Controls.SharedUI
{
    /// <summary>
    /// Lists the resolver's enabled mechanisms as radio buttons. OK sets the project's DemMechanism and,
    /// unless ShowDemSelectionOnly, writes the package when the project has a file name.
    /// </summary>
    public class DemWizard : Form
    {
        readonly SDXProject _project;
        readonly RadioButton[] _choices;
        readonly Button _ok;

        public DemWizard(SDXProject project, DEMApplication demApplication, IActiveDemResolver resolver)
        {
            _project = project;
            if (resolver.Project == null)
            {
                resolver.Project = project;
            }
            resolver.Resolve();
            var info = resolver.ActiveDEMInfo;

            Text = "Send package " + project.MediaLabel;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            var intro = new Label { Text = "Choose how to send this package:", Location = new Point(12, 12), AutoSize = true };
            Controls.Add(intro);
            var y = 40;
            _choices = Enumerable.Range(0, info.Count).Where(i => info[i].Enabled).Select(i =>
            {
                var m = info[i].Mechanism;
                var radio = new RadioButton
                {
                    Text = string.IsNullOrEmpty(m.Name) ? m.Type.ToString() : m.Name,
                    Tag = m,
                    Location = new Point(20, y),
                    Size = new Size(300, 24),
                    Checked = i == info.SelectedIndex
                };
                radio.CheckedChanged += (s, e) => UpdateOk();
                y += 28;
                return radio;
            }).ToArray();
            Controls.AddRange(_choices);

            _ok = new Button { Text = "OK", Location = new Point(166, y + 12), Size = new Size(75, 26) };
            var cancel = new Button { Text = "Cancel", Location = new Point(247, y + 12), Size = new Size(75, 26), DialogResult = DialogResult.Cancel };
            _ok.Click += OkClick;
            Controls.Add(_ok);
            Controls.Add(cancel);
            AcceptButton = _ok;
            CancelButton = cancel;
            ClientSize = new Size(334, y + 50);
            UpdateOk();
        }

        /// <summary>Only choose the mechanism; do not write the package.</summary>
        public bool ShowDemSelectionOnly { get; set; }

        void UpdateOk()
        {
            _ok.Enabled = _choices.Any(c => c.Checked);
        }

        void OkClick(object sender, EventArgs e)
        {
            var chosen = _choices.FirstOrDefault(c => c.Checked);
            if (chosen == null)
            {
                return;
            }
            _project.DemMechanism = (DataExchangeMechanism)chosen.Tag;
            if (!ShowDemSelectionOnly && !string.IsNullOrEmpty(_project.ContainerSettings.FileName))
            {
                try
                {
                    _project.WritePackage();
                }
                catch (Exception ex)
                {
                    MessageBox.Show(this, "The package could not be written: " + ex.Message, Text, MessageBoxButtons.OK, MessageBoxIcon.Error);
                    return;
                }
            }
            DialogResult = DialogResult.OK;
        }
    }
}
