using ComputerSalesApp.Models;
using ComputerSalesApp.Services;

namespace ComputerSalesApp.UI;

/// <summary>
/// Modal sign-in dialog. A successful attempt stores the session and ends with DialogResult.OK.
/// </summary>
internal sealed class LoginForm : Form
{
    private readonly AuthService _authService = new();
    private readonly TextBox _loginBox = new();
    private readonly TextBox _passwordBox = new();
    private readonly Button _loginButton = new();
    private readonly Button _cancelButton = new();

    public UserSession? Session { get; private set; }

    public LoginForm()
    {
        Text = "Вход в систему";
        StartPosition = FormStartPosition.CenterScreen;
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = false;
        MinimizeBox = false;
        ClientSize = new Size(400, 290);
        BackColor = AppTheme.Background;

        Controls.Add(new Label
        {
            Text = "Продажа компьютерной техники",
            Dock = DockStyle.Top,
            Height = 56,
            BackColor = AppTheme.Header,
            ForeColor = Color.White,
            Font = AppTheme.Bold(13F),
            TextAlign = ContentAlignment.MiddleCenter
        });

        AddField("Логин", _loginBox, 76);
        _passwordBox.UseSystemPasswordChar = true;
        AddField("Пароль", _passwordBox, 140);

        _loginButton.Text = "Войти";
        _loginButton.SetBounds(40, 222, 150, 38);
        AppTheme.StylePrimaryButton(_loginButton);
        _loginButton.Click += async (_, _) => await SignInAsync();

        _cancelButton.Text = "Отмена";
        _cancelButton.SetBounds(210, 222, 150, 38);
        // Closes the dialog with Cancel and leaves Session null.
        _cancelButton.DialogResult = DialogResult.Cancel;
        AppTheme.StyleSecondaryButton(_cancelButton);

        Controls.Add(_loginButton);
        Controls.Add(_cancelButton);
        AcceptButton = _loginButton;
        CancelButton = _cancelButton;
    }

    private void AddField(string caption, TextBox box, int top)
    {
        Controls.Add(new Label
        {
            Text = caption,
            Location = new Point(40, top),
            AutoSize = true,
            ForeColor = AppTheme.Text,
            Font = AppTheme.Regular(10F)
        });

        box.SetBounds(40, top + 24, 320, 28);
        box.Font = AppTheme.Regular(10.5F);
        Controls.Add(box);
    }

    private async Task SignInAsync()
    {
        // The login is trimmed but the password is not, so spaces typed in a password count as
        // part of it.
        var login = _loginBox.Text.Trim();
        var password = _passwordBox.Text;
        if (login.Length == 0 || password.Length == 0)
        {
            MessageBox.Show("Введите логин и пароль.", "Вход в систему", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            return;
        }

        // Disabled while the request is pending, so a second click or Enter cannot start another
        // attempt. The finally re-enables it on every path.
        _loginButton.Enabled = false;
        try
        {
            Session = await _authService.AuthenticateAsync(login, password);
            // Session is overwritten on every attempt, so a failed attempt leaves it null and the
            // dialog stays open for another try.
            if (Session is null)
            {
                MessageBox.Show("Неверный логин или пароль, либо пользователь не активен.", "Вход в систему", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }

            // Setting DialogResult closes the modal dialog with OK; Session is non-null at this
            // point.
            DialogResult = DialogResult.OK;
        }
        catch (Exception ex)
        {
            ErrorHandler.Show("Ошибка входа", "Не удалось выполнить вход в систему.", ex);
        }
        finally
        {
            _loginButton.Enabled = true;
        }
    }
}
