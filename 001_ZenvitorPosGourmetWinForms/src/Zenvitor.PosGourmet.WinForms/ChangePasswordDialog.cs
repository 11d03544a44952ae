/*
 * Lets a user set or change their ERP login password. Without an initial reason, the dialog asks
 * for the current password. With a reason, it hides that field, shows guidance, and uses the
 * credential passed in as the existing password. Save checks that the two new entries match, then
 * calls the authenticator. Any exception, including a mismatch, is shown as a warning and leaves
 * the dialog open. Success sets DialogResult to OK, which closes the dialog.
 */
using Zenvitor.PosGourmet.Infrastructure;

namespace Zenvitor.PosGourmet.WinForms;

internal sealed class ChangePasswordDialog : Form
{
    private readonly AccessErpUserAuthenticator _authenticator;
    private readonly ErpLoginUser _user;
    private readonly ErpInitialPasswordReason? _initialReason;
    /// <summary>
    /// When an initial reason is given, this value replaces the typed current password. It defaults
    /// to an empty string.
    /// </summary>
    private readonly string _initialCredential;
    /// <summary>
    /// This box is placed on the form only in change mode, when no initial reason was given.
    /// </summary>
    private readonly TextBox _current = PasswordBox("Palavra-passe actual");
    private readonly TextBox _newPassword = PasswordBox("Nova palavra-passe");
    private readonly TextBox _confirmation = PasswordBox("Confirmar nova palavra-passe");

    public ChangePasswordDialog(AccessErpUserAuthenticator authenticator, ErpLoginUser user,
        ErpInitialPasswordReason? initialReason = null, string initialCredential = "")
    {
        _authenticator = authenticator;
        _user = user;
        _initialReason = initialReason;
        _initialCredential = initialCredential;
        Text = initialReason.HasValue ? "Definir palavra-passe" : "Alterar palavra-passe";
        FormBorderStyle = FormBorderStyle.None;
        StartPosition = FormStartPosition.CenterParent;
        Width = 650;
        Height = 470;
        BackColor = Theme.Surface;
        Font = new Font("Segoe UI", 10);
        KeyPreview = true;
        BuildLayout();
        KeyDown += (_, e) => { if (e.KeyCode == Keys.Escape) Close(); };
    }

    private void BuildLayout()
    {
        var header = new Panel { Dock = DockStyle.Top, Height = 72, BackColor = Theme.Navy, Padding = new Padding(24, 0, 0, 0) };
        header.Controls.Add(new Label
        {
            Dock = DockStyle.Fill,
            Text = _initialReason.HasValue ? "DEFINIR PALAVRA-PASSE" : "ALTERAR PALAVRA-PASSE",
            TextAlign = ContentAlignment.MiddleLeft,
            ForeColor = Color.White,
            Font = new Font("Segoe UI", 16, FontStyle.Bold)
        });
        var close = Theme.Button("FECHAR", Theme.Red, 72);
        close.Dock = DockStyle.Right;
        close.Width = 112;
        close.Click += (_, _) => Close();
        header.Controls.Add(close);

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            Padding = new Padding(30, 22, 30, 18),
            ColumnCount = 1,
            RowCount = 5,
            BackColor = Theme.Surface
        };
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 54));
        // The rows hold the user line, the current password or guidance, the new password, the
        // confirmation, and the save button.
        for (var index = 0; index < 3; index++) layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 68));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        layout.Controls.Add(Theme.Label($"{_user.DisplayName}  •  {_user.LoginName}", 13, FontStyle.Bold), 0, 0);
        if (_initialReason.HasValue)
        {
            // MissingPassword gets the text about having no password yet. Every other reason gets
            // the text saying the initial password was validated.
            var guidance = Theme.Label(_initialReason.Value == ErpInitialPasswordReason.MissingPassword
                    ? "Esta conta ainda não tem palavra-passe. Defina-a sem introduzir uma palavra-passe anterior."
                    : "A palavra-passe inicial foi validada. Defina agora a sua palavra-passe pessoal.",
                10, color: Theme.Muted);
            guidance.AutoSize = false;
            guidance.Dock = DockStyle.Fill;
            guidance.TextAlign = ContentAlignment.MiddleLeft;
            layout.Controls.Add(guidance, 0, 1);
        }
        else layout.Controls.Add(_current, 0, 1);
        layout.Controls.Add(_newPassword, 0, 2);
        layout.Controls.Add(_confirmation, 0, 3);
        var save = Theme.Button(_initialReason.HasValue ? "DEFINIR PALAVRA-PASSE" : "ALTERAR PALAVRA-PASSE",
            Theme.Orange, 64);
        save.Dock = DockStyle.Bottom;
        save.Click += (_, _) => Save();
        layout.Controls.Add(save, 0, 4);
        // With the save button as AcceptButton, pressing Enter runs Save.
        AcceptButton = save;
        Controls.Add(layout);
        Controls.Add(header);
    }

    private void Save()
    {
        try
        {
            // The comparison is exact. A mismatch is thrown so it goes through the same warning
            // path, and the authenticator is never called.
            if (_newPassword.Text != _confirmation.Text)
                throw new InvalidOperationException("A confirmação da nova palavra-passe não coincide.");
            // For example, with MissingPassword and the default credential, an empty string is
            // sent as the existing password.
            var existingPassword = _initialReason.HasValue ? _initialCredential : _current.Text;
            _authenticator.ChangePassword(_user.LoginName, existingPassword, _newPassword.Text, _initialReason);
            PosMessageBox.Show(this, "Palavra-passe alterada com sucesso.", "Utilizador", MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Setting DialogResult on a modal form closes it.
            DialogResult = DialogResult.OK;
        }
        catch (Exception exception)
        {
            PosMessageBox.Show(this, exception.Message, "Alterar palavra-passe", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        }
        finally
        {
            // All three boxes are cleared after every attempt, so the user has to retype
            // everything after an error. Focus moves to the first field actually shown, since
            // _current is absent in set mode.
            _current.Clear(); _newPassword.Clear(); _confirmation.Clear();
            if (_initialReason.HasValue) _newPassword.Focus(); else _current.Focus();
        }
    }

    /// <summary>
    /// Builds a masked text box whose placeholder stands in for a field label.
    /// </summary>
    private static TextBox PasswordBox(string placeholder) => new()
    {
        Dock = DockStyle.Fill,
        Font = new Font("Segoe UI", 15),
        UseSystemPasswordChar = true,
        PlaceholderText = placeholder,
        Margin = new Padding(0, 6, 0, 6)
    };
}
