/*
 * Shows the licence text in a read-only box that takes no focus, above two buttons. The caller
 * learns the choice from the dialog result: OK for Agree, and Cancel for Decline, Escape or the
 * close box.
 */
using System.Drawing;
using System.Windows.Forms;

namespace GardaTo
{
    /// <summary>
    /// The licence agreement: Agree records AgreedToLicense; Decline leaves it false.
    /// </summary>
    public class LicenseForm : Form
    {
        public LicenseForm()
        {
            Text = Strings.LicenseTitle;
            Icon = Properties.Resources.SelbeLio;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = false;
            ClientSize = new Size(420, 230);

            var text = new TextBox { Multiline = true, ReadOnly = true, TabStop = false, Text = Strings.LicenseText, Bounds = new Rectangle(10, 10, 400, 170) };
            var agree = new Button { Name = "AgreeButton", Text = Strings.AgreeButtonText, Bounds = new Rectangle(224, 192, 90, 26) };
            var decline = new Button { Name = "DeclineButton", Text = Strings.DeclineButtonText, DialogResult = DialogResult.Cancel, Bounds = new Rectangle(320, 192, 90, 26) };
            agree.Click += (s, e) =>
            {
                Properties.Settings.Default.AgreedToLicense = true;
                // Save runs before DialogResult is set, because setting it on a modal form closes
                // the form. The agreement is stored even if the caller ignores the result.
                Properties.Settings.Default.Save();
                DialogResult = DialogResult.OK;
            };
            Controls.AddRange(new Control[] { text, agree, decline });
            CancelButton = decline;
        }
    }
}
