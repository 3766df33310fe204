/*
 * Rhino plug-in entry point. The constructor publishes the singleton and registers custom
 * native-library resolution for SkiaSharp and HarfBuzzSharp. OnLoad registers the KOALA panel,
 * using an icon read from an embedded resource.
 */
using Rhino.PlugIns;
using System;
using Rhino.UI;
using Eto.Drawing;
using System.Reflection;
using System.IO;
using Rhino;

namespace KoalaRh
{
    public class KoalaRhPlugin : PlugIn
    {
        public KoalaRhPlugin()
        {
            Instance = this;
            NativeResolver.Register();
        }

        public static KoalaRhPlugin Instance { get; private set; }

        protected override LoadReturnCode OnLoad(ref string errorMessage)
        {
            try
            {
                System.Drawing.Icon icon = null;
                // A missing resource yields a null stream, and the panel is then registered
                // without an icon.
                using (System.IO.Stream stream = System.Reflection.Assembly.GetExecutingAssembly().GetManifestResourceStream("KoalaRh.EmbeddedResources.koala.ico"))
                {
                    if (stream != null)
                    {
                        // .NET 7 natively supports loading System.Drawing.Icon from a stream
                        icon = new System.Drawing.Icon(stream);
                    }
                }
                Rhino.UI.Panels.RegisterPanel(this, typeof(KoalaPanel), "KOALA", icon);
            }
            catch (Exception ex)
            {
                // A failed panel registration is only logged, and the plug-in still completes
                // loading through base.OnLoad.
                RhinoApp.WriteLine("Error loading KoalaRh Panel: " + ex.Message);
            }
            return base.OnLoad(ref errorMessage);
        }
    }
}
