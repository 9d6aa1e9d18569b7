/*
 * Builds a fixed-size dialog in code, with the header as the window title, the text in a label and
 * one OK button. Clicking that button closes a modal dialog with DialogResult.OK.
 */
using System.Drawing;
using System.Windows.Forms;
using TachoShareAgentManager.Localization;

namespace TachoShareAgentManager.AppForms
{
    /// <summary>
    /// Tells how the update went, with one OK button.
    /// </summary>
    public class UpdateAnswerForm : Form
    {
        public UpdateAnswerForm(string header, string text)
        {
            Text = header;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(380, 130);

            // The label is 356 wide: the 380 client width minus a 12 margin on each side. Text
            // that needs more than its 70 height is cut off.
            var textLabel = new Label { Text = text, Location = new Point(12, 12), Size = new Size(356, 70) };
            var okButton = new Button
            {
                Text = Strings.autoupdate_result_ok_button,
                DialogResult = DialogResult.OK,
                Location = new Point(284, 90),
                Size = new Size(84, 28)
            };

            Controls.AddRange(new Control[] { textLabel, okButton });
            // Enter presses OK. No CancelButton is set, so Escape is not tied to any button.
            AcceptButton = okButton;
        }
    }
}
