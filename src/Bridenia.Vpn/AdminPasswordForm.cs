/*
 * Modal password prompt with a caption, a masked text box and OK and Cancel buttons; the caller
 * reads Password after ShowDialog returns OK.
 */
using System.Windows.Forms;

namespace Bridenia.Vpn;

internal sealed class AdminPasswordForm : Form
{
    private readonly TextBox box = new() { UseSystemPasswordChar = true, Width = 280, Anchor = AnchorStyles.Left | AnchorStyles.Right };

    public AdminPasswordForm(string prompt = "Enter the VPN administrator password.")
    {
        Text = "BRIDENIA VPN";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterScreen;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Anchor = AnchorStyles.Right };
        // The right-to-left flow puts the first added control at the right edge, so Cancel sits to
        // the right of OK.
        buttons.Controls.AddRange([cancel, ok]);
        var layout = new TableLayoutPanel { ColumnCount = 1, AutoSize = true, Padding = new Padding(12) };
        layout.Controls.AddRange([new Label { Text = prompt, AutoSize = true }, box, buttons]);
        Controls.Add(layout);
        // Enter and Escape close the dialog with OK and Cancel through the buttons' DialogResult
        // values.
        AcceptButton = ok;
        CancelButton = cancel;
    }

    public string Password => box.Text;
}
