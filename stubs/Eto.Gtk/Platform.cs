// Headless stand-in for Eto's platform (the real Eto.Gtk platform package is not served here).
// Platform.Detect finds this class on Linux by its name, "Eto.GtkSharp.Platform, Eto.Gtk". Every Eto
// handler interface is served by one generic proxy (HandlerProxy.cs); nothing is drawn on screen.
// Message boxes and dialogs print what they show to standard output (and to Shown) and return the
// answer a test queued here; with nothing queued, the user closed them.
using System;
using System.Collections.Concurrent;
using System.Linq;
using System.Reflection;
using System.Runtime.ExceptionServices;
using Eto;
using Eto.Forms;

namespace Eto.GtkSharp
{
    public class Platform : Eto.Platform
    {
        /// <summary>Answers for MessageBox.Show, one per box, in order.</summary>
        public static readonly ConcurrentQueue<DialogResult> MessageBoxAnswers = new ConcurrentQueue<DialogResult>();

        /// <summary>Answers for file and folder dialogs: the path chosen (Ok), or null for Cancel.</summary>
        public static readonly ConcurrentQueue<string> FileDialogAnswers = new ConcurrentQueue<string>();

        /// <summary>What the user does while a modal dialog is shown (e.g. click its buttons).</summary>
        public static readonly ConcurrentQueue<Action<Dialog>> DialogAnswers = new ConcurrentQueue<Action<Dialog>>();

        /// <summary>What was shown (forms, dialogs, message boxes, file dialogs), one line each as printed.</summary>
        public static readonly ConcurrentQueue<string> Shown = new ConcurrentQueue<string>();

        static readonly ConcurrentDictionary<(Type, string), MethodInfo[]> OnMethods = new ConcurrentDictionary<(Type, string), MethodInfo[]>();

        public override string ID => "Gtk";
        public override bool IsGtk => true;
        public override bool IsDesktop => true;

        public Platform()
        {
            foreach (var type in typeof(Eto.Platform).Assembly.GetExportedTypes())
                if (type.IsInterface && type.IsNested && type.Name.EndsWith("Handler") && !type.ContainsGenericParameters)
                    Add(type, (Func<object>)FactoryMethod.MakeGenericMethod(type).Invoke(null, null));
        }

        // Platform.Find<T>() casts the registered factory to Func<T>, so each one is made for its type.
        static readonly MethodInfo FactoryMethod = typeof(Platform).GetMethod(nameof(Factory), BindingFlags.Static | BindingFlags.NonPublic);

        static Func<T> Factory<T>() where T : class => () => (T)HandlerProxy.Create(typeof(T));

        /// <summary>
        /// Raises a widget's event as the platform would, through its own On… method
        /// (e.g. Raise(drawable, "Paint", args), Raise(grid, "CellDoubleClick", args)).
        /// Returns false when the widget has no such method.
        /// </summary>
        public static bool Raise(Widget widget, string eventName, EventArgs e = null)
        {
            if (widget == null)
                return false;
            var candidates = OnMethods.GetOrAdd((widget.GetType(), eventName), key => key.Item1
                .GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                .Where(m => m.Name == "On" + key.Item2 && m.GetParameters().Length == 1
                    && typeof(EventArgs).IsAssignableFrom(m.GetParameters()[0].ParameterType))
                .ToArray());
            var method = candidates.FirstOrDefault(m => e == null || m.GetParameters()[0].ParameterType.IsInstanceOfType(e));
            if (method == null)
                return false;
            var argType = method.GetParameters()[0].ParameterType;
            e ??= argType == typeof(EventArgs) ? EventArgs.Empty : (EventArgs)Activator.CreateInstance(argType);
            try
            {
                method.Invoke(widget, new object[] { e });
            }
            catch (TargetInvocationException ex) when (ex.InnerException != null)
            {
                ExceptionDispatchInfo.Capture(ex.InnerException).Throw();
            }
            return true;
        }
    }
}
