// Headless stand-in for Eto's platform (the real Eto.Gtk platform package is not served here).
// One DispatchProxy serves every Eto handler interface: setters keep values, getters return them
// (or a harmless default), changing a value raises the widget's matching …Changed event as a real
// platform does, and the few calls that show something (windows, dialogs, message boxes) print it.
using System;
using System.Buffers.Binary;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using Eto.Drawing;
using Eto.Forms;

namespace Eto.GtkSharp
{
    class HandlerProxy : DispatchProxy
    {
        static readonly Dictionary<string, object> NamedDefaults = new Dictionary<string, object>
        {
            ["Enabled"] = true, ["SelectedIndex"] = -1, ["RowHeight"] = 20, ["Opacity"] = 1.0,
            ["Size"] = 9f, ["Zoom"] = 1f, ["Scale"] = 1f, ["RealScale"] = 1f,
            ["LogicalPixelSize"] = 1f, ["PointsPerPixel"] = 1f, ["Selection"] = new Range<int>(0, -1),
        };

        // The process's own standard output: the UI may point Console.Out at a TextArea (whose Append
        // echoes here), so what is shown never goes back through Console.
        static readonly TextWriter StdOut = TextWriter.Synchronized(new StreamWriter(Console.OpenStandardOutput()) { AutoFlush = true });

        readonly Dictionary<string, object> values = new Dictionary<string, object>();
        Type type;
        List<RadioButton> radioGroup;

        internal static object Create(Type type)
        {
            var proxy = (HandlerProxy)Create(type, typeof(HandlerProxy));
            proxy.type = type;
            return proxy;
        }

        Widget Widget => Value("Widget") as Widget;

        static void Print(string line)
        {
            Platform.Shown.Enqueue(line);
            StdOut.WriteLine(line);
        }

        string Text(string name) => Value(name) as string ?? "";

        object Value(string name)
        {
            lock (values)
                return values.TryGetValue(name, out var value) ? value : null;
        }

        protected override object Invoke(MethodInfo method, object[] args)
        {
            var name = method.Name;
            var ret = method.ReturnType;
            if (name.StartsWith("set_") && args.Length == 1)
            {
                Set(name.Substring(4), args[0]);
                return null;
            }
            if (name.StartsWith("get_") && args.Length == 0)
                return Get(name.Substring(4), ret);
            if (this is IDataObject)
                switch (name)
                {
                    case "SetString": case "SetData": case "SetObject":
                        lock (values) values["data:" + args[1]] = args[0];
                        return null;
                    case "GetString": case "GetData": case "GetObject":
                        return ret.IsInstanceOfType(Value("data:" + args[0])) ? Value("data:" + args[0]) : Default("", ret);
                    case "Contains":
                        lock (values) return values.ContainsKey("data:" + args[0]);
                    case "Clear":
                        lock (values) values.Keys.Where(k => k != "Widget").ToList().ForEach(k => values.Remove(k));
                        return null;
                }
            switch (name)
            {
                // AsyncInvoke runs the action at once on the calling thread, the same as Invoke.
                // In Eto, AsyncInvoke queues the action for the UI thread and returns without
                // waiting.
                case "Invoke" or "AsyncInvoke" when args.Length == 1 && args[0] is Action action:
                    action();
                    return null;
                case "Run" when this is Application.IHandler && Widget is Application app:
                    Platform.Raise(app, "Initialized");
                    if (app.MainForm != null && !app.MainForm.Visible)
                        app.MainForm.Show();
                    return null;
                // Show only prints the title and marks the form visible. Eto puts a window on
                // screen.
                case "Show" when this is Form.IHandler:
                    Print($"[Form] {Text("Title")}");
                    Shown();
                    return null;
                case "ShowModal" or "ShowModalAsync" when this is Dialog.IHandler:
                    ShowModal();
                    return ret == typeof(Task) ? Task.CompletedTask : null;
                case "Close" when this is Window.IHandler:
                    Close();
                    return null;
                case "ShowDialog" when this is MessageBox.IHandler:
                    return ShowMessageBox();
                case "ShowDialog" when this is CommonDialog.IHandler:
                    return ShowCommonDialog();
                // Append also echoes the text to the process's standard output, which Eto's
                // TextArea does not.
                case "Append" when this is TextArea.IHandler:
                    Set("Text", Text("Text") + args[0]);
                    StdOut.Write(args[0]);
                    return null;
                case "Create" when this is RadioButton.IHandler:
                    radioGroup = (args[0] as RadioButton)?.Handler is HandlerProxy first
                        ? first.radioGroup ??= new List<RadioButton> { (RadioButton)first.Widget }
                        : new List<RadioButton>();
                    radioGroup.Add((RadioButton)Widget);
                    return null;
                case "Create" or "CreateFromImage":
                    Remember(method, args);
                    return ret == typeof(object) ? new object() : null;
                case "InsertTab" when (int)Get("SelectedIndex", typeof(int)) < 0:
                    Set("SelectedIndex", 0);
                    return null;
                case "ClearTabs":
                    Set("SelectedIndex", -1);
                    return null;
                case "SelectRow" when this is Grid.IHandler:
                    SelectRows(Get("AllowMultipleSelection", typeof(bool)) is true ? Rows().Append((int)args[0]) : new[] { (int)args[0] });
                    return null;
                case "UnselectRow" when this is Grid.IHandler:
                    SelectRows(Rows().Where(r => r != (int)args[0]));
                    return null;
                case "SelectAll" when this is Grid.IHandler:
                    SelectRows(Enumerable.Range(0, Items().Count));
                    return null;
                case "UnselectAll" when this is Grid.IHandler:
                    SelectRows(Enumerable.Empty<int>());
                    return null;
                case "GetCellAt" when this is GridView.IHandler:
                    var row = (int)Math.Floor(((PointF)args[0]).Y / Math.Max(1, (int)Get("RowHeight", typeof(int))));
                    var items = Items();
                    return row >= 0 && row < items.Count
                        ? new GridCell(null, -1, row, GridCellType.Data, items[row])
                        : new GridCell(null, -1, -1, GridCellType.None, null);
            }
            // Any handler method that returns an image gives a blank bitmap of the widget's Size,
            // at least 1×1, rather than a rendering of the widget.
            if (ret == typeof(Bitmap) || ret == typeof(Image))
            {
                var size = Get("Size", typeof(Size)) is Size s ? s : Size.Empty;
                return new Bitmap(Math.Max(1, size.Width), Math.Max(1, size.Height), PixelFormat.Format32bppRgba);
            }
            return ret == typeof(void) ? null : Default("", ret);
        }

        object Get(string name, Type ret)
        {
            lock (values)
                if (values.TryGetValue(name, out var value) && (value == null ? !ret.IsValueType || Nullable.GetUnderlyingType(ret) != null : ret.IsInstanceOfType(value)))
                    return value;
            if (name == "SelectedItems" && this is GridView.IHandler)
            {
                var items = Items();
                return Rows().Where(r => r >= 0 && r < items.Count).Select(r => items[r]).ToList();
            }
            if (name.StartsWith("Contains") && this is IDataObject)
                return Value(name.Substring(8)) is object found && !(found is string text && text.Length == 0);
            if (name == "Types" && this is IDataObject)
                lock (values) return values.Keys.Where(k => k.StartsWith("data:")).Select(k => k.Substring(5)).ToArray();
            var result = Default(name, ret);
            if (result != null && !ret.IsValueType)
                lock (values) values[name] = result;
            return result;
        }

        object Default(string name, Type ret)
        {
            if (name == "Visible")
                return !(this is Window.IHandler);
            if (NamedDefaults.TryGetValue(name, out var named) && named.GetType() == ret)
                return named;
            if (ret == typeof(string))
                return name == "ID" ? null : "";
            if (ret.IsValueType)
                return Activator.CreateInstance(ret);
            if (ret.IsArray)
                return Array.CreateInstance(ret.GetElementType(), 0);
            if (typeof(IEnumerable).IsAssignableFrom(ret))
            {
                if (name == "DataStore")
                    return null;
                var list = typeof(List<>).MakeGenericType(ret.IsGenericType ? ret.GetGenericArguments()[0] : typeof(object));
                if (ret.IsAssignableFrom(list))
                    return Activator.CreateInstance(list);
                return ret.IsClass && !ret.IsAbstract && ret.GetConstructor(Type.EmptyTypes) != null ? Activator.CreateInstance(ret) : null;
            }
            if (ret == typeof(Font))
                return SystemFonts.Default();
            if (ret == typeof(FontFamily))
                return new FontFamily(FontFamilies.SansFamilyName);
            if (ret == typeof(ButtonMenuItem) && this is MenuBar.IHandler)
                return new ButtonMenuItem { Text = name == "HelpMenu" ? "&Help" : "&File" };
            if (ret == typeof(Screen))
                return new Screen();
            if (ret.IsInterface && ret.Namespace == "Eto.Drawing")
                return Create(ret);
            return null;
        }

        void Set(string name, object value)
        {
            object old;
            lock (values)
            {
                values.TryGetValue(name, out old);
                values[name] = value;
                var size = values.TryGetValue("Size", out var s) && s is Size known ? known : Size.Empty;
                if (name == "Size" && value is Size newSize)
                {
                    values["Width"] = newSize.Width;
                    values["Height"] = newSize.Height;
                }
                else if (name == "Width" && value is int width)
                    values["Size"] = new Size(width, size.Height);
                else if (name == "Height" && value is int height)
                    values["Size"] = new Size(size.Width, height);
            }
            if (Equals(old, value) || old is IEnumerable<int> a && value is IEnumerable<int> b && a.SequenceEqual(b))
                return;
            if (name == "Checked" && value is true && radioGroup != null)
                foreach (var other in radioGroup.Where(r => r != Widget && r.Checked))
                    other.Checked = false;
            if (name == "DataStore" && this is Grid.IHandler && Rows().Any())
                SelectRows(Enumerable.Empty<int>());
            var widget = Widget;
            if (widget != null && name != "Widget")
                Platform.Raise(widget, name == "SelectedRows" ? "SelectionChanged" : name + "Changed");
        }

        List<object> Items() => (Value("DataStore") as IEnumerable)?.Cast<object>().ToList() ?? new List<object>();

        List<int> Rows() => (Value("SelectedRows") as IEnumerable<int>)?.ToList() ?? new List<int>();

        void SelectRows(IEnumerable<int> rows) => Set("SelectedRows", rows.Distinct().OrderBy(r => r).ToList());

        // Arguments of a Create call become the values of the getters they name (Font.Create's family,
        // size, style…), width and height become Size, and a PNG's header gives a bitmap its Size.
        void Remember(MethodInfo method, object[] args)
        {
            var getters = new[] { type }.Concat(type.GetInterfaces()).SelectMany(i => i.GetProperties()).Where(p => p.CanRead).ToList();
            var parameters = method.GetParameters();
            for (int i = 0; i < args.Length; i++)
            {
                if (args[i] == null)
                    continue;
                var byName = getters.Where(p => string.Equals(p.Name, parameters[i].Name, StringComparison.OrdinalIgnoreCase)).ToList();
                var byType = getters.Where(p => p.PropertyType == parameters[i].ParameterType).ToList();
                var getter = byName.Count == 1 ? byName[0] : byType.Count == 1 ? byType[0] : null;
                if (getter != null && getter.PropertyType.IsInstanceOfType(args[i]))
                    lock (values) values[getter.Name] = args[i];
            }
            var named = parameters.Select((p, i) => (p.Name, Arg: args[i])).ToDictionary(p => p.Name, p => p.Arg);
            Size? size = null;
            if (named.TryGetValue("width", out var w) && w is int width && named.TryGetValue("height", out var h) && h is int height)
                size = new Size(width, height);
            else if (args.Length == 1 && args[0] is Stream stream)
                size = PngSize(stream);
            else if (args.Length == 1 && args[0] is string path && this is Image.IHandler && File.Exists(path))
                using (var file = File.OpenRead(path))
                    size = PngSize(file);
            if (size != null)
                lock (values) values["Size"] = size.Value;
        }

        /// <summary>
        /// Only PNG data gets a Size here, read from the width and height in its header. Eto
        /// decodes every image format it supports.
        /// </summary>
        static Size? PngSize(Stream stream)
        {
            var header = new byte[24];
            var start = stream.CanSeek ? stream.Position : 0;
            var read = stream.ReadAtLeast(header, header.Length, throwOnEndOfStream: false);
            if (stream.CanSeek)
                stream.Position = start;
            if (read < header.Length || header[1] != 'P' || header[2] != 'N' || header[3] != 'G')
                return null;
            return new Size(BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(16)), BinaryPrimitives.ReadInt32BigEndian(header.AsSpan(20)));
        }

        void Shown()
        {
            lock (values) values["Visible"] = true;
            Platform.Raise(Widget, "Shown");
        }

        void Close()
        {
            if (Value("Visible") is not true)
                return;
            var closing = new CancelEventArgs();
            Platform.Raise(Widget, "Closing", closing);
            if (closing.Cancel)
                return;
            lock (values) values["Visible"] = false;
            Platform.Raise(Widget, "Closed");
        }

        /// <summary>
        /// ShowModal returns at once, after running the next queued answer (if there is one) and
        /// closing the dialog. Eto's ShowModal blocks until the user closes the dialog.
        /// </summary>
        void ShowModal()
        {
            var dialog = (Dialog)Widget;
            Print($"[Dialog] {Text("Title")} ({dialog.GetType().Name})");
            Shown();
            if (Platform.DialogAnswers.TryDequeue(out var answer))
                answer(dialog);
            Close();
        }

        /// <summary>
        /// No user is asked. The result is the next queued answer, else OK for an OK box, No for a
        /// Yes/No box and Cancel for any other buttons. Eto waits for the user's click.
        /// </summary>
        DialogResult ShowMessageBox()
        {
            var buttons = (MessageBoxButtons)Get("Buttons", typeof(MessageBoxButtons));
            if (!Platform.MessageBoxAnswers.TryDequeue(out var result))
                result = buttons == MessageBoxButtons.OK ? DialogResult.Ok : buttons == MessageBoxButtons.YesNo ? DialogResult.No : DialogResult.Cancel;
            Print($"[MessageBox {Get("Type", typeof(MessageBoxType))}] {Text("Caption")}: {Text("Text")} -> {result}");
            return result;
        }

        /// <summary>
        /// File and folder dialogs take their path from a queue instead of showing a chooser. An
        /// empty queue or a null path gives Cancel, and every other common dialog always gives
        /// Cancel.
        /// </summary>
        DialogResult ShowCommonDialog()
        {
            string path = null;
            var fileOrFolder = this is FileDialog.IHandler || this is SelectFolderDialog.IHandler;
            if (fileOrFolder && Platform.FileDialogAnswers.TryDequeue(out path) && path != null)
                lock (values)
                {
                    if (this is SelectFolderDialog.IHandler)
                        values["Directory"] = path;
                    else
                    {
                        values["FileName"] = path;
                        values["Filenames"] = new[] { path };
                    }
                }
            Print($"[{type.DeclaringType.Name}] {Text("Title")} -> {path ?? "Cancel"}");
            return path != null ? DialogResult.Ok : DialogResult.Cancel;
        }
    }
}
