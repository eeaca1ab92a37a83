// Stand-in for the maker's Obrabex.Sdx.ControlsLibrary.PackageRestrictions: the dialog that sets a package's "not before" and "not after" dates.
using System;
using System.Drawing;
using System.Windows.Forms;

namespace Obrabex.Sdx.ControlsLibrary
{
    /// <summary>
    /// Two optional dates; an unchecked picker means no date. OK with "not after" earlier than
    /// "not before" shows a message and keeps the dialog open.
    /// </summary>
    public class PackageRestrictions : Form
    {
        private readonly DateTimePicker _notBefore;
        private readonly DateTimePicker _notAfter;
        private readonly Label _message;

        public PackageRestrictions(DateTime? notBefore, DateTime? notAfter)
        {
            Text = "Package restrictions";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowIcon = false;
            ClientSize = new Size(360, 180);

            Controls.Add(new Label
            {
                Text = "Choose when recipients may open the package.",
                Bounds = new Rectangle(12, 12, 336, 20)
            });
            Controls.Add(new Label { Text = "Not before:", Bounds = new Rectangle(12, 44, 90, 22), TextAlign = ContentAlignment.MiddleLeft });
            _notBefore = MakePicker("NotBefore", 44, notBefore);
            Controls.Add(new Label { Text = "Not after:", Bounds = new Rectangle(12, 76, 90, 22), TextAlign = ContentAlignment.MiddleLeft });
            _notAfter = MakePicker("NotAfter", 76, notAfter);
            _message = new Label { Name = "Message", ForeColor = Color.Red, Bounds = new Rectangle(12, 106, 336, 32) };
            Controls.Add(_message);

            var ok = new Button { Name = "OK", Text = "OK", Bounds = new Rectangle(192, 144, 75, 26) };
            ok.Click += OnOk;
            var cancel = new Button { Name = "Cancel", Text = "Cancel", Bounds = new Rectangle(273, 144, 75, 26), DialogResult = DialogResult.Cancel };
            Controls.Add(ok);
            Controls.Add(cancel);
            AcceptButton = ok;
            CancelButton = cancel;
        }

        /// <summary>
        /// The chosen "not before" date, or null when none.
        /// </summary>
        public DateTime? NotBefore
        {
            get { return _notBefore.Checked ? _notBefore.Value : (DateTime?)null; }
        }

        /// <summary>
        /// The chosen "not after" date, or null when none.
        /// </summary>
        public DateTime? NotAfter
        {
            get { return _notAfter.Checked ? _notAfter.Value : (DateTime?)null; }
        }

        private DateTimePicker MakePicker(string name, int y, DateTime? value)
        {
            var picker = new DateTimePicker
            {
                Name = name,
                ShowCheckBox = true,
                Format = DateTimePickerFormat.Custom,
                CustomFormat = "yyyy-MM-dd HH:mm",
                Bounds = new Rectangle(108, y, 240, 22)
            };
            picker.Value = value ?? DateTime.Now;
            picker.Checked = value.HasValue;
            picker.ValueChanged += (s, e) => _message.Text = string.Empty;
            Controls.Add(picker);
            return picker;
        }

        private void OnOk(object sender, EventArgs e)
        {
            if (NotBefore.HasValue && NotAfter.HasValue && NotAfter.Value < NotBefore.Value)
            {
                _message.Text = "The \"not after\" date must not be earlier than the \"not before\" date.";
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        }
    }
}
