/*
 * A fixed-size dialog with a list box of status lines and a progress bar, fed by the caller
 * through AddMessage, ClearMessages and SetProgress. Locking works through the FormClosing
 * handler, so it blocks the title bar's close box and calls to Close as well as Done.
 */
using System.Drawing;
using System.Windows.Forms;

namespace GardaTo
{
    /// <summary>
    /// Shows an update's messages and progress; Done closes it while it is not Locked.
    /// </summary>
    public class ProgressDialog : Form
    {
        private readonly ListBox _Messages = new ListBox { Bounds = new Rectangle(10, 10, 400, 150) };
        private readonly ProgressBar _Progress = new ProgressBar { Bounds = new Rectangle(10, 168, 400, 20) };
        private readonly Button _Done = new Button { Bounds = new Rectangle(320, 198, 90, 26) };
        private bool _Locked;

        public ProgressDialog(string title, string doneButtonText)
        {
            Text = title;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = ShowInTaskbar = false;
            ClientSize = new Size(420, 234);
            _Done.Text = doneButtonText;
            _Done.Click += (s, e) => Close();
            Controls.AddRange(new Control[] { _Messages, _Progress, _Done });
            // The handler reads _Locked each time the form tries to close, so changes to Locked
            // take effect without subscribing again.
            FormClosing += (s, e) => e.Cancel = _Locked;
        }

        /// <summary>
        /// While locked, Done is disabled and the dialog does not close.
        /// </summary>
        public bool Locked
        {
            get { return _Locked; }
            set
            {
                _Locked = value;
                _Done.Enabled = !value;
            }
        }

        public void AddMessage(string message)
        {
            // Trailing whitespace, such as a line ending, is trimmed before the line is added;
            // setting TopIndex then scrolls so the newest line stays visible.
            _Messages.Items.Add(message.TrimEnd());
            _Messages.TopIndex = _Messages.Items.Count - 1;
        }

        public void ClearMessages()
        {
            _Messages.Items.Clear();
        }

        public void SetProgress(int percent)
        {
            // ProgressBar throws ArgumentOutOfRangeException for values outside its default 0–100
            // range, so the value is clamped: 130 shows as 100 and -5 as 0.
            _Progress.Value = System.Math.Max(0, System.Math.Min(100, percent));
        }
    }
}
