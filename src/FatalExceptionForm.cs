/*
 * Shows exception details in a read-only scrollable text box filling the window above a close
 * button; DetailMessage reads and writes the box's text.
 */
namespace mireRa;

/// <summary>
/// エラーダイアログ: shows the details of an unhandled exception until it is closed.
/// </summary>
public class FatalExceptionForm : Form
{
    private readonly TextBox detailTextBox = new()
    {
        Multiline = true,
        ReadOnly = true,
        ScrollBars = ScrollBars.Both,
        Dock = DockStyle.Fill,
    };

    public string DetailMessage
    {
        get { return detailTextBox.Text; }
        set { detailTextBox.Text = value; }
    }

    public FatalExceptionForm()
    {
        var closeButton = new Button { Text = "閉じる", Dock = DockStyle.Bottom, DialogResult = DialogResult.OK };

        Text = "エラー";
        ClientSize = new System.Drawing.Size(640, 400);
        // Added before the bottom-docked button, so the box fills only what the button leaves.
        Controls.Add(detailTextBox);
        Controls.Add(closeButton);
        AcceptButton = closeButton;
    }
}
