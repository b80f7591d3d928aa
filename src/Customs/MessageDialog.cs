/*
 * Builds a fixed-border, top-most dialog in code that shows a text above two buttons and returns
 * the button that was pressed. The static Show builds a new dialog on each call, runs it modally,
 * and disposes it after it closes.
 */
using System.Drawing;
using System.Windows.Forms;

namespace USB_TOKEN_SIGNER_NET_CORE.Customs
{
    public class MessageDialog : Form
    {
        private MessageDialog(string text, string caption)
        {
            Text = caption;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            StartPosition = FormStartPosition.CenterScreen;
            MinimizeBox = false;
            MaximizeBox = false;
            TopMost = true;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;

            // Giving each button a DialogResult makes a click close the modal dialog and become
            // the value returned by ShowDialog.
            var yes = new Button { Text = "Có", DialogResult = DialogResult.Yes };
            var no = new Button { Text = "Không", DialogResult = DialogResult.No };
            var buttons = new FlowLayoutPanel { AutoSize = true, Anchor = AnchorStyles.Right };
            buttons.Controls.AddRange(new Control[] { yes, no });
            var panel = new FlowLayoutPanel { FlowDirection = FlowDirection.TopDown, AutoSize = true, Padding = new Padding(10) };
            // A maximum width of 400 with a height of 0 wraps the text at 400 pixels and lets the
            // label grow as tall as it needs.
            panel.Controls.Add(new Label { Text = text, AutoSize = true, MaximumSize = new Size(400, 0) });
            panel.Controls.Add(buttons);
            Controls.Add(panel);
            // Enter presses the yes button and Escape presses the no button.
            AcceptButton = yes;
            CancelButton = no;
        }

        public static DialogResult Show(string text, string caption, EnumMessageButton button)
        {
            // A form shown with ShowDialog is hidden when it closes, not disposed, so the using
            // statement releases it.
            using var dialog = new MessageDialog(text, caption);
            return dialog.ShowDialog();
        }
    }
}
