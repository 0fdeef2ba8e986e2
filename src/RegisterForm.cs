/*
 * Lays out a fixed-size dialog with the read-only installation ID, a passcode box and Register and
 * Cancel buttons; Enter submits and Escape cancels. When LicenseManager.Register refuses the
 * passcode, Submit shows a red message and the dialog stays open. On acceptance it confirms the
 * registration and sets DialogResult to OK, which closes a modally shown dialog. MainForm then
 * refreshes its status line.
 */
namespace LoanReconciliationPayoffPro;

/// <summary>
/// Shows the installation ID, which a passcode is issued for, and registers the copy with the
/// passcode through LicenseManager.Register.
/// </summary>
public sealed class RegisterForm : Form
{
    private readonly TextBox _passcode = new() { Left = 12, Top = 80, Width = 360 };
    private readonly Label _message = new() { Left = 12, Top = 108, Width = 360, Height = 36, ForeColor = Color.DarkRed };

    public RegisterForm()
    {
        Text = "Register Loan Reconciliation & Payoff Pro";
        ClientSize = new Size(384, 186);
        FormBorderStyle = FormBorderStyle.FixedDialog;
        StartPosition = FormStartPosition.CenterParent;
        MaximizeBox = false;
        MinimizeBox = false;

        var register = new Button { Text = "Register", Left = 216, Top = 150, Width = 75 };
        register.Click += (_, _) => Submit(_passcode.Text);
        // Its DialogResult closes the dialog with Cancel without any click handler.
        var cancel = new Button { Text = "Cancel", Left = 297, Top = 150, Width = 75, DialogResult = DialogResult.Cancel };

        Controls.Add(new Label { Text = "Installation ID", Left = 12, Top = 12, AutoSize = true });
        // Read-only, so the ID can be selected and copied but not changed.
        Controls.Add(new TextBox { Text = LicenseManager.GetInstallationId(), ReadOnly = true, Left = 12, Top = 30, Width = 360 });
        Controls.Add(new Label { Text = "Passcode", Left = 12, Top = 62, AutoSize = true });
        Controls.Add(_passcode);
        Controls.Add(_message);
        Controls.Add(register);
        Controls.Add(cancel);
        AcceptButton = register;
        CancelButton = cancel;
        ActiveControl = _passcode;
    }

    internal string MessageText => _message.Text;

    internal void Submit(string passcode)
    {
        if (!LicenseManager.Register(passcode))
        {
            _message.Text = "That passcode is not valid for this installation ID. The copy stays in evaluation.";
            return;
        }

        MessageBox.Show(this, "This copy of Loan Reconciliation & Payoff Pro is registered.", Text);
        DialogResult = DialogResult.OK;
    }
}
