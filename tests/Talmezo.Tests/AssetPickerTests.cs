/*
 * Tests that drive the asset pickers' modal dialogs by queuing scripted user steps, which a timer
 * runs while the picking call blocks. Each step returns false until the window it needs is
 * showing, so the queue only moves on once a step has acted. The constructor builds a temporary
 * media root with a file in a subfolder and a second file outside the root, and Dispose deletes
 * all of it. Run asserts afterwards that every queued step was used. The static path rules and the
 * filter parsing are also checked directly, without any dialog.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows.Forms;
using Microsoft.WindowsAPICodePack.Dialogs;
using Talmezo.Components.AssetPicker;
using Xunit;

namespace Talmezo.Tests
{
    /// <summary>
    /// The picker's dialogs run under Xvfb; a WinForms timer on the test's thread plays the user, one step a tick
    /// (clicks are posted, so a message box they open does not hold up the timer).
    /// </summary>
    public class AssetPickerTests : IDisposable
    {
        /// <summary>
        /// xUnit makes a new instance for each test, so each test gets its own folder.
        /// </summary>
        private readonly string folder = Path.Combine(Path.GetTempPath(), "picker-" + Guid.NewGuid().ToString("N"));
        private readonly string root;
        private readonly List<string> messages = new List<string>();

        public AssetPickerTests()
        {
            root = Path.Combine(folder, "media");
            Directory.CreateDirectory(Path.Combine(root, "sub"));
            File.WriteAllText(Path.Combine(root, "sub", "a.png"), "png");
            // outside.png sits one level above the media root and is the file the refusal test
            // picks.
            File.WriteAllText(Path.Combine(folder, "outside.png"), "png");
        }

        public void Dispose()
        {
            // Errors during cleanup are swallowed, so a file that is still locked does not fail a
            // test that passed.
            try { Directory.Delete(folder, true); } catch { }
        }

        private static Form Dialog()
        {
            // The picker's dialog is the visible form that holds a control named "fileName", which
            // message boxes and the classic dialog lack.
            return Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.Controls.Find("fileName", true).Length > 0);
        }

        private static T Find<T>(Form form, string name) where T : Control
        {
            return (T)form.Controls.Find(name, true)[0];
        }

        private static Func<bool> Type(string fileName)
        {
            return () =>
            {
                Form dialog = Dialog();
                // Returning false leaves the step at the head of the queue, so it is tried again
                // on the next tick.
                if (dialog == null) return false;
                Find<TextBox>(dialog, "fileName").Text = fileName;
                dialog.BeginInvoke(new Action(Find<Button>(dialog, "ok").PerformClick));
                return true;
            };
        }

        private static Func<bool> Click(string button)
        {
            return () =>
            {
                Form dialog = Dialog();
                if (dialog == null) return false;
                dialog.BeginInvoke(new Action(Find<Button>(dialog, button).PerformClick));
                return true;
            };
        }

        /// <summary> Closes the next message box, keeping its caption. </summary>
        private Func<bool> CloseMessage()
        {
            return () =>
            {
                // Message boxes are recognised by a type name containing "MessageBox", and their
                // caption is stored in messages.
                Form box = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.GetType().Name.Contains("MessageBox"));
                if (box == null) return false;
                messages.Add(box.Text);
                box.Close();
                return true;
            };
        }

        private string Run(Func<string> pick, params Func<bool>[] steps)
        {
            var queue = new Queue<Func<bool>>(steps);
            var timer = new Timer { Interval = 300 };
            timer.Tick += (sender, e) =>
            {
                // Peek comes before Dequeue so that a step returning false is retried 300 ms later
                // instead of being lost.
                if (queue.Count > 0 && queue.Peek()()) queue.Dequeue();
            };
            timer.Start();
            try
            {
                // pick blocks in a modal dialog, and that dialog's message loop on this same
                // thread is what fires the timer ticks.
                return pick();
            }
            finally
            {
                timer.Dispose();
                // This fails when the dialog closed before every step ran, for example when a step
                // never found its window.
                Assert.Empty(queue);
            }
        }

        private string Select(string mediaRoot, string filename, params Func<bool>[] steps)
        {
            return Run(() => new AssetPicker().SelectAsset("Pick an asset", mediaRoot, "Images|*.png|All files|*.*", true, filename, 0), steps);
        }

        [Fact]
        public void PickingAFileUnderTheRootReturnsItsRelativePath()
        {
            Assert.Equal("sub/a.png", Select(root, "", Type("sub/a.png")));
        }

        [Fact]
        public void AFileOutsideTheRootIsRefusedAndCancelKeepsTheOldFilename()
        {
            Form dialog = null;
            // This step always succeeds and records whatever Dialog() finds at that tick, so the
            // NotNull check below shows the dialog stayed open after the refusal.
            Func<bool> stillOpen = () => { dialog = Dialog(); return true; };
            // This step returns false until the label becomes visible, which holds the queue until
            // then.
            Func<bool> label = () => Find<Label>(Dialog(), "label").Visible;

            // Cancel after a refused outside file must return the starting filename "sub/a.png".
            Assert.Equal("sub/a.png", Select(root, "sub/a.png", Type(".."), Type(".."), label, Type("outside.png"), CloseMessage(), stillOpen, Click("cancel")));
            Assert.Equal(new[] { "Invalid Selection" }, messages);
            Assert.NotNull(dialog);
        }

        [Fact]
        public void ClearSelectionReturnsNothing()
        {
            Assert.Equal("", Select(root, "sub/a.png", Click("button")));
        }

        [Fact]
        public void AMissingMediaRootIsReportedAndKeepsTheOldFilename()
        {
            Assert.Equal("old.png", Select("", "old.png", CloseMessage()));
            // Both an empty root and a folder that does not exist give the message and return the
            // old filename.
            Assert.Equal("old.png", Select(Path.Combine(folder, "missing"), "old.png", CloseMessage()));
            Assert.Equal(new[] { "No Media Path", "No Media Path" }, messages);
        }

        private static IEnumerable<Control> Descendants(Control parent)
        {
            // The tree is flattened depth first, with each parent listed before its children.
            return parent.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(Descendants(c)));
        }

        [Fact]
        public void TheClassicDialogPicksUnderTheRootToo()
        {
            Func<bool> pick = () =>
            {
                Form dialog = Application.OpenForms.Cast<Form>().FirstOrDefault(f => f.Visible && f.GetType().FullName.Contains("CommonDialog"));
                if (dialog == null) return false;
                Control[] controls = Descendants(dialog).ToArray();
                // The exact-type check skips ComboBox subclasses, and the typed absolute path is
                // expected back as the relative "sub/a.png".
                controls.OfType<ComboBox>().Last(c => c.GetType() == typeof(ComboBox)).Text = Path.Combine(root, "sub", "a.png");
                dialog.BeginInvoke(new Action(controls.OfType<Button>().First(b => b.Text == "Open").PerformClick));
                return true;
            };
            Assert.Equal("sub/a.png", Run(() => new OpenFileDialogPicker().SelectAsset("Pick an asset", root, "Images|*.png", true, "", 0), pick));
        }

        [Fact]
        public void MediaPathRulesIgnoreCaseAndSlashStyle()
        {
            Assert.Equal("sub/a.png", AssetPicker.GetAssetFilename(@"C:\Media", @"c:\media\sub\a.png"));
            Assert.Equal("sub/a.png", AssetPicker.GetAssetFilename("/data/media/", "/data/media/sub/a.png"));
            Assert.Equal("", AssetPicker.GetAssetFilename("/data/media", "/data/other/a.png"));
            Assert.Equal("", AssetPicker.GetAssetFilename("/data/media", ""));
            Assert.True(AssetPicker.IsMediaPathItem(@"C:\Media", "c:/MEDIA/sub"));
            // The checks on "/data" and "/data/media2" show that a match needs the whole root
            // path, not just a shared string prefix.
            Assert.False(AssetPicker.IsMediaPathItem("/data/media", "/data"));
            Assert.False(AssetPicker.IsMediaPathItem("/data/media", "/data/media2/a.png"));
            // A trailing slash on the root still matches the root itself.
            Assert.True(AssetPicker.IsMediaPathItem("/data/media/", "/data/media"));
            Assert.False(AssetPicker.IsMediaPathItem("", "/data/media"));
        }

        /// <summary>
        /// Deriving from IFileOpenPicker lets the test reach its ofd and SetFilters.
        /// </summary>
        private class FilterProbe : IFileOpenPicker
        {
            public CommonOpenFileDialog Filtered(string filters)
            {
                SetFilters(ofd, filters);
                return ofd;
            }
        }

        [Fact]
        public void AnOddFilterListGetsAllFiles()
        {
            // Three parts leave "Everything" without a pattern, so it is expected to get "*.*".
            var dialog = new FilterProbe().Filtered("Images|*.png|Everything");
            Assert.Equal(new[] { "Images", "Everything" }, dialog.Filters.Select(f => f.DisplayName));
            Assert.Equal("*.*", dialog.Filters[1].Patterns.Single());
        }
    }
}
