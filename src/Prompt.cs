/*
 * Shows a small modal dialog with one text box and returns what was typed. If the dialog is closed
 * any way other than through the OK button, it returns an empty string.
 */
using System.Drawing;
using System.Windows.Forms;

namespace ZkSyncAgent
{
    public static class Prompt
    {
        public static string ShowDialog(string text, string caption, string defaultValue = "")
        {
            using var prompt = new Form() 
            { 
                Width = 400, 
                Height = 180, 
                FormBorderStyle = FormBorderStyle.FixedDialog, 
                Text = caption, 
                StartPosition = FormStartPosition.CenterScreen,
                MaximizeBox = false,
                MinimizeBox = false
            };
            
            var label = new Label() { Left = 20, Top = 20, Text = text, AutoSize = true };
            var textBox = new TextBox() { Left = 20, Top = 50, Width = 340, Text = defaultValue };
            // Setting DialogResult on the button makes a click end ShowDialog with OK, which is
            // the value checked on return.
            var confirmation = new Button() { Text = "Ok", Left = 240, Width = 100, Top = 90, DialogResult = DialogResult.OK, BackColor = Color.LightSkyBlue };
            
            confirmation.Click += (sender, e) => { prompt.Close(); };
            
            prompt.Controls.Add(textBox);
            prompt.Controls.Add(confirmation);
            prompt.Controls.Add(label);
            // AcceptButton makes the Enter key act like a click on OK.
            prompt.AcceptButton = confirmation;

            // A cancelled dialog and an empty entry both yield an empty string, so callers cannot
            // tell them apart. The dialog is disposed once the answer has been read.
            return prompt.ShowDialog() == DialogResult.OK ? textBox.Text : "";
        }
    }
}
