/*
 * Shows a fixed-size dialog with the install folder and a button that starts the support zip.
 * Clicking the button asks where to save the zip, then passes that path and the folder to
 * Program.generateLogFile. The boolean it returns decides whether Program.ShowMessage or
 * Program.ShowError reports the outcome. The constructor also stores the window in
 * Program.mainForm, so the most recently constructed report replaces any earlier one there.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

using log4net;

using Ixledor.ServiceComms;

namespace Ixledor.GenerateLogs
{
    /**
     * The error-report window: it shows the install folder and builds the support zip from it.
    */
    public class ErrorReport : Form
    {
        static readonly ILog log = LogManager.GetLogger(typeof(ErrorReport));

        private String installDirectory;

        public ErrorReport(String _installDirectory)
        {
            installDirectory = _installDirectory;
            // Assigned before any control is built, so Program.mainForm points at this instance
            // even though it is not yet shown; the report-window test checks this after Show.
            Program.mainForm = this;

            Text = "Ixledor: Error Report";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            ClientSize = new Size(420, 110);

            Label folderLabel = new Label();
            folderLabel.SetBounds(12, 12, 396, 40);
            folderLabel.Text = "Install folder: " + installDirectory;

            Button createButton = new Button();
            createButton.SetBounds(12, 64, 180, 30);
            createButton.Text = "Create error report...";
            createButton.Click += new EventHandler(createButton_Click);

            Controls.Add(folderLabel);
            Controls.Add(createButton);
        }

        private void createButton_Click(object sender, EventArgs e)
        {
            SaveFileDialog logSaveFileDialog = new SaveFileDialog();
            logSaveFileDialog.DefaultExt = "zip";
            logSaveFileDialog.Filter = "Zip file (*.zip)|*.zip";
            // The suggested name carries the Windows user name, so a user "jo" is offered
            // IxledorLogs_jo.zip.
            logSaveFileDialog.FileName = "IxledorLogs_" + Environment.UserName + ".zip";

            // Cancel or closing the dialog leaves without building anything and without any
            // message.
            if (logSaveFileDialog.ShowDialog(this) != DialogResult.OK)
            {
                return;
            }
            // generateLogFile reports failure as false rather than by throwing, as when the chosen
            // folder does not exist, so the else branch is the only error path here.
            if (Program.generateLogFile(logSaveFileDialog.FileName, installDirectory))
            {
                Program.ShowMessage(log, "Zip file for support created successfully at:\n" + logSaveFileDialog.FileName, "Log File Created");
            }
            else
            {
                Program.ShowError(new Errors { errorText = "Could not generate log file.", errorCode = 0xCF10C002 }, "Log file not generated", log);
            }
        }
    }
}
