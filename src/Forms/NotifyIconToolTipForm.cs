/*
 * Draws a borderless, rounded, always-on-top tooltip window that shows the user's sign-in state
 * and status items. The constructor subscribes to SessionManager.SessionChanged and Dispose
 * unsubscribes. Each change rebuilds the content through UpdateUI on the form's thread, and OnLoad
 * draws the state on first show. OnSizeChanged clips the window to a rounded region, and OnPaint
 * fills that shape with a gradient and a gray outline. Callers may add or clear status lines
 * through AddInformationItem and ClearInfoItems.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using Obrabex.Sdx.Common;
using Obrabex.Sdx.Controls;
using Obrabex.SystemTray.PopupMenu;
using Obrabex.SystemTray.Properties;

namespace Obrabex.SystemTray.Forms
{
    internal class NotifyIconToolTipForm : Form
    {
        public NotifyIconToolTipForm()
        {
            InitializeComponent();

            // With Opaque and AllPaintingInWmPaint the form paints its whole background itself in
            // OnPaint, with no separate erase pass.
            SetStyle(ControlStyles.UserPaint
                     | ControlStyles.Opaque
                     | ControlStyles.AllPaintingInWmPaint
                     | ControlStyles.OptimizedDoubleBuffer, true);

            //  Ensure double buffering is enabled
            DoubleBuffered = true;

            // Paired with the unsubscribe in Dispose; without it SessionManager would keep a
            // reference to a disposed form.
            SessionManager.SessionChanged += OnSessionChanged;
        }

        /// <summary>
        /// BeginInvoke runs UpdateUI on the form's thread without blocking whoever raised the
        /// event. Before the handle exists there is nothing to update: OnLoad draws the state.
        /// </summary>
        private void OnSessionChanged(object sender, SessionChangeEventArgs e)
        {
            // Update User Interface
            if (IsHandleCreated)
                BeginInvoke(new MethodInvoker(UpdateUI));
        }

        /// <summary>
        /// Rebuilds the rounded clip region at each size change, because auto-sizing changes the
        /// size whenever items are added or removed. The old region is disposed only after the new
        /// one is in place.
        /// </summary>
        protected override void OnSizeChanged(EventArgs e)
        {
            Region old = Region;
            using (var path = RoundedRectangle.Create(ClientRectangle, Radius))
                Region = new Region(path);
            old?.Dispose();
            base.OnSizeChanged(e);
        }

        protected override void OnLoad(EventArgs e)
        {
            // Draws the current state, which may have changed before the form was first shown.
            UpdateUI();
            base.OnLoad(e);
        }

        protected override void OnPaint(PaintEventArgs e)
        {
            // Fills the same rounded shape as the clip region, fading from white at the top to
            // light gray.
            using (var path = RoundedRectangle.Create(ClientRectangle, Radius))
            {
                using (var brush = new LinearGradientBrush(ClientRectangle, Color.White, Color.FromArgb(230, 230, 230), 90))
                {
                    //  Fill the background with a linear gradient
                    e.Graphics.FillPath(brush, path);
                }
            }

            {
                //  Draw a border around the exterior
                var outline = ClientRectangle;
                // Shrinks the outline by one pixel so the 1-pixel pen stays inside the client
                // area; a 311-wide form gets a border whose right edge is at x = 310.
                outline.Width -= 1;
                outline.Height -= 1;

                using (var path = RoundedRectangle.Create(outline, Radius))
                {
                    // Anti-aliasing applies only to the curved border and is reset before
                    // returning.
                    e.Graphics.SmoothingMode = SmoothingMode.AntiAlias;
                    using (var pen = new Pen(Color.Gray, 1))
                    {
                        e.Graphics.DrawPath(pen, path);
                    }
                    e.Graphics.SmoothingMode = SmoothingMode.Default;
                }
            }

        }

        protected override CreateParams CreateParams
        {
            get
            {
                //  Tool window style keeps the form out of the task switcher.
                var cp = base.CreateParams;
                // ORing keeps every extended style the base class already set.
                cp.ExStyle = cp.ExStyle | 0x80;
                return cp;
            }
        }

        /// <summary>
        /// Rebuilds from scratch: the old items are disposed, then the header text and status items
        /// are derived from the current session.
        /// </summary>
        private void UpdateUI()
        {
            ClearInfoItems();

            if (!SessionManager.IsUserSignedIn)
            {
                SubTextLinkLabel.Text = "You are currently signed out";
                // A zero-length LinkArea makes the whole text plain, with no clickable part.
                SubTextLinkLabel.LinkArea = new LinkArea(0, 0);
            }
            else
            {
                SubTextLinkLabel.Text = string.Format("You are signed in as {0}", SessionManager.Current.UserAccountInformation.UserPrincipalName);
                SubTextLinkLabel.LinkArea = new LinkArea(0, 0);
                // Add infromation items
                if (SessionManager.Current.ConnectionType == ConnectionType.Offline)
                {
                    AddInformationItem(Resources.server_warning, "Offline mode");
                }

                // Zero or fewer pending requests adds no item.
                int requestCount = SessionManager.Current.PendingRequestCount;

                if (requestCount > 0)
                {
                    AddInformationItem(Resources.user1_time, string.Format(Resources.PendingRequestsNotification, requestCount));
                }
            }

            // Lays out again so the auto-sized form grows or shrinks to fit the new items.
            PerformLayout();
        }

        /// <summary>
        /// Each item auto-sizes with no margin and stacks top-down in InfoFlowLayout.
        /// </summary>
        public void AddInformationItem(Image image, string text)
        {
            var item = new ToolTipInfoItem
            {
                ImageBox = {Image = image},
                Information = {Text = text},
                AutoSize = true,
                Margin = new Padding(0)
            };

            InfoFlowLayout.Controls.Add(item);
        }

        public void ClearInfoItems()
        {
            // Disposing a child also removes it from Controls, so the loop runs from the end to
            // keep the remaining indexes valid.
            for (int i = InfoFlowLayout.Controls.Count - 1; i >= 0; i--)
                InfoFlowLayout.Controls[i].Dispose();
            InfoFlowLayout.Controls.Clear();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                if (components != null)
                    components.Dispose();

                SessionManager.SessionChanged -= OnSessionChanged;
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Corner radius in pixels, shared by the clip region and both paint paths so they line up.
        /// </summary>
        private const int Radius = 5;

        #region Windows Form Designer generated code

        /// <summary>
        /// Lays out a logo column beside a content column; the content stacks a title and subtext
        /// header above the info-item flow.
        /// </summary>
        private void InitializeComponent()
        {
            var resources = new System.ComponentModel.ComponentResourceManager(typeof(NotifyIconToolTipForm));
            MainContentTableLayout = new System.Windows.Forms.TableLayoutPanel();
            Logo = new System.Windows.Forms.PictureBox();
            ContentTableLayout = new System.Windows.Forms.TableLayoutPanel();
            HeaderFlowLayoutPanel = new System.Windows.Forms.FlowLayoutPanel();
            LabelTitle = new System.Windows.Forms.Label();
            SubTextLinkLabel = new System.Windows.Forms.LinkLabel();
            InfoFlowLayout = new System.Windows.Forms.FlowLayoutPanel();
            MainContentTableLayout.SuspendLayout();
            ((System.ComponentModel.ISupportInitialize)(Logo)).BeginInit();
            ContentTableLayout.SuspendLayout();
            HeaderFlowLayoutPanel.SuspendLayout();
            SuspendLayout();
            // 
            // MainContentTableLayout
            // 
            MainContentTableLayout.AutoSize = true;
            MainContentTableLayout.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            MainContentTableLayout.BackColor = System.Drawing.Color.Transparent;
            MainContentTableLayout.ColumnCount = 2;
            MainContentTableLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            MainContentTableLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            MainContentTableLayout.Controls.Add(Logo, 0, 0);
            MainContentTableLayout.Controls.Add(ContentTableLayout, 1, 0);
            MainContentTableLayout.Dock = System.Windows.Forms.DockStyle.Fill;
            MainContentTableLayout.Location = new System.Drawing.Point(0, 0);
            MainContentTableLayout.Name = "MainContentTableLayout";
            MainContentTableLayout.RowCount = 1;
            MainContentTableLayout.RowStyles.Add(new System.Windows.Forms.RowStyle());
            MainContentTableLayout.Size = new System.Drawing.Size(311, 136);
            MainContentTableLayout.TabIndex = 1;
            // 
            // Logo
            // 
            Logo.BackColor = System.Drawing.Color.Transparent;
            Logo.Dock = System.Windows.Forms.DockStyle.Top;
            Logo.Image = ((System.Drawing.Image)(resources.GetObject("Logo.Image")));
            Logo.Location = new System.Drawing.Point(3, 3);
            Logo.Margin = new System.Windows.Forms.Padding(3, 3, 0, 3);
            Logo.Name = "Logo";
            Logo.Size = new System.Drawing.Size(24, 24);
            Logo.TabIndex = 0;
            Logo.TabStop = false;
            // 
            // ContentTableLayout
            // 
            ContentTableLayout.AutoSize = true;
            ContentTableLayout.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            ContentTableLayout.ColumnCount = 1;
            ContentTableLayout.ColumnStyles.Add(new System.Windows.Forms.ColumnStyle());
            ContentTableLayout.Controls.Add(HeaderFlowLayoutPanel, 0, 0);
            ContentTableLayout.Controls.Add(InfoFlowLayout, 0, 1);
            ContentTableLayout.Dock = System.Windows.Forms.DockStyle.Fill;
            ContentTableLayout.Location = new System.Drawing.Point(30, 3);
            ContentTableLayout.Name = "ContentTableLayout";
            ContentTableLayout.RowCount = 2;
            ContentTableLayout.RowStyles.Add(new System.Windows.Forms.RowStyle());
            ContentTableLayout.RowStyles.Add(new System.Windows.Forms.RowStyle());
            ContentTableLayout.Size = new System.Drawing.Size(278, 130);
            ContentTableLayout.TabIndex = 1;
            // 
            // HeaderFlowLayoutPanel
            // 
            HeaderFlowLayoutPanel.AutoSize = true;
            HeaderFlowLayoutPanel.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            HeaderFlowLayoutPanel.Controls.Add(LabelTitle);
            HeaderFlowLayoutPanel.Controls.Add(SubTextLinkLabel);
            HeaderFlowLayoutPanel.Dock = System.Windows.Forms.DockStyle.Fill;
            HeaderFlowLayoutPanel.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            HeaderFlowLayoutPanel.Location = new System.Drawing.Point(0, 0);
            HeaderFlowLayoutPanel.Margin = new System.Windows.Forms.Padding(0);
            HeaderFlowLayoutPanel.Name = "HeaderFlowLayoutPanel";
            HeaderFlowLayoutPanel.Size = new System.Drawing.Size(278, 39);
            HeaderFlowLayoutPanel.TabIndex = 0;
            // 
            // LabelTitle
            // 
            LabelTitle.AutoSize = true;
            LabelTitle.Font = new System.Drawing.Font("Arial", 9.75F, System.Drawing.FontStyle.Bold, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            LabelTitle.ForeColor = System.Drawing.Color.SteelBlue;
            LabelTitle.Location = new System.Drawing.Point(0, 1);
            LabelTitle.Margin = new System.Windows.Forms.Padding(0, 1, 3, 3);
            LabelTitle.Name = "LabelTitle";
            LabelTitle.Size = new System.Drawing.Size(96, 16);
            LabelTitle.TabIndex = 0;
            LabelTitle.Text = "Obrabex Switch";
            // 
            // SubTextLinkLabel
            // 
            SubTextLinkLabel.AutoSize = true;
            SubTextLinkLabel.Font = new System.Drawing.Font("Arial", 9F, System.Drawing.FontStyle.Regular, System.Drawing.GraphicsUnit.Point, ((byte)(0)));
            SubTextLinkLabel.LinkColor = System.Drawing.Color.SteelBlue;
            SubTextLinkLabel.Location = new System.Drawing.Point(0, 20);
            SubTextLinkLabel.Margin = new System.Windows.Forms.Padding(0, 0, 3, 0);
            SubTextLinkLabel.Name = "SubTextLinkLabel";
            SubTextLinkLabel.Size = new System.Drawing.Size(67, 19);
            SubTextLinkLabel.TabIndex = 1;
            SubTextLinkLabel.TabStop = true;
            SubTextLinkLabel.Text = "Default text";
            SubTextLinkLabel.UseCompatibleTextRendering = true;
            // 
            // InfoFlowLayout
            // 
            InfoFlowLayout.AutoSize = true;
            InfoFlowLayout.AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            InfoFlowLayout.BackColor = System.Drawing.Color.Transparent;
            InfoFlowLayout.Dock = System.Windows.Forms.DockStyle.Fill;
            InfoFlowLayout.FlowDirection = System.Windows.Forms.FlowDirection.TopDown;
            InfoFlowLayout.Font = new System.Drawing.Font("Arial", 9F);
            InfoFlowLayout.Location = new System.Drawing.Point(0, 44);
            InfoFlowLayout.Margin = new System.Windows.Forms.Padding(0, 5, 0, 0);
            InfoFlowLayout.Name = "InfoFlowLayout";
            InfoFlowLayout.Size = new System.Drawing.Size(278, 86);
            InfoFlowLayout.TabIndex = 1;
            // 
            // NotifyIconToolTipForm
            // 
            AutoScaleDimensions = new System.Drawing.SizeF(6F, 13F);
            AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            AutoSize = true;
            AutoSizeMode = System.Windows.Forms.AutoSizeMode.GrowAndShrink;
            ClientSize = new System.Drawing.Size(311, 136);
            Controls.Add(MainContentTableLayout);
            DoubleBuffered = true;
            FormBorderStyle = System.Windows.Forms.FormBorderStyle.None;
            MinimumSize = new System.Drawing.Size(200, 40);
            Name = "NotifyIconToolTipForm";
            ShowIcon = false;
            ShowInTaskbar = false;
            Text = "NotifyIconToolTipForm";
            TopMost = true;
            MainContentTableLayout.ResumeLayout(false);
            MainContentTableLayout.PerformLayout();
            ((System.ComponentModel.ISupportInitialize)(Logo)).EndInit();
            ContentTableLayout.ResumeLayout(false);
            ContentTableLayout.PerformLayout();
            HeaderFlowLayoutPanel.ResumeLayout(false);
            HeaderFlowLayoutPanel.PerformLayout();
            ResumeLayout(false);
            PerformLayout();

        }

        #endregion

        private System.ComponentModel.IContainer components;
        private System.Windows.Forms.TableLayoutPanel MainContentTableLayout;
        public System.Windows.Forms.PictureBox Logo;
        private System.Windows.Forms.TableLayoutPanel ContentTableLayout;
        private System.Windows.Forms.FlowLayoutPanel HeaderFlowLayoutPanel;
        private System.Windows.Forms.Label LabelTitle;
        public System.Windows.Forms.LinkLabel SubTextLinkLabel;
        private System.Windows.Forms.FlowLayoutPanel InfoFlowLayout;
    }
}
