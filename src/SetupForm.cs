/*
 * Shows a fixed-size dialog while a setup job runs on a worker thread, displays each step text and
 * fraction the job reports, and returns the job's Result once it finishes. Closing the window, or
 * pressing Cancel, only cancels the job's token. The window actually closes after the job has
 * returned and its result has been stored.
 */
using System;
using System.Drawing;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Velvitra.Setup
{
    /// <summary>セットアップの窓：手順の文、進み具合、取り消し。</summary>
    sealed class SetupForm : Form
    {
        private readonly Label step = new Label { Location = new Point(12, 12), Size = new Size(360, 20), Text = "Starting" };
        /// <summary>
        /// Progress is scaled to 0..1000, so a reported fraction of 0.25 shows as 250.
        /// </summary>
        private readonly ProgressBar bar = new ProgressBar { Location = new Point(12, 40), Size = new Size(360, 20), Maximum = 1000 };
        private readonly Button cancelButton = new Button { Location = new Point(297, 72), Size = new Size(75, 25), Text = "Cancel" };
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();
        private Result result;

        private SetupForm(bool cancellable, Func<Action<string, double>, CancellationToken, Result> job)
        {
            Text = Config.ProductName + " Setup";
            // The taller client area leaves room for the Cancel button at y 72; without it the
            // window ends just below the bar.
            ClientSize = new Size(384, cancellable ? 108 : 72);
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            Controls.Add(step);
            Controls.Add(bar);
            if (cancellable) Controls.Add(cancelButton);
            // Cancel goes through Close, so it reaches OnFormClosing and cancels the token there.
            cancelButton.Click += (s, e) => Close();
            // The job runs off the UI thread; each report is shown on it.
            Shown += async (s, e) =>
            {
                // Invoke blocks the worker until the label and bar are updated on the UI thread;
                // the await resumes on the UI thread, which is where result is set.
                result = await Task.Run(() => job((text, fraction) => Invoke((Action)(() =>
                {
                    step.Text = text;
                    // The fraction is clamped first, so 1.4 becomes 1000 and -0.1 becomes 0 rather
                    // than throwing out of range.
                    bar.Value = (int)(Math.Max(0, Math.Min(1, fraction)) * bar.Maximum);
                })), cancel.Token));
                Close();
            };
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // Closing (or Cancel) while the job runs cancels its token; the window stays until the
            // job returns.
            if (result == null) { e.Cancel = true; cancel.Cancel(); cancelButton.Enabled = false; }
            base.OnFormClosing(e);
        }

        /// <summary>Shows the window while the job runs and hands back the job's result.</summary>
        public static Result Run(bool cancellable, Func<Action<string, double>, CancellationToken, Result> job)
        {
            using (SetupForm form = new SetupForm(cancellable, job))
            {
                // Application.Run blocks until the form has closed, which happens only after
                // result is set, so the next line reads the finished job's value before the form
                // is disposed.
                Application.Run(form);
                return form.result;
            }
        }
    }
}
