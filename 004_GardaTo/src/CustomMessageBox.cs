/*
 * Builds a modal, fixed-size dialog with a text label and one or two buttons labelled by the
 * caller, and returns the DialogResult of whichever button closed it. ShowCustomMessageBox is the
 * only way in: it constructs the form, runs ShowDialog and disposes the form when it returns.
 */
using System.Drawing;
using System.Windows.Forms;

namespace GardaTo
{
    /// <summary>
    /// A message box with the caller's button texts: the first button answers OK (OneButton) or
    /// Yes (TwoButton), the second No.
    /// </summary>
    public class CustomMessageBox : Form
    {
        public enum Type
        {
            OneButton,
            TwoButton
        }

        /// <summary>
        /// buttons needs at least one text for OneButton and two for TwoButton, or the constructor
        /// throws IndexOutOfRangeException; any further texts are ignored.
        /// </summary>
        public static DialogResult ShowCustomMessageBox(string text, string caption, Type type, params string[] buttons)
        {
            using (var box = new CustomMessageBox(text, caption, type, buttons))
            {
                return box.ShowDialog();
            }
        }

        private CustomMessageBox(string text, string caption, Type type, string[] buttons)
        {
            Text = caption;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            ClientSize = new Size(360, 120);

            Controls.Add(new Label { Text = text, Bounds = new Rectangle(12, 12, 336, 60) });
            // A single button sits at x 208, where the second button goes in the two-button
            // layout. With two buttons the first moves to x 60 and ends at 200, leaving an 8-pixel
            // gap.
            var first = new Button { Text = buttons[0], DialogResult = type == Type.OneButton ? DialogResult.OK : DialogResult.Yes, Bounds = new Rectangle(type == Type.OneButton ? 208 : 60, 82, 140, 26) };
            Controls.Add(first);
            AcceptButton = first;
            if (type == Type.TwoButton)
            {
                var second = new Button { Text = buttons[1], DialogResult = DialogResult.No, Bounds = new Rectangle(208, 82, 140, 26) };
                Controls.Add(second);
                // Escape answers No here, while the title bar's close box gives Cancel in either
                // layout.
                CancelButton = second;
            }
        }
    }
}
