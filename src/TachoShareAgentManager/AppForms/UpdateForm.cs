using System.Drawing;
using System.Windows.Forms;
using TachoShareAgentManager.Localization;

namespace TachoShareAgentManager.AppForms
{
    /// <summary>
    /// Offers a new version: Download closes with OK, Skip with Cancel. A mandatory update offers
    /// neither Skip nor the check box that stops reminders about this version.
    /// </summary>
    public class UpdateForm : Form
    {
        private readonly CheckBox ignoreCheckBox;

        public UpdateForm(string header, string message, bool mandatory, string version)
        {
            Text = header;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ClientSize = new Size(420, 170);

            var messageLabel = new Label { Text = message, Location = new Point(12, 12), Size = new Size(396, 80) };
            ignoreCheckBox = new CheckBox
            {
                Text = string.Format(Strings.autoupdate_popup_checkbox, version),
                Location = new Point(12, 96),
                Size = new Size(396, 24),
                Visible = !mandatory
            };
            var downloadButton = new Button
            {
                Text = Strings.autoupdate_popup_download_button,
                DialogResult = DialogResult.OK,
                Location = new Point(228, 130),
                Size = new Size(90, 28)
            };
            var skipButton = new Button
            {
                Text = Strings.autoupdate_popup_skip_button,
                DialogResult = DialogResult.Cancel,
                Location = new Point(324, 130),
                Size = new Size(84, 28),
                Visible = !mandatory
            };

            Controls.AddRange(new Control[] { messageLabel, ignoreCheckBox, downloadButton, skipButton });
            AcceptButton = downloadButton;
            if (!mandatory)
            {
                CancelButton = skipButton;
            }
        }

        /// <summary>
        /// True when the user asked not to be reminded about this version.
        /// </summary>
        public bool IsTheUpdateIgnored()
        {
            return ignoreCheckBox.Checked;
        }
    }
}
