// Stand-in for the maker's Obrabex.Sdx.ControlsLibrary.TaskDialog types (SdxTaskDialog, TaskDialogIcon, TaskDialogButton, TaskDialogCommonButtons): a task dialog built as a plain modal Form.
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace Obrabex.Sdx.ControlsLibrary.TaskDialog
{
    public enum TaskDialogIcon
    {
        None,
        Information,
        Warning,
        Error,
        SwitchWizardShield,
        CpApp,
        CpAppError
    }

    [Flags]
    public enum TaskDialogCommonButtons
    {
        None = 0,
        Ok = 1,
        Cancel = 2
    }

    /// <summary>
    /// A button of a task dialog: the id is what the dialog returns when it is clicked.
    /// </summary>
    public class TaskDialogButton
    {
        public TaskDialogButton(int id, string text)
        {
            Id = id;
            Text = text;
        }

        public int Id { get; set; }
        public string Text { get; set; }
    }

    /// <summary>
    /// A modal message dialog with an icon, a main text, content, optional details and buttons.
    /// Each ShowDialog builds a new Form; the result is the id of the button pressed.
    /// </summary>
    public class SdxTaskDialog
    {
        private const int DialogWidth = 440;
        private const int Gap = 12;

        public SdxTaskDialog()
        {
            Buttons = new List<TaskDialogButton>();
            FormStartPosition = FormStartPosition.CenterScreen;
            TaskDialogResult = -1;
        }

        public SdxTaskDialog(TaskDialogIcon icon, string title)
            : this()
        {
            Icon = icon;
            Title = title;
        }

        public SdxTaskDialog(TaskDialogIcon icon, string title, string content)
            : this(icon, title)
        {
            Content = content;
        }

        public TaskDialogIcon Icon { get; set; }
        public string Title { get; set; }
        public string Content { get; set; }
        public string ExpandedInfo { get; set; }
        public FormStartPosition FormStartPosition { get; set; }
        public bool UseCommandLinks { get; set; }
        public bool ShowInTaskbar { get; set; }
        public List<TaskDialogButton> Buttons { get; private set; }

        /// <summary>
        /// The id of the button pressed; (int)DialogResult.Cancel when the dialog was closed
        /// otherwise, -1 before it was shown.
        /// </summary>
        public int TaskDialogResult { get; private set; }

        /// <summary>
        /// The bold main text; the title when not set. The window caption is always the title.
        /// </summary>
        internal string Instruction { get; set; }

        public DialogResult ShowDialog()
        {
            return ShowDialog(null);
        }

        public DialogResult ShowDialog(IWin32Window owner)
        {
            TaskDialogResult = (int)DialogResult.Cancel;
            using (Form form = BuildForm())
            {
                form.ShowDialog(OwnerForm(owner));
            }
            return (DialogResult)TaskDialogResult;
        }

        /// <summary>
        /// The visible top-level form of this process behind owner, or null (a foreign window or
        /// a hidden form cannot own the dialog here).
        /// </summary>
        private static Form OwnerForm(IWin32Window owner)
        {
            Control c = owner as Control;
            if (c == null && owner != null && owner.Handle != IntPtr.Zero)
            {
                c = Control.FromHandle(owner.Handle);
            }
            Form f = c == null ? null : (c as Form ?? c.FindForm());
            while (f != null && !f.TopLevel)
            {
                f = f.Parent == null ? null : f.Parent.FindForm();
            }
            return f != null && f.Visible && !f.IsDisposed ? f : null;
        }

        private Form BuildForm()
        {
            var form = new Form
            {
                Text = Title ?? string.Empty,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                MaximizeBox = false,
                MinimizeBox = false,
                ShowIcon = false,
                ShowInTaskbar = ShowInTaskbar,
                StartPosition = FormStartPosition,
                KeyPreview = true,
                BackColor = SystemColors.Window
            };
            form.KeyDown += (s, e) =>
            {
                if (e.KeyCode == Keys.Escape)
                {
                    form.Close();
                }
            };

            int textLeft = Gap;
            Icon icon = SystemIconFor(Icon);
            if (icon != null)
            {
                form.Controls.Add(new PictureBox
                {
                    Image = icon.ToBitmap(),
                    SizeMode = PictureBoxSizeMode.Zoom,
                    Bounds = new Rectangle(Gap, Gap, 32, 32)
                });
                textLeft = Gap + 32 + Gap;
            }

            int textWidth = DialogWidth - textLeft - Gap;
            int y = Gap;
            string instruction = Instruction ?? Title;
            if (!string.IsNullOrEmpty(instruction))
            {
                y = AddText(form, instruction, new Font(form.Font.FontFamily, 11f, FontStyle.Bold), Color.SteelBlue, textLeft, y, textWidth);
            }
            if (!string.IsNullOrEmpty(Content))
            {
                y = AddText(form, Content, form.Font, SystemColors.ControlText, textLeft, y, textWidth);
            }
            if (icon != null)
            {
                y = Math.Max(y, Gap + 32 + Gap / 2);
            }

            if (!string.IsNullOrEmpty(ExpandedInfo))
            {
                int h = Math.Min(150, TextRenderer.MeasureText(ExpandedInfo, form.Font, new Size(textWidth - 20, 0), TextFormatFlags.WordBreak).Height + 10);
                var box = new GroupBox { Text = "Details", Bounds = new Rectangle(textLeft, y, textWidth, h + 24) };
                box.Controls.Add(new TextBox
                {
                    Multiline = true,
                    ReadOnly = true,
                    ScrollBars = ScrollBars.Vertical,
                    Text = ExpandedInfo.Replace("\r\n", "\n").Replace("\n", Environment.NewLine),
                    Bounds = new Rectangle(8, 18, textWidth - 16, h)
                });
                form.Controls.Add(box);
                y += box.Height + Gap / 2;
            }

            y += Gap / 2;
            List<TaskDialogButton> buttons = Buttons.Count > 0
                ? Buttons
                : new List<TaskDialogButton> { new TaskDialogButton((int)DialogResult.OK, "OK") };
            y = UseCommandLinks ? AddCommandLinks(form, buttons, textLeft, y, textWidth) : AddButtonRow(form, buttons, y);

            form.ClientSize = new Size(DialogWidth, y + Gap);
            return form;
        }

        private static int AddText(Form form, string text, Font font, Color color, int x, int y, int width)
        {
            int h = TextRenderer.MeasureText(text, font, new Size(width, 0), TextFormatFlags.WordBreak).Height;
            form.Controls.Add(new Label
            {
                Text = text,
                Font = font,
                ForeColor = color,
                AutoSize = false,
                Bounds = new Rectangle(x, y, width, h + 4)
            });
            return y + h + 4 + Gap / 2;
        }

        private int AddCommandLinks(Form form, List<TaskDialogButton> buttons, int x, int y, int width)
        {
            foreach (TaskDialogButton b in buttons)
            {
                Button button = MakeButton(form, b);
                button.TextAlign = ContentAlignment.MiddleLeft;
                button.Font = new Font(form.Font.FontFamily, 10f);
                button.Padding = new Padding(8, 0, 0, 0);
                button.Bounds = new Rectangle(x, y, width, 36);
                y += 36 + 4;
            }
            return y;
        }

        private int AddButtonRow(Form form, List<TaskDialogButton> buttons, int y)
        {
            int right = DialogWidth - Gap;
            for (int i = buttons.Count - 1; i >= 0; i--)
            {
                Button button = MakeButton(form, buttons[i]);
                int w = Math.Max(80, TextRenderer.MeasureText(buttons[i].Text ?? string.Empty, form.Font).Width + 24);
                button.Bounds = new Rectangle(right - w, y, w, 26);
                right -= w + 6;
            }
            return y + 26;
        }

        private Button MakeButton(Form form, TaskDialogButton b)
        {
            var button = new Button { Text = b.Text ?? string.Empty, BackColor = SystemColors.Control, UseVisualStyleBackColor = true };
            int id = b.Id;
            button.Click += (s, e) =>
            {
                TaskDialogResult = id;
                form.DialogResult = DialogResult.OK;
                form.Close();
            };
            form.Controls.Add(button);
            if (form.AcceptButton == null)
            {
                form.AcceptButton = button;
                form.ActiveControl = button;
            }
            return button;
        }

        private static Icon SystemIconFor(TaskDialogIcon icon)
        {
            switch (icon)
            {
                case TaskDialogIcon.Information:
                    return SystemIcons.Information;
                case TaskDialogIcon.Warning:
                    return SystemIcons.Warning;
                case TaskDialogIcon.Error:
                case TaskDialogIcon.CpAppError:
                    return SystemIcons.Error;
                case TaskDialogIcon.SwitchWizardShield:
                    return SystemIcons.Shield;
                case TaskDialogIcon.CpApp:
                    return SystemIcons.Application;
                default:
                    return null;
            }
        }
    }
}
