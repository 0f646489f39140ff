using System;
using System.Drawing;
using System.Windows.Forms;

namespace Ixledor.GenerateLogs
{
    /**
     * A small window that tells which step of the log file is being made and how far it has got.
     * generateLogFile calls it on a thread with no message loop, so each change repaints at once.
    */
    public class ProgressBox : Form
    {
        private Label messageLabel = new Label();
        private ProgressBar progressBar = new ProgressBar();

        public ProgressBox(String message)
        {
            Text = "Ixledor";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            ControlBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(360, 80);

            messageLabel.SetBounds(12, 12, 336, 20);
            messageLabel.Text = message;
            progressBar.SetBounds(12, 40, 336, 24);
            progressBar.Minimum = 0;
            progressBar.Maximum = 100;

            Controls.Add(messageLabel);
            Controls.Add(progressBar);
        }

        public void SetMessage(String message)
        {
            messageLabel.Text = message;
            Refresh();
        }

        public void SetProgress(int percent)
        {
            progressBar.Value = percent;
            Refresh();
        }
    }
}
