/*
 * Shows a single-column list of clickable text links. Each link's cell stores its URL, and one
 * shared click handler opens that URL with Process.Start. If starting it throws, the failure is
 * traced and shown in an error dialog.
 */
using System;
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;
using Obrabex.Sdx.Controls;
using Obrabex.Sdx.ControlsLibrary.TaskDialog;

namespace Obrabex.SystemTray.Forms
{
    class LinkList : SdxListView
    {
        public LinkList()
        {
            ScrollBars = ScrollBars.None;
        }
        protected override void OnCreateControl()
        {
            base.OnCreateControl();
            // Adds the single column, sized to the control's Width when it is created; AddLink
            // puts every link in column 0.
            Columns.Add(new Column("", Width));
        }
        public void AddLink(string text, string url)
        {
            Row row = new Row() { Selectable = false };
            LinkCell cell = new LinkCell() { Text = text, Font = new Font("Arial", 9), LinkArea = new LinkArea(0, text.Length), LinkColor = Color.SteelBlue };
            cell.LinkClick += OnLinkClicked;
            // The URL is kept on the cell so the shared handler can read it back from the sender.
            cell.Extra = url;
            row.Cells.Add(0, cell);
            Rows.Add(row);
        }

        void OnLinkClicked(object sender, EventArgs e)
        {
            LinkCell cell = sender as LinkCell;
            string url = cell.Extra as string;
            try
            {
                // A null or empty URL does nothing and shows no dialog.
                if (string.IsNullOrEmpty(url) == false)
                {
                    Process.Start(url);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Failed to start help link: " + url);
                SdxTaskDialog dlg = new SdxTaskDialog()
                {
                    Icon = TaskDialogIcon.Error,
                    Title = "Link failed",
                    Content = ex.Message
                };
                dlg.ShowDialog(this);
            }
        }
    }
}
