// Stand-in for the parts of Microsoft.WindowsAPICodePack (Dialogs and Dialogs.Controls) that the AssetPicker calls:
// the package is not served here. The Vista-style open dialog is a plain WinForms form that browses folders (raising
// FolderChanging with the new folder), lists the files the current filter matches, picks one (FileName; FileOk is raised
// and e.Cancel keeps the dialog open) and shows the added label and button. Compiled in only where the OS is not Windows.
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.WindowsAPICodePack.Dialogs.Controls;

namespace Microsoft.WindowsAPICodePack.Dialogs
{
    public enum CommonFileDialogResult
    {
        None = 0,
        Ok = 1,
        Cancel = 2,
    }

    public class CommonFileDialogFilter
    {
        public CommonFileDialogFilter(string displayName, string extensionList)
        {
            DisplayName = displayName;
            // Patterns are kept as written, so a bare extension such as png matches only a file of
            // that exact name, whereas the Code Pack turns each listed extension into a *.ext
            // pattern.
            Patterns = extensionList.Split(new[] { ';', ',' }, StringSplitOptions.RemoveEmptyEntries).Select(p => p.Trim()).ToArray();
        }

        public string DisplayName { get; private set; }
        internal string[] Patterns { get; private set; }

        public override string ToString()
        {
            return DisplayName;
        }
    }

    public class CommonFileDialogFolderChangeEventArgs : CancelEventArgs
    {
        public CommonFileDialogFolderChangeEventArgs(string folder)
        {
            Folder = folder;
        }

        public string Folder { get; set; }
    }

    public class CommonOpenFileDialog : IDisposable
    {
        private Form form;
        private TextBox folderBox, fileNameBox;
        private ListBox itemList;
        private ComboBox filterBox;
        private FlowLayoutPanel controlPanel;
        private string folder;

        public CommonOpenFileDialog()
        {
            Filters = new List<CommonFileDialogFilter>();
            Controls = new List<CommonFileDialogControl>();
        }

        /// <summary>
        /// These settings are only stored; the stub reads just Title, DefaultFileName,
        /// InitialDirectory, DefaultDirectory and EnsureFileExists, so IsFolderPicker, Multiselect
        /// and the rest change nothing here, unlike the Code Pack's dialog, which hands them to the
        /// Windows shell dialog.
        /// </summary>
        public Guid CookieIdentifier { get; set; }
        public bool AllowNonFileSystemItems { get; set; }
        public bool EnsurePathExists { get; set; }
        public bool EnsureValidNames { get; set; }
        public bool EnsureFileExists { get; set; }
        public bool ForcePreviewPaneOn { get; set; }
        public bool IsFolderPicker { get; set; }
        public bool Multiselect { get; set; }
        public bool RestoreDirectory { get; set; }
        public bool ShowHiddenItems { get; set; }
        public bool ShowPlacesList { get; set; }
        public string Title { get; set; }
        public string DefaultDirectory { get; set; }
        public string InitialDirectory { get; set; }
        public string DefaultFileName { get; set; }
        public List<CommonFileDialogFilter> Filters { get; private set; }
        public List<CommonFileDialogControl> Controls { get; private set; }

        /// <summary>
        /// The picked file (full path)
        /// </summary>
        public string FileName { get; private set; }

        public event CancelEventHandler FileOk;
        public event EventHandler<CommonFileDialogFolderChangeEventArgs> FolderChanging;

        /// <summary>
        /// Shows the dialog, owned by the form whose handle is given
        /// </summary>
        public CommonFileDialogResult ShowDialog(IntPtr ownerWindowHandle)
        {
            form = new Form { Text = Title, Width = 560, Height = 440, StartPosition = FormStartPosition.CenterScreen, ShowInTaskbar = false };
            folderBox = new TextBox { Name = "folder", Dock = DockStyle.Top, ReadOnly = true };
            itemList = new ListBox { Name = "items", Dock = DockStyle.Fill, IntegralHeight = false };
            fileNameBox = new TextBox { Name = "fileName", Dock = DockStyle.Top, Text = DefaultFileName ?? "" };
            filterBox = new ComboBox { Name = "filter", Dock = DockStyle.Top, DropDownStyle = ComboBoxStyle.DropDownList };
            controlPanel = new FlowLayoutPanel { Dock = DockStyle.Bottom, Height = 36 };
            var ok = new Button { Name = "ok", Text = "Open" };
            var cancel = new Button { Name = "cancel", Text = "Cancel", DialogResult = DialogResult.Cancel };

            foreach (CommonFileDialogControl control in Controls)
            {
                controlPanel.Controls.Add(control.Control);
                ApplyControlPropertyChange("Visible", control);
            }
            controlPanel.Controls.Add(ok);
            controlPanel.Controls.Add(cancel);
            form.Controls.AddRange(new Control[] { itemList, fileNameBox, filterBox, folderBox, controlPanel });
            form.CancelButton = cancel;
            filterBox.Items.AddRange(Filters.ToArray());

            itemList.SelectedIndexChanged += (sender, e) =>
            {
                string item = itemList.SelectedItem as string;
                if (item != null && !item.EndsWith("/")) fileNameBox.Text = item;
            };
            itemList.DoubleClick += (sender, e) =>
            {
                string item = itemList.SelectedItem as string;
                if (item == null) return;
                if (item.EndsWith("/")) ChangeFolder(Path.GetFullPath(Path.Combine(folder, item.TrimEnd('/'))));
                else ok.PerformClick();
            };
            filterBox.SelectedIndexChanged += (sender, e) => ListFolder();
            ok.Click += (sender, e) => Pick();

            folder = Directory.Exists(InitialDirectory) ? InitialDirectory : DefaultDirectory;
            if (filterBox.Items.Count > 0) filterBox.SelectedIndex = 0;
            ListFolder();

            DialogResult result = form.ShowDialog(Control.FromHandle(ownerWindowHandle));
            form.Dispose();
            form = null;
            return (result == DialogResult.OK) ? CommonFileDialogResult.Ok : CommonFileDialogResult.Cancel;
        }

        /// <summary>
        /// Applies a changed property (Visible) of an added control to the dialog
        /// </summary>
        public void ApplyControlPropertyChange(string propertyName, CommonFileDialogControl control)
        {
            // propertyName is ignored and Visible is always copied, whereas the Code Pack applies
            // the property that is named.
            control.Control.Visible = control.Visible;
        }

        /// <summary>
        /// Takes the typed file name; FileOk may cancel, else the dialog ends with Ok
        /// </summary>
        private void Pick()
        {
            string name = fileNameBox.Text.Trim();
            if (name == "") return;

            string path = Path.GetFullPath(Path.Combine(folder, name));
            if (Directory.Exists(path))
            {
                ChangeFolder(path);
                return;
            }
            if (EnsureFileExists && !File.Exists(path)) return;

            FileName = path;
            var args = new CancelEventArgs();
            if (FileOk != null) FileOk(this, args);
            if (!args.Cancel) form.DialogResult = DialogResult.OK;
        }

        private void ChangeFolder(string newFolder)
        {
            var args = new CommonFileDialogFolderChangeEventArgs(newFolder);
            if (FolderChanging != null) FolderChanging(this, args);
            if (args.Cancel) return;

            folder = newFolder;
            fileNameBox.Text = "";
            ListFolder();
        }

        /// <summary>
        /// Lists "../", the sub-folders (ending in "/") and the files the current filter matches
        /// </summary>
        private void ListFolder()
        {
            if (folderBox == null) return;

            var filter = filterBox.SelectedItem as CommonFileDialogFilter;
            string[] patterns = (filter == null || filter.Patterns.Length == 0) ? new[] { "*" } : filter.Patterns;

            folderBox.Text = folder;
            itemList.Items.Clear();
            if (Directory.GetParent(folder) != null) itemList.Items.Add("../");
            foreach (string directory in Directory.GetDirectories(folder).OrderBy(d => d))
                itemList.Items.Add(Path.GetFileName(directory) + "/");
            foreach (string file in patterns.SelectMany(p => Directory.GetFiles(folder, p)).Distinct().OrderBy(f => f))
                itemList.Items.Add(Path.GetFileName(file));
        }

        public void Dispose()
        {
        }
    }
}

namespace Microsoft.WindowsAPICodePack.Dialogs.Controls
{
    public abstract class CommonFileDialogControl
    {
        public bool Visible { get; set; } = true;
        internal abstract Control Control { get; }
    }

    public class CommonFileDialogLabel : CommonFileDialogControl
    {
        private readonly Label label;

        public CommonFileDialogLabel(string text)
        {
            label = new Label { Name = "label", Text = text, AutoSize = true };
        }

        internal override Control Control { get { return label; } }
    }

    public class CommonFileDialogButton : CommonFileDialogControl
    {
        private readonly Button button;

        public CommonFileDialogButton(string text)
        {
            button = new Button { Name = "button", Text = text.Trim(), AutoSize = true };
            button.Click += (sender, e) => { if (Click != null) Click(this, e); };
        }

        /// <summary>
        /// Stored only; the button is laid out the same whether or not it is prominent.
        /// </summary>
        public bool IsProminent { get; set; }
        public event EventHandler Click;

        internal override Control Control { get { return button; } }
    }
}
