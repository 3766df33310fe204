using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using Eto;
using Eto.Drawing;
using Eto.Forms;
using Xunit;
using Platform = Eto.GtkSharp.Platform;

namespace Koala.Tests
{
    [CollectionDefinition("UI", DisableParallelization = true)]
    public class UiCollection { }

    /// <summary>
    /// Base of the main-window tests: settings and licence files go to a fresh temp folder, one
    /// Eto application serves the process, every test starts a new MainForm on default settings
    /// with empty answer queues, and Console.Out is given back afterwards. The helpers find
    /// controls by walking Children and act as a user would (click, select, double-click).
    /// </summary>
    public abstract class UiDriver : IDisposable
    {
        internal static readonly string ConfigHome = Path.Combine(Path.GetTempPath(), "koala-ui-" + Guid.NewGuid().ToString("N"));

        internal static string SettingsFile => Path.Combine(ConfigHome, "Koala", "Settings", "appsettings.json");

        [ModuleInitializer]
        internal static void UseTempSettings()
        {
            // ApplicationData is $XDG_CONFIG_HOME on Linux, and only when that folder exists.
            Directory.CreateDirectory(Path.GetDirectoryName(SettingsFile));
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", ConfigHome);
            AppDomain.CurrentDomain.ProcessExit += (s, e) => Directory.Delete(ConfigHome, true);
        }

        private readonly TextWriter _consoleOut = Console.Out;
        protected readonly MainForm Form;
        protected readonly string TempDir = Directory.CreateTempSubdirectory("koala-ui-files-").FullName;

        protected UiDriver()
        {
            _ = Application.Instance ?? new Application(Eto.Platform.Detect);
            ClearQueues();
            File.WriteAllText(SettingsFile, "{}");
            Form = new MainForm();
        }

        public void Dispose()
        {
            Console.SetOut(_consoleOut);
            ClearQueues();
            Directory.Delete(TempDir, true);
        }

        private static void ClearQueues()
        {
            Platform.MessageBoxAnswers.Clear();
            Platform.FileDialogAnswers.Clear();
            Platform.DialogAnswers.Clear();
            Platform.Shown.Clear();
        }

        protected static string[] Shown => Platform.Shown.ToArray();

        protected static T Field<T>(object owner, string name) =>
            (T)owner.GetType().GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(owner);

        /// <summary>The first control of type T inside root (with this text, when given).</summary>
        protected static T Find<T>(Control root, string text = null) where T : Control =>
            ((Container)root).Children.OfType<T>().First(c => text == null || (c as TextControl)?.Text == text);

        /// <summary>The first control of type T that follows the label whose text starts so.</summary>
        protected static T After<T>(Control root, string label) where T : Control =>
            ((Container)root).Children.SkipWhile(c => !(c is Label l && l.Text.StartsWith(label))).Skip(1).OfType<T>().First();

        protected static void Click(Control root, string text)
        {
            var button = Find<Button>(root, text);
            Assert.True(button.Enabled, text + " is disabled");
            button.PerformClick();
        }

        protected void Menu(params string[] path)
        {
            IEnumerable<MenuItem> items = Form.Menu.Items;
            MenuItem item = null;
            foreach (var text in path)
            {
                item = items.First(i => i.Text.Replace("&", "") == text);
                items = (item as ButtonMenuItem)?.Items;
            }
            item.PerformClick();
        }

        /// <summary>What the user does in the next modal dialog, which must be a T.</summary>
        protected static void OnDialog<T>(Action<T> act) where T : Dialog =>
            Platform.DialogAnswers.Enqueue(d => act(Assert.IsType<T>(d)));

        protected static T Select<T>(GridView grid, Func<T, bool> pick)
        {
            var items = grid.DataStore.Cast<object>().ToList();
            int row = items.FindIndex(i => i is T t && pick(t));
            Assert.True(row >= 0, "no such row");
            grid.SelectRow(row);
            return (T)items[row];
        }

        protected static void DoubleClick(GridView grid, object item)
        {
            int row = grid.DataStore.Cast<object>().ToList().IndexOf(item), shown = Platform.Shown.Count;
            Platform.Raise(grid, "CellDoubleClick", new GridCellMouseEventArgs(grid.Columns[1], row, 1, item, MouseButtons.Primary, Keys.None, PointF.Empty));
            // The program shows what a dialog opened here throws, a failed assertion in it too, as an error box.
            Assert.DoesNotContain(Platform.Shown.Skip(shown), s => s.StartsWith("[MessageBox Error]"));
        }

        protected static void Raise(Widget widget, string eventName, EventArgs e) => Assert.True(Platform.Raise(widget, eventName, e));
    }
}
