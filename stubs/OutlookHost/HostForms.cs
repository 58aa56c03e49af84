// Stands in for Outlook's windows: the explorer (ribbon row, folder tree, item list, item context menu, task panes
// at its side) and the inspector that shows one open item (mail body as selectable text, text context menu).
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;

namespace OutlookHost
{
    public sealed class ExplorerForm : Form
    {
        readonly HostApplication _application;
        readonly HostExplorer _explorer;
        readonly HostRibbon _ribbon;
        readonly ListView _items = new ListView { Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true, MultiSelect = true, HideSelection = false };
        readonly ContextMenuStrip _itemMenu = new ContextMenuStrip();
        readonly ToolStrip _ribbonBar = new ToolStrip { Dock = DockStyle.Top, ImageScalingSize = new Size(32, 32), GripStyle = ToolStripGripStyle.Hidden };

        internal ExplorerForm(OutlookSession session, HostApplication application, HostExplorer explorer, HostRibbon ribbon)
        {
            _application = application;
            _explorer = explorer;
            _ribbon = ribbon;
            Text = "Outlook (Stand-in) – " + ((Microsoft.Office.Interop.Outlook.NameSpace)application.Session).CurrentUser.Name;
            Size = new Size(1200, 760);

            var folders = new TreeView { Dock = DockStyle.Fill, HideSelection = false };
            foreach (HostFolder folder in application.RootFolders) folders.Nodes.Add(FolderNode(folder));
            folders.ExpandAll();
            folders.AfterSelect += (s, e) => ShowFolder((HostFolder)e.Node.Tag);
            _items.Columns.Add("Element", 420);
            _items.SelectedIndexChanged += delegate
            {
                _explorer.SelectedItems.Clear();
                _explorer.SelectedItems.AddRange(_items.SelectedItems.Cast<ListViewItem>().Select(i => i.Tag));
            };
            _items.DoubleClick += delegate { if (_items.SelectedItems.Count == 1) session.OpenInspectorWindow(_items.SelectedItems[0].Tag); };
            _itemMenu.Opening += (s, e) =>
            {
                _itemMenu.Items.Clear();
                // Outlook shows ContextMenuMultipleItems when several items are selected; here the
                // first selected item alone picks the contact or mail menu, whatever the size of
                // the selection.
                string menu = _explorer.SelectedItems.FirstOrDefault() is HostContact ? "ContextMenuContactItem" : "ContextMenuMailItem";
                AddEntries(_itemMenu, _ribbon, menu);
                e.Cancel = _itemMenu.Items.Count == 0 || _explorer.SelectedItems.Count == 0;
            };
            _items.ContextMenuStrip = _itemMenu;
            var lists = new SplitContainer { Dock = DockStyle.Fill };
            Load += delegate { lists.SplitterDistance = 240; };
            lists.Panel1.Controls.Add(folders);
            lists.Panel2.Controls.Add(_items);
            explorer.Frame.Controls.Add(lists);
            lists.BringToFront();

            // Only toggleButton controls reach this bar; Outlook also shows the add-in's plain
            // buttons, groups and tabs, which the stub ribbon does not collect.
            foreach (HostRibbonControl toggle in ribbon.Toggles)
            {
                var image = ribbon.Image(toggle) as Image;
                var button = new ToolStripButton(toggle.Label, image) { Checked = toggle.Pressed, Tag = toggle };
                button.DisplayStyle = image == null ? ToolStripItemDisplayStyle.Text : ToolStripItemDisplayStyle.ImageAndText;
                button.Click += delegate { _ribbon.Toggle(toggle); };
                _ribbonBar.Items.Add(button);
            }
            ribbon.Changed += RibbonOnChanged;
            var menuBar = new MenuStrip { Dock = DockStyle.Top };
            var file = new ToolStripMenuItem("Datei");
            file.DropDownItems.Add("Neues Fenster", null, delegate { session.OpenExplorerWindow(); });
            file.DropDownItems.Add("Schließen", null, delegate { Close(); });
            menuBar.Items.Add(file);
            Controls.Add(explorer.Frame);
            Controls.Add(_ribbonBar);
            Controls.Add(menuBar);
            MainMenuStrip = menuBar;
            Activated += delegate
            {
                _application.Activate(_explorer);
                // Office keeps a ribbon per window and passes that window as the control's
                // Context; here one Pressed value per toggle is shared by all windows, so each
                // activation asks the add-in again for every toggle, and RibbonOnChanged updates
                // only the active window's bar.
                foreach (HostRibbonControl toggle in _ribbon.Toggles) _ribbon.InvalidateControl(toggle.Id);
            };
            FormClosed += delegate { _ribbon.Changed -= RibbonOnChanged; };
            if (explorer.CurrentFolder != null) ShowFolder(explorer.CurrentFolder);
        }

        void RibbonOnChanged(HostRibbonControl toggle)
        {
            if (_application.ActiveExplorer() != _explorer) return;
            foreach (ToolStripButton button in _ribbonBar.Items.OfType<ToolStripButton>().Where(b => b.Tag == toggle)) button.Checked = toggle.Pressed;
        }

        void ShowFolder(HostFolder folder)
        {
            _explorer.CurrentFolder = folder;
            _explorer.SelectedItems.Clear();
            _items.Items.Clear();
            foreach (object item in folder.ItemList) _items.Items.Add(new ListViewItem(item.ToString()) { Tag = item });
        }

        static TreeNode FolderNode(HostFolder folder)
        {
            var node = new TreeNode(folder.Name) { Tag = folder };
            foreach (HostFolder child in folder.Children) node.Nodes.Add(FolderNode(child));
            return node;
        }

        internal static void AddEntries(ContextMenuStrip menu, HostRibbon ribbon, string menuId)
        {
            if (!ribbon.ContextMenus.ContainsKey(menuId)) return;
            foreach (HostRibbonControl button in ribbon.ContextMenus[menuId])
            {
                HostRibbonControl entry = button;
                menu.Items.Add(entry.Label, null, delegate { ribbon.Click(entry); });
            }
        }
    }

    public sealed class InspectorForm : Form
    {
        internal InspectorForm(HostApplication application, HostInspector inspector, HostRibbon ribbon)
        {
            var body = new TextBox { Dock = DockStyle.Fill, Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, BackColor = SystemColors.Window };
            var mail = inspector.CurrentItem as HostMail;
            var contact = inspector.CurrentItem as HostContact;
            if (mail != null)
            {
                Text = mail.Subject + " – Nachricht";
                body.Text = "Betreff: " + mail.Subject + Environment.NewLine + Environment.NewLine + (mail.Body ?? string.Empty).Replace("\n", Environment.NewLine);
            }
            else if (contact != null)
            {
                Text = contact.FullName + " – Kontakt";
                body.Text = string.Join(Environment.NewLine, contact.Fields.Select(f => f.Key + ": " + f.Value));
            }
            inspector.SelectedText = () => body.SelectedText;
            var menu = new ContextMenuStrip();
            ExplorerForm.AddEntries(menu, ribbon, "ContextMenuText");
            body.ContextMenu = null; // Mono: the TextBox's own menu would hide the strip
            body.ContextMenuStrip = menu;
            Controls.Add(body);
            Size = new Size(640, 480);
            Shown += delegate { body.Select(0, 0); };
            Activated += delegate { application.Activate(inspector); };
            FormClosed += delegate { application.CloseInspector(inspector); };
        }
    }
}
