using System.Drawing;
using System.Windows.Forms;

namespace BelteTra
{
    // A form to display information about disk performance settings
    public class PerformanceInfoForm : Form
    {
        /// <summary>
        /// Read-only window explaining quick removal versus better performance.
        /// </summary>
        public PerformanceInfoForm()
        {
            // The RTF text must keep its braces balanced, because the Rtf setter throws on text it
            // cannot parse.
            InitializeRichTextBox();
        }

        // Method to initialize and configure the RichTextBox control
        private void InitializeRichTextBox()
        {
            // Create a new RichTextBox control
            var richTextBox = new RichTextBox
            {
                Dock = DockStyle.Fill,
                ReadOnly = true,
                Size = new Size(400, 100),
                Name = "Disk Performance Settins"
            };

            // Text in RTF format.
            richTextBox.Rtf = @"{\rtf1\ansi\deff0
            The two disk performance settings — {\b Quick Removal}  and {\b Better Performance} — represent different ways your computer manages external disk drives, with a trade-off between convenience and speed.\par\par
            {\b Quick Removal} prioritizes convenience and safety over speed, allowing for easy removal of the drive without extra steps.\par\par
            {\b Better Performance} enhances a disk's speed but requires careful disconnection through the system's {\b Safely Remove Hardware} feature to avoid potential data issues.
        }";

            // Add the RichTextBox to the form's controls
            Controls.Add(richTextBox);

            // Disable the maximize and minimize buttons
            MaximizeBox = false;
            // With both boxes off, only the close button stays in the title bar.
            MinimizeBox = false;
        }
    }
}
