/*
 * Shows the machine's hardware ID and the current license status in a resizable dialog, and lets
 * the user import a license file. The constructor builds the controls, fills them through
 * UpdateInfo, then lays them out top to bottom, with the information area taking any extra height.
 * Importing copies the chosen file over the default license path, asks LicenseCheck to reload it
 * and then refreshes the same labels from what LicenseCheck reports. The Close button returns
 * DialogResult.Ok.
 */
using System;
using System.IO;
using Eto.Drawing;
using Eto.Forms;
using KoalaSolver;

namespace Koala
{
    public class LicenseDialog : Dialog<DialogResult>
    {
        /// <summary>
        /// The status label and info area are fields because UpdateInfo rewrites them after an
        /// import.
        /// </summary>
        private Label _lblStatus;
        private TextBox _txtHardwareId;
        private TextArea _txtAdditionalInfo;

        public LicenseDialog()
        {
            Title = "License Status";
            MinimumSize = new Size(500, 400);
            ClientSize = new Size(500, 450);
            Resizable = true;

            // Main Layout
            var layout = new DynamicLayout { Padding = new Padding(20), Spacing = new Size(10, 10) };

            // Header
            var headerLabel = new Label 
            { 
                Text = "Product License", 
                Font = SystemFonts.Bold(14)
            };

            // Hardware ID
            var lblHardwareInfo = new Label { Text = "Hardware ID:" };
            // The hardware ID is read once, when the dialog is built, and is shown read-only so
            // the user can select and copy it.
            _txtHardwareId = new TextBox 
            { 
                Text = LicenseCheck.GetHardwareID(), 
                ReadOnly = true,
                ToolTip = "Copy this ID to provided to the vendor for a license."
            };

            // Status
            var lblStatusTitle = new Label { Text = "Current Status:" };
            _lblStatus = new Label { Font = SystemFonts.Bold() };

            // Additional Info
            var lblAdditionalInfo = new Label { Text = "Additional Information:" };
            _txtAdditionalInfo = new TextArea { ReadOnly = true, Height = 100 };

            // Buttons
            var btnImport = new Button { Text = "Import License...", Height = 30 };
            btnImport.Click += ImportLicense_Click;

            var btnClose = new Button { Text = "Close", Height = 30 };
            // The Close button reports Ok whatever the license state is.
            btnClose.Click += (s, e) => Close(DialogResult.Ok);

            // This runs before the layout is assembled, so the status and info controls already
            // hold text when first shown.
            UpdateInfo();

            layout.BeginVertical();
            layout.Add(headerLabel);
            layout.Add(new Panel { Height = 10 });
            layout.Add(lblHardwareInfo);
            layout.Add(_txtHardwareId);
            layout.Add(new Panel { Height = 10 });
            layout.Add(lblStatusTitle);
            layout.Add(_lblStatus);
            layout.Add(new Panel { Height = 10 });
            layout.Add(lblAdditionalInfo);
            // yscale lets the information area absorb extra height when the dialog is resized.
            layout.Add(_txtAdditionalInfo, yscale: true); // Expand
            layout.Add(new Panel { Height = 20 });
            
            // Both buttons scale horizontally with an empty cell between them, which keeps Import
            // on the left and Close on the right.
            var buttons = new TableLayout 
            { 
                Spacing = new Size(10,0),
                Rows = { new TableRow(new TableCell(btnImport, true), null, new TableCell(btnClose, true)) }
            };
            layout.Add(buttons, yscale: false);
            layout.EndVertical();

            Content = layout;
        }

        private void UpdateInfo()
        {
            _lblStatus.Text = LicenseCheck.GetLicenseStatus();
            var info = LicenseCheck.GetAdditionalLicenseInfo();
            // Each entry becomes one "key: value" line; an empty collection shows a fixed message
            // instead.
            if (info.Count > 0)
            {
                var sb = new System.Text.StringBuilder();
                foreach (var kvp in info)
                {
                    sb.AppendLine($"{kvp.Key}: {kvp.Value}");
                }
                _txtAdditionalInfo.Text = sb.ToString();
            }
            else
            {
                _txtAdditionalInfo.Text = "No additional information found.";
            }
        }

        private void ImportLicense_Click(object? sender, EventArgs e)
        {
            var dialog = new OpenFileDialog
            {
                Title = "Select License File",
                Filters = { new FileFilter("License Files", ".license"), new FileFilter("All Files", ".*") }
            };

            // Cancelling the file picker leaves everything unchanged.
            if (dialog.ShowDialog(this) == DialogResult.Ok)
            {
                try
                {
                    string sourcePath = dialog.FileName!;
                    string targetPath = LicenseCheck.DefaultLicensePath;
                    string dir = Path.GetDirectoryName(targetPath)!;

                    // The license directory is created when it does not exist yet, so the copy has
                    // somewhere to go.
                    if (!Directory.Exists(dir)) Directory.CreateDirectory(dir);

                    // Overwrite is true, so any existing file at the default path is replaced by
                    // the chosen one, even if the new file then fails validation.
                    File.Copy(sourcePath, targetPath, true);

                    // Reload
                    LicenseCheck.LoadLicense(targetPath);

                    // Validity is checked after the reload, so it reflects the file just copied.
                    if (LicenseCheck.IsValidLicenseAvailable())
                    {
                        MessageBox.Show("License imported successfully!", "Success", MessageBoxType.Information);
                        UpdateInfo();
                        
                        // Reconfirm in console log
                        Console.WriteLine($"License file loaded: {targetPath}");
                        // This is logged after UpdateInfo, so the status text is the refreshed
                        // one.
                        Console.WriteLine($"Status: {_lblStatus.Text}");
                    }
                    else
                    {
                        MessageBox.Show("License file imported, but it appears invalid or expired.", "License Error", MessageBoxType.Warning);
                        // The labels are refreshed on this path too, so the dialog shows the
                        // status LicenseCheck now reports for the imported file.
                        UpdateInfo();
                    }
                }
                catch (Exception ex)
                {
                    // Any exception from creating the directory, copying or loading lands here,
                    // and the labels are then not refreshed.
                    MessageBox.Show($"Failed to import license: {ex.Message}", "Error", MessageBoxType.Error);
                }
            }
        }
    }
}
