using System;
using System.Drawing;
using System.Windows.Forms;

namespace Midarix.Authenticode
{
    /// <summary>
    /// A message that closes itself after the given time, or earlier with its OK button.
    /// </summary>
    public static class AutoClosingMessageBox
    {
        public static void Show(string text, string caption, int milliseconds)
        {
            using (Form form = new Form())
            using (Label label = new Label())
            using (Button okButton = new Button())
            using (Timer timer = new Timer())
            {
                label.AutoSize = true;
                label.Location = new Point(12, 12);
                label.MaximumSize = new Size(480, 0);
                label.Text = text;
                okButton.DialogResult = DialogResult.OK;
                okButton.Size = new Size(100, 28);
                okButton.Text = "&OK";
                form.AcceptButton = okButton;
                form.AutoSize = true;
                form.AutoSizeMode = AutoSizeMode.GrowAndShrink;
                form.Controls.Add(label);
                form.Controls.Add(okButton);
                form.FormBorderStyle = FormBorderStyle.FixedDialog;
                form.MaximizeBox = false;
                form.MinimizeBox = false;
                form.Padding = new Padding(12);
                form.StartPosition = FormStartPosition.CenterScreen;
                form.Text = caption;
                okButton.Location = new Point(12, label.Bottom + 12);
                timer.Interval = milliseconds;
                timer.Tick += (sender, e) => { timer.Stop(); form.Close(); };
                timer.Start();
                form.ShowDialog();
            }
        }
    }
}
