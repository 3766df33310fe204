/*
 * Builds the About window: an optional logo, the product name and version labels, a read-only
 * license text loaded from an embedded resource, and a Close button. Everything is created in the
 * constructor and added top to bottom to one DynamicLayout, which becomes the dialog content at
 * the end. Resource lookups go through the assembly that defines MainForm.
 */
using System;
using Eto.Drawing;
using Eto.Forms;
using System.Reflection;

namespace Koala;
public class AboutDialog : Dialog<DialogResult>
{
    public AboutDialog()
    {
        Title = "About KOALA";
        MinimumSize = new Size(400, 420);
        ClientSize = new Size(460, 560);
        Resizable = true;
        var layout = new DynamicLayout { Padding = 20, Spacing = new Size(10, 10) };
        try
        {
            // If the logo resource is absent the stream is null and no image is added. Any
            // exception while reading or decoding it is swallowed, so the dialog still opens
            // without a logo.
            using (var stream = typeof(MainForm).Assembly.GetManifestResourceStream("KOALA.Icon.KLogoWin.png"))
            {
                if (stream != null)
                {
                    var imageView = new ImageView
                    {
                        Image = new Bitmap(stream),
                        Height = 64,
                        Width = 64
                    };
                    layout.Add(imageView);
                }
            }
        }
        catch { }
        // Header text
        var assemblyVersion = Assembly.GetExecutingAssembly().GetName().Version;
        string buildVersion = assemblyVersion != null
            ? $"{assemblyVersion.Major}.{assemblyVersion.Minor}.{assemblyVersion.Build}"
            : "1.0.0";
        layout.Add(new Label
        {
            Text = "KOALA",
            Font = new Font(SystemFonts.Bold().Family, 16, FontStyle.Bold),
            TextAlignment = TextAlignment.Center
        });
        layout.Add(new Label
        {
            Text = "K-value Optimization & Advanced Layer Analysis",
            TextAlignment = TextAlignment.Center
        });
        layout.Add(new Label
        {
            Text = "Version " + buildVersion,
            TextAlignment = TextAlignment.Center,
            TextColor = SystemColors.DisabledText,
        });
        layout.Add(new Label
        {
            Text = "Author: Jalvavik Syravel",
            TextAlignment = TextAlignment.Center,

        });

        var licenseText = new TextArea
        {
            ReadOnly = true,
            Wrap = true,
            Visible = true ,
        };
        // Unlike the logo, license failures are shown inside the text area itself: a missing
        // resource gives a not-found message, and an exception gives its message.
        try
        {
            using (var stream = typeof(MainForm).Assembly.GetManifestResourceStream("KOALA.license.txt"))
            {
                if (stream != null)
                {
                    using (var reader = new System.IO.StreamReader(stream))
                    {
                        licenseText.Text = reader.ReadToEnd();
                    }
                }
                else
                {
                    licenseText.Text = "License file not found in resources.";
                }
            }
        }
        catch (Exception ex)
        {
            licenseText.Text = "Error loading license: " + ex.Message;
        }

        // The true flag tells the layout to scale the license area, so it absorbs extra space when
        // the resizable dialog grows.
        layout.Add(licenseText, true);

        var btnClose = new Button { Text = "Close" };
        // Result is never set, so the dialog only needs to be dismissed.
        btnClose.Click += (s, e) => Close();

        var buttonLayout = new TableLayout { Padding = new Eto.Drawing.Padding(0, 10, 0, 0) };
        // The null cells on either side are empty stretching cells that keep the button centred.
        buttonLayout.Rows.Add(new TableRow(null, btnClose, null));

        layout.Add(buttonLayout);

        Content = layout;
    }
}
