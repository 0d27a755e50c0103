// A one-line text prompt. WinForms has none of its own.

using System.Drawing;
using System.Windows.Forms;

namespace Norbevio.Windows;

/// <summary>
/// Builds a new modal dialog on each call and disposes it on return, so nothing carries over
/// between calls.
/// </summary>
internal static class Prompt
{
    /// <summary>Returns the text, or null if the user cancelled.</summary>
    public static string? Ask(IWin32Window owner, string message, string initial)
    {
        using var form = new Form
        {
            Text = "Brown Bible Study",
            FormBorderStyle = FormBorderStyle.FixedDialog,
            StartPosition = FormStartPosition.CenterParent,
            MinimizeBox = false, MaximizeBox = false, ShowInTaskbar = false,
            AutoSize = true, AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(12),
        };

        var panel = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill };
        // A maximum width of 420 with height 0 makes a long message wrap onto more lines. The
        // auto-sizing form then grows taller rather than wider.
        var label = new Label { Text = message, AutoSize = true, MaximumSize = new Size(420, 0) };
        var text = new TextBox { Text = initial, Width = 420 };
        var buttons = new FlowLayoutPanel { FlowDirection = FlowDirection.RightToLeft, AutoSize = true, Dock = DockStyle.Fill };
        var ok = new Button { Text = "OK", DialogResult = DialogResult.OK };
        var cancel = new Button { Text = "Cancel", DialogResult = DialogResult.Cancel };
        // With right-to-left flow the first control added sits at the right edge, so Cancel is
        // rightmost and OK is to its left.
        buttons.Controls.AddRange(new Control[] { cancel, ok });
        panel.Controls.AddRange(new Control[] { label, text, buttons });
        form.Controls.Add(panel);
        // Enter presses OK and Escape presses Cancel.
        form.AcceptButton = ok;
        form.CancelButton = cancel;

        // Any close other than OK, including the title-bar close box, returns null, even if the
        // user typed text.
        return form.ShowDialog(owner) == DialogResult.OK ? text.Text : null;
    }
}
