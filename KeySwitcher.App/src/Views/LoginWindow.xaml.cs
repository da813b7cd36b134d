using System.Windows;
using System.Windows.Controls;
using KeySwitcher.App.Theming;
using KeySwitcher.Core.Logging;
using KeySwitcher.Core.Services;

namespace KeySwitcher.App.Views;

public partial class LoginWindow : Window
{
    private readonly AppServices _services;
    private string _cloudHint;
    private bool _registerMode;

    public LoginWindow(AppServices services)
    {
        InitializeComponent();
        ThemeManager.ApplyChrome(this);
        _services = services;
        // The hint is cached because ApplyMode and ShowError replace HintText, and it must be
        // restored when the user goes back to sign-in mode.
        _cloudHint = BuildCloudHint();
        HintText.Text = _cloudHint;
        LoginBox.Text = services.Settings.LastLogin ?? string.Empty;

        Loaded += (_, _) =>
        {
            // The checkbox and focus are set in Loaded, because Focus has no effect before the
            // window is shown.
            RememberBox.IsChecked = services.Settings.RememberLogin;
            if (string.IsNullOrEmpty(LoginBox.Text))
            {
                LoginBox.Focus();
            }
            else
            {
                PasswordBox.Focus();
            }
        };
    }

    private void ModeToggle_Click(object sender, RoutedEventArgs e)
    {
        // Only entering register mode is blocked without cloud keys; leaving it is always allowed.
        if (!_registerMode && !_services.S3.Options.IsConfigured)
        {
            ShowError("Регистрация недоступна: не заданы Access key и Secret key MinIO. " +
                      "Нажмите «Настроить MinIO…», введите ключи и сохраните настройки.");
            return;
        }
        _registerMode = !_registerMode;
        ApplyMode();
    }

    private void ApplyMode()
    {
        Title = _registerMode ? "KeySwitcher — Регистрация" : "KeySwitcher — Вход";
        HeaderSubtitle.Text = _registerMode
            ? "Создание нового профиля в облаке MinIO"
            : "Автозамена шорткатов на фразы с синхронизацией профиля";
        ConfirmPanel.Visibility = _registerMode ? Visibility.Visible : Visibility.Collapsed;
        SignInButton.Content = _registerMode ? "Зарегистрироваться" : "Войти";
        ModeToggleButton.Content = _registerMode
            ? "У меня уже есть профиль"
            : "Создать новый профиль";
        ErrorText.Text = string.Empty;
        HintText.Text = _registerMode
            ? "Логин: латиница, цифры, точка, дефис, подчёркивание (например, peltaren). " +
              "Пароль — от 6 символов. Профиль будет создан в MinIO; логин должен быть свободен."
            : _cloudHint;
        // Focus goes to the password, since a prefilled login is usually kept when registering.
        if (_registerMode)
        {
            PasswordBox.Focus();
        }
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        // Only the login is trimmed; the password is used exactly as typed.
        var login = LoginBox.Text.Trim();
        var password = PasswordBox.Password;

        if (string.IsNullOrEmpty(login))
        {
            ShowError("Введите логин.");
            return;
        }
        if (string.IsNullOrEmpty(password))
        {
            ShowError("Введите пароль.");
            return;
        }
        if (_registerMode)
        {
            // The config is checked again here, because the settings dialog could have cleared the
            // keys after register mode was turned on.
            if (!_services.S3.Options.IsConfigured)
            {
                ShowError("Регистрация невозможна: не заданы Access key и Secret key MinIO. Откройте «Настроить MinIO…» и сохраните ключи.");
                return;
            }
            // These rules apply only to registration; at sign-in any non-empty password goes to
            // the server.
            if (password.Length < AuthService.MinPasswordLength)
            {
                ShowError("Пароль должен быть не короче 6 символов.");
                return;
            }
            if (!string.Equals(password, ConfirmBox.Password, StringComparison.Ordinal))
            {
                ShowError("Пароли не совпадают.");
                return;
            }
        }

        // Inputs stay disabled during the await so a second click cannot start a parallel sign-in.
        SetBusy(true);
        try
        {
            var result = _registerMode
                ? await _services.SignUpAsync(login, password, RememberBox.IsChecked == true).ConfigureAwait(true)
                : await _services.SignInAsync(login, password, RememberBox.IsChecked == true).ConfigureAwait(true);

            if (!result.Success)
            {
                ShowError(result.Error ?? "Не удалось выполнить вход.");
                return;
            }

            Log.Info($"{(result.CreatedNew ? "Регистрация" : "Вход")} пользователя {result.Login} " +
                     $"({(result.Online ? "онлайн" : "офлайн")})");
            // DialogResult is set only on success; on failure the window stays open with the error
            // shown.
            DialogResult = true;
            Close();
        }
        catch (Exception ex)
        {
            Log.Error("Ошибка входа/регистрации", ex);
            ShowError("Ошибка: " + ex.Message);
        }
        finally
        {
            SetBusy(false);
        }
    }

    private string BuildCloudHint()
    {
        var s3 = _services.S3.Options;
        if (!s3.IsConfigured)
        {
            return "MinIO не настроен: нажмите «Настроить MinIO…», иначе доступен только гостевой режим.";
        }
        return $"Профиль хранится в {s3.Endpoint}/{s3.Bucket}/{s3.Prefix}/<логин>";
    }

    private void ConfigureCloud_Click(object sender, RoutedEventArgs e)
    {
        var window = new SettingsWindow(_services) { Owner = this };
        window.ShowDialog();
        // The hint is rebuilt after the dialog closes, since the cloud settings may have changed
        // in it.
        _cloudHint = BuildCloudHint();
        if (!_registerMode)
        {
            HintText.Text = _cloudHint;
        }
        ErrorText.Text = string.Empty;
    }

    private void Guest_Click(object sender, RoutedEventArgs e)
    {
        _services.StartGuest();
        DialogResult = true;
        Close();
    }

    private void Exit_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        if (!_registerMode)
        {
            // In register mode the hint keeps the login and password rules, so it is not replaced
            // here.
            HintText.Text = "Проверьте логин/пароль и доступ к MinIO. Гостевой режим работает без сети.";
        }
    }

    private void SetBusy(bool busy)
    {
        SignInButton.IsEnabled = !busy;
        LoginBox.IsEnabled = !busy;
        PasswordBox.IsEnabled = !busy;
        ConfirmBox.IsEnabled = !busy;
        // The label follows the current mode, so it stays correct even if the mode changed while
        // the window was busy.
        SignInButton.Content = busy
            ? (_registerMode ? "Регистрация…" : "Вход…")
            : (_registerMode ? "Зарегистрироваться" : "Войти");
        if (busy)
        {
            ErrorText.Text = string.Empty;
        }
    }
}
