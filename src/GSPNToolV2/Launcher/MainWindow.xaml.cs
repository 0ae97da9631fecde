/*
 * Drives the launcher window. It signs the user in, either automatically when the window loads or
 * from the button, then downloads the client module, unpacks or prepares it, and starts it as a
 * child process embedded in a native host window inside this window. operationInProgress keeps the
 * login paths from overlapping, and SetControlsEnabled mirrors it on the form. CompleteLoginAsync
 * is the shared tail that persists the session and calls LaunchClientModuleAsync. The module gets
 * its session through environment variables, or through command-line flags when it must be started
 * elevated. ModuleHostControl supplies the parent window whose handle is passed as --parent-hwnd,
 * and NativeMethods holds the user32 imports it uses.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;
using GSPNToolV2.Launcher.Services;

namespace GSPNToolV2.Launcher;

public partial class MainWindow : Window
{
    /// <summary>
    /// SetStatus picks among these three brushes, and success takes precedence over error.
    /// </summary>
    private static readonly Brush NormalStatusBrush = new SolidColorBrush(Color.FromRgb(100, 116, 139));
    private static readonly Brush ErrorStatusBrush = new SolidColorBrush(Color.FromRgb(220, 38, 38));
    private static readonly Brush SuccessStatusBrush = new SolidColorBrush(Color.FromRgb(38, 166, 154));

    /// <summary>
    /// Tells which of the two password controls holds the live value; GetPassword and the toggle
    /// both read it.
    /// </summary>
    private bool passwordVisible;
    private readonly MachineIdentityProvider identity = new();
    private readonly SecureLoginCredentialStore credentialStore = new();
    private readonly LauncherPreferencesStore preferencesStore = new();
    private readonly LauncherApiClient apiClient;
    private readonly CancellationTokenSource lifetimeCancellation = new();
    /// <summary>
    /// Guard against overlapping logins: each login path sets it before its first await and clears
    /// it in its finally block.
    /// </summary>
    private bool operationInProgress;
    /// <summary>
    /// Set only once the session has been persisted; the finally blocks use it to choose the login
    /// button caption.
    /// </summary>
    private bool loginCompleted;
    /// <summary>
    /// Ensures the automatic login is attempted at most once per window, even if Loaded is raised
    /// again.
    /// </summary>
    private bool autoLoginTriggered;

    /// <summary>
    /// Created on the first ShowToolHostAsync call and reused afterwards; it is null before login,
    /// hence the null-conditional calls.
    /// </summary>
    private ModuleHostControl? moduleHost;
    /// <summary>
    /// Kept so that Window_Closed can kill the module's whole process tree.
    /// </summary>
    private Process? moduleProcess;
    /// <summary>
    /// Owns the extracted module files from the launch until the window closes.
    /// </summary>
    private PreparedModule? activeModule;

    /// <summary>
    /// A non-blank updatedVersion only adds a success status line; construction is otherwise the
    /// same.
    /// </summary>
    public MainWindow(string? updatedVersion = null)
    {
        InitializeComponent();
        apiClient = new LauncherApiClient(identity);
        LauncherVersionText.Text = $"v{LauncherApiClient.DisplayVersion} · build {LauncherApiClient.LauncherVersion}";
        HwIdBox.Text = FormatHwId(identity.MachineId);
        // Each time the container size changes, the module windows are resized to fill it; nothing
        // happens before the host exists.
        ToolHostContainer.SizeChanged += (_, _) => moduleHost?.ResizeChildWindows();
        LoadRememberedLogin();
        // Clears leftover module processes before this launcher may start a new one.
        KillStaleModules();
        if (!string.IsNullOrWhiteSpace(updatedVersion))
        {
            SetStatus($"Đã cập nhật launcher {updatedVersion}.", isError: false, success: true);
        }
    }

    /// <summary>
    /// Kills any leftover SS GSPN Tool client module processes by name,
    /// never the launcher or a worker.
    /// </summary>
    internal static void KillStaleModules()
    {
        // Matches by process name alone, so every process with that name is killed, including ones
        // this launcher did not start.
        foreach (var process in Process.GetProcessesByName("JalnoDorVer2"))
        {
            // Failures are swallowed, for example a process that exited between the check and the
            // kill, so one failure does not stop the sweep; the finally disposes every process
            // handle.
            try { if (!process.HasExited) { process.Kill(entireProcessTree: true); } }
            catch { }
            finally { process.Dispose(); }
        }
    }

    private void Window_Loaded(object sender, RoutedEventArgs e)
    {
        if (autoLoginTriggered)
        {
            return;
        }
        autoLoginTriggered = true;
        // The task is discarded so that loading the window is not blocked by the network requests.
        _ = TryAutoLoginAsync();
    }

    private async Task TryAutoLoginAsync()
    {
        // Returns quietly when another login is already running or automatic login is turned off.
        if (operationInProgress) { return; }
        if (AutoLoginBox.IsChecked != true) { return; }

        // The Login button stays off while the automatic requests are pending, so one login runs.
        operationInProgress = true;
        SetControlsEnabled(false);
        try
        {
            // Tier 1: session saved from the last login.
            var silent = await apiClient.TrySilentLoginFromUserDatAsync(lifetimeCancellation.Token);
            if (silent.Success)
            {
                await CompleteLoginAsync(silent, silent.Email);
                return;
            }

            // Tier 2: saved email + password stored via RememberBox.
            if (RememberBox.IsChecked == true &&
                EmailBox.Text.Trim().Length > 0 &&
                GetPassword().Length > 0)
            {
                // Tier 2 runs only when the remember box is ticked and both the trimmed email and
                // the password are non-empty. The password itself is sent untrimmed.
                var email = EmailBox.Text.Trim();
                var password = GetPassword();
                var result = await apiClient.LoginAndAuthorizeAsync(email, password, lifetimeCancellation.Token);
                if (result.Success)
                {
                    await CompleteLoginAsync(result, email);
                }
                else
                {
                    // A failed tier-2 login only shows the message; the form stays filled in for a
                    // manual retry.
                    SetStatus(result.Message, isError: true);
                }
            }
        }
        finally
        {
            // CompleteLoginAsync has already cleared these in its own finally; this restores them
            // when neither tier applied.
            operationInProgress = false;
            SetControlsEnabled(true);
        }
    }

    /// <summary>
    /// Shared by the automatic and button logins, so it sets the busy flags itself. loginCompleted
    /// becomes true before the launch starts, so the caption chosen in finally reflects the login,
    /// not whether the module started.
    /// </summary>
    private async Task CompleteLoginAsync(LauncherLoginResult login, string formEmail)
    {
        operationInProgress = true;
        loginCompleted = false;
        AccountPanel.Visibility = Visibility.Collapsed;
        SetControlsEnabled(false);
        ShowProgress(indeterminate: true, value: 0);
        try
        {
            // Persisted before the launch, so a later silent login (tier 1) can reuse the session.
            LauncherSessionPersistence.SaveSuccessfulLogin(login);
            loginCompleted = true;
            ShowAccountSummary(login);
            SetStatus("Đăng nhập thành công. Đang tải client từ server...", isError: false, success: true);
            LoginButton.Content = "Đang mở tool…";
            await LaunchClientModuleAsync(login, formEmail, lifetimeCancellation.Token);
        }
        catch (OperationCanceledException)
        {
            SetStatus("Đã hủy thao tác.", isError: true);
        }
        catch (Exception exception)
        {
            // Any non-cancellation failure drops the saved session, so the next automatic login
            // does not reuse it.
            LauncherSessionPersistence.Clear();
            SetStatus(PublicError(exception), isError: true);
        }
        finally
        {
            operationInProgress = false;
            SetControlsEnabled(true);
            LoginButton.Content = loginCompleted ? "Đã đăng nhập" : "Đăng nhập";
            Progress.IsIndeterminate = false;
            Progress.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// The auto-login preference is always loaded. The fields are filled only when stored
    /// credentials exist, and having them ticks RememberBox, which tier 2 of TryAutoLoginAsync
    /// requires.
    /// </summary>
    private void LoadRememberedLogin()
    {
        var remembered = credentialStore.Load();
        AutoLoginBox.IsChecked = preferencesStore.LoadAutoLogin();
        if (remembered is null)
        {
            return;
        }
        EmailBox.Text = remembered.Email;
        // Both password controls are filled, so either visibility state already holds the
        // password.
        PasswordBox.Password = remembered.Password;
        PasswordTextBox.Text = remembered.Password;
        RememberBox.IsChecked = true;
    }

    private void AutoLoginBox_Changed(object sender, RoutedEventArgs e)
    {
        // Saved on every toggle, independent of any login attempt.
        preferencesStore.SaveAutoLogin(AutoLoginBox.IsChecked == true);
    }

    /// <summary>
    /// An async void handler: failures of the login and launch are caught here, and the finally
    /// restores the form whatever happened.
    /// </summary>
    private async void LoginButton_Click(object sender, RoutedEventArgs e)
    {
        if (operationInProgress)
        {
            return;
        }
        operationInProgress = true;
        loginCompleted = false;
        AccountPanel.Visibility = Visibility.Collapsed;
        SetControlsEnabled(false);
        ShowProgress(indeterminate: true, value: 0);
        SetStatus("Đang xác thực tài khoản và HW ID...", isError: false);
        var email = EmailBox.Text.Trim();
        var password = GetPassword();

        try
        {
            var login = await apiClient.LoginAndAuthorizeAsync(email, password, lifetimeCancellation.Token);
            if (!login.Success)
            {
                // A rejected login also clears any saved session, so silent login will not retry
                // it.
                LauncherSessionPersistence.Clear();
                SetStatus(login.Message, isError: true);
                return;
            }
            // Credentials are saved or deleted only after the server accepts them, so a wrong
            // password is never remembered.
            if (RememberBox.IsChecked == true)
            {
                credentialStore.Save(email, password);
            }
            else
            {
                credentialStore.Delete();
            }
            preferencesStore.SaveAutoLogin(AutoLoginBox.IsChecked == true);
            // CompleteLoginAsync clears operationInProgress in its own finally; this method's
            // finally then runs and sets the caption again from loginCompleted.
            await CompleteLoginAsync(login, email);
        }
        catch (OperationCanceledException)
        {
            SetStatus("Đã hủy thao tác.", isError: true);
        }
        catch (Exception exception)
        {
            LauncherSessionPersistence.Clear();
            SetStatus(PublicError(exception), isError: true);
        }
        finally
        {
            operationInProgress = false;
            SetControlsEnabled(true);
            if (!loginCompleted)
            {
                LoginButton.Content = "Đăng nhập";
            }
            else
            {
                LoginButton.Content = "Đã đăng nhập";
            }
            Progress.IsIndeterminate = false;
            Progress.Visibility = Visibility.Collapsed;
        }
    }

    /// <summary>
    /// Downloads the payload, turns it into a prepared module, switches the window to the tool view
    /// and starts the module process. The downloaded bytes are zeroed whether or not the launch
    /// succeeds.
    /// </summary>
    private async Task LaunchClientModuleAsync(LauncherLoginResult login, string formEmail, CancellationToken cancellationToken)
    {
        SetStatus("Đang tải module SS GSPN Tool từ server...", isError: false);
        ShowProgress(indeterminate: false, value: 0);
        Progress.Value = 0;

        // The Progress<int> is created on the UI thread, so its callbacks run there and can update
        // the controls directly.
        var moduleBytes = await apiClient.DownloadModuleAsync(
            login.Token,
            new Progress<int>(percent =>
            {
                Progress.Value = percent;
                SetStatus($"Đang tải client… {percent}%", isError: false);
            }),
            cancellationToken);

        // This local owns the prepared module until it is handed to activeModule; the finally
        // disposes it only if a failure came before the handover.
        PreparedModule? module = null;
        try
        {
            // The first two bytes pick the format: "PK" starts a zip archive and "MZ" a Windows
            // executable. A payload shorter than two bytes, or any other prefix, reaches the
            // exception.
            if (moduleBytes.Length >= 2 && moduleBytes[0] == 0x50 && moduleBytes[1] == 0x4B)
            {
                module = ModuleSessionCleaner.Extract(moduleBytes);
            }
            else if (moduleBytes.Length >= 2 && moduleBytes[0] == 0x4D && moduleBytes[1] == 0x5A)
            {
                using var exeStream = new MemoryStream(moduleBytes, writable: false);
                // An uppercase hex SHA-256 of the whole payload, handed to PrepareExecutable
                // together with the payload length.
                var hash = Convert.ToHexString(SHA256.HashData(moduleBytes));
                module = ModuleSessionCleaner.PrepareExecutable(exeStream, moduleBytes.Length, hash, progress: null, cancellationToken: cancellationToken);
            }
            else
            {
                throw new InvalidDataException("Gói client không hợp lệ (không phải zip hoặc exe).");
            }

            SetStatus("Đang mở SS GSPN Tool…", isError: false, success: true);

            // The email returned by the server wins; the form email is used only when the server
            // sent an empty one.
            var loginEmail = login.Email.Length > 0 ? login.Email : formEmail;
            activeModule = module;
            // Nulling the local moves ownership to activeModule, so the finally no longer disposes
            // the files the process is about to run from.
            module = null;
            // Switches to the host view first, so a native parent handle can exist before the
            // process starts.
            var hostWindow = await ShowToolHostAsync();
            var process = StartModuleProcess(activeModule.Executable, activeModule.Directory, login.Token, identity.MachineId, loginEmail, hostWindow, login.CommandSecret);
            moduleProcess = process;
            process.EnableRaisingEvents = true;
            // Exited is raised off the UI thread, so Close is marshalled; exceptions are
            // swallowed, for example when the dispatcher is already shutting down.
            process.Exited += (_, _) => { try { Dispatcher.Invoke(Close); } catch { } };
            // A zero handle means the host never appeared within ShowToolHostAsync's wait, so the
            // module was started without a parent.
            if (hostWindow != IntPtr.Zero)
            {
                _ = FitModuleWindowAsync();
            }
            else
            {
                // With no host the module runs in its own window. Closing the launcher would kill
                // it, so the launcher only hides and closes when the module exits.
                Hide();
            }
        }
        finally
        {
            // Zero the downloaded buffer — it contains the full module payload.
            CryptographicOperations.ZeroMemory(moduleBytes);
            // Disposes only when the handover above never happened.
            module?.Dispose();
        }
    }

    /// <summary>
    /// Sizes the window to 1380×900, capped by the work area, and centres it. With a 1920×1040 work
    /// area that gives Left 270 and Top 70. It returns the host handle, or zero after waiting.
    /// </summary>
    private async Task<IntPtr> ShowToolHostAsync()
    {
        LoginRoot.Visibility = Visibility.Collapsed;
        ToolHostRoot.Visibility = Visibility.Visible;
        var area = SystemParameters.WorkArea;
        MinWidth = 1160;
        MinHeight = 760;
        Title = "SS GSPN Tool";
        Width = Math.Min(1380, area.Width);
        Height = Math.Min(900, area.Height);
        Left = Math.Max(0, (area.Width - Width) / 2);
        Top = Math.Max(0, (area.Height - Height) / 2);

        if (moduleHost is null)
        {
            moduleHost = new ModuleHostControl();
            ToolHostContainer.Content = moduleHost;
        }

        // The native handle exists only after WPF builds the HwndHost during layout, so this polls
        // 60 times at 50 ms, about three seconds.
        for (var attempt = 0; attempt < 60; attempt++)
        {
            if (moduleHost.HostHandle != IntPtr.Zero)
            {
                return moduleHost.HostHandle;
            }
            await Task.Delay(50);
        }
        return IntPtr.Zero;
    }

    /// <summary>
    /// Polls every 250 ms, up to 100 times (about 25 seconds), and resizes on each poll so the
    /// module window fills the host as soon as it appears. It hides the loading overlay once a
    /// child window exists.
    /// </summary>
    private async Task FitModuleWindowAsync()
    {
        for (var attempt = 0; attempt < 100; attempt++)
        {
            await Task.Delay(250);
            bool ready = false;
            try
            {
                Dispatcher.Invoke(() =>
                {
                    moduleHost?.ResizeChildWindows();
                    ready = moduleHost?.HasChildWindow() ?? false;
                });
            }
            catch { return; }
            if (ready)
            {
                Dispatcher.Invoke(() =>
                {
                    ToolLoadingOverlay.Visibility = Visibility.Collapsed;
                });
                return;
            }
        }

        // The module never created its window. Don't leave the app on the loading
        // overlay forever — shut down so the launcher is not left with a dead window.
        Dispatcher.Invoke(() =>
        {
            ToolLoadingOverlay.Visibility = Visibility.Collapsed;
            // Reached only after all 100 polls found no child window.
            Application.Current.Shutdown();
        });
    }

    /// <summary>
    /// The display name falls back to the email, and a negative credit balance is shown as a dash,
    /// i.e. treated as unknown.
    /// </summary>
    private void ShowAccountSummary(LauncherLoginResult login)
    {
        var display = login.DisplayName.Length > 0 ? login.DisplayName : login.Email;
        AccountEmailText.Text = display;
        AccountCreditText.Text = login.CreditBalance >= 0 ? $"Credit: {login.CreditBalance}" : "Credit: —";
        AccountStatusText.Text = "Đã kích hoạt · HW ID đã liên kết phiên";
        AccountPanel.Visibility = Visibility.Visible;
    }

    /// <summary>
    /// Copies the raw MachineId, hyphens included, unlike the hyphen-free text shown in HwIdBox.
    /// Clipboard failures become an error status.
    /// </summary>
    private void CopyHwIdButton_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            Clipboard.SetText(identity.MachineId);
            SetStatus("Đã copy HW ID.", isError: false, success: true);
        }
        catch
        {
            SetStatus("Không copy được HW ID.", isError: true);
        }
    }

    /// <summary>
    /// Used for display only: it strips every hyphen and turns null into an empty string.
    /// </summary>
    private static string FormatHwId(string machineId)
    {
        return (machineId ?? string.Empty).Replace("-", string.Empty, StringComparison.Ordinal);
    }

    /// <summary>
    /// This and the next two handlers only open a fixed page through OpenWebsite.
    /// </summary>
    private void SignUpButton_Click(object sender, RoutedEventArgs e)
    {
        OpenWebsite("https://tool-vendor.example/");
    }

    private void ForgotPasswordButton_Click(object sender, RoutedEventArgs e)
    {
        OpenWebsite("https://tool-vendor.example/ho-tro");
    }

    private void ContactSupportButton_Click(object sender, RoutedEventArgs e)
    {
        OpenWebsite("https://zalo.me/0000000000");
    }

    /// <summary>
    /// Passes the session through environment variables, which apply only when UseShellExecute is
    /// false. Both marker variables get the same value, the email is set only when non-empty, and
    /// the command secret is trimmed and skipped when blank.
    /// </summary>
    private Process StartModuleProcess(string executable, string workingDirectory, string token, string machineId, string loginEmail, IntPtr hostHwnd, string commandSecret)
    {
        var startInfo = new ProcessStartInfo
        {
            FileName = executable,
            WorkingDirectory = workingDirectory,
            Arguments = HostArgument(hostHwnd),
            UseShellExecute = false
        };
        startInfo.Environment[LauncherSessionEnvironment.SessionTokenEnvironmentVariable] = token;
        startInfo.Environment[LauncherSessionEnvironment.MachineIdEnvironmentVariable] = machineId;
        startInfo.Environment[LauncherSessionEnvironment.LauncherSessionMarkerVariable] = LauncherSessionEnvironment.LauncherSessionMarkerValue;
        startInfo.Environment[LauncherSessionEnvironment.LegacyLauncherSessionMarkerVariable] = LauncherSessionEnvironment.LauncherSessionMarkerValue;
        if (loginEmail.Length > 0) { startInfo.Environment[LauncherSessionEnvironment.LoginEmailEnvironmentVariable] = loginEmail; }
        if (!string.IsNullOrWhiteSpace(commandSecret))
        {
            startInfo.Environment[LauncherSessionEnvironment.CommandSecretEnvironmentVariable] = commandSecret.Trim();
        }

        // Only an explicit elevation requirement triggers runas.
        try
        {
            // A null result falls through to the final exception.
            var process = Process.Start(startInfo);
            if (process is not null) { return process; }
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 740)
        {
            // Error 740 means the executable requires elevation. The retry goes through the shell,
            // where the environment set above does not carry over, so the same values travel as
            // command-line flags.
            var elevated = StartModuleElevated(executable, workingDirectory, token, machineId, loginEmail, hostHwnd, commandSecret);
            if (elevated is not null) { return elevated; }
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // Error 1223 is raised when the user declines the elevation prompt.
            throw new InvalidOperationException("Đã hủy quyền admin. Cần chấp nhận UAC để mở tool.");
        }

        throw new InvalidOperationException("Không khởi chạy được client.");
    }

    /// <summary>
    /// Formats the handle as uppercase hex with a 0x prefix; a handle of 0x1A2B3C gives
    /// "--parent-hwnd=0x1A2B3C". A zero handle gives an empty string, so no flag is passed.
    /// </summary>
    private static string HostArgument(IntPtr hostHwnd)
    {
        return hostHwnd == IntPtr.Zero ? string.Empty : $"--parent-hwnd=0x{hostHwnd.ToInt64():X}";
    }

    /// <summary>
    /// Builds the same session data as command-line flags and starts the executable through the
    /// shell with the runas verb. Declining the prompt turns into an InvalidOperationException.
    /// </summary>
    private static Process StartModuleElevated(string executable, string workingDirectory, string token, string machineId, string loginEmail, IntPtr hostHwnd, string commandSecret)
    {
        // Remove any stale launch script, then start the executable directly
        // with the launcher marker.
        var launcherFile = Path.Combine(workingDirectory, ".telnevan-launch.cmd");
        try
        {
            if (File.Exists(launcherFile))
            {
                File.Delete(launcherFile);
            }
        }
        catch
        {
            // A stale file that can't be deleted is harmless; continue.
        }
        // The marker has no spaces and stays unquoted. Each value-bearing flag goes through
        // QuoteArgument so spaces or quotes in a value keep it one argument; the parent flag is
        // appended raw because it contains neither.
        var clientArgs = "--launcher-marker=1 " + QuoteArgument($"--launcher-token={token}");
        if (!string.IsNullOrEmpty(machineId)) { clientArgs += " " + QuoteArgument($"--machine-id={machineId}"); }
        if (!string.IsNullOrEmpty(loginEmail)) { clientArgs += " " + QuoteArgument($"--login-email={loginEmail}"); }
        var parent = HostArgument(hostHwnd);
        if (parent.Length > 0) { clientArgs += $" {parent}"; }
        if (!string.IsNullOrWhiteSpace(commandSecret))
        {
            clientArgs += " " + QuoteArgument($"--command-secret={commandSecret.Trim()}");
        }
        try
        {
            var process = Process.Start(new ProcessStartInfo
            {
                FileName = executable,
                WorkingDirectory = workingDirectory,
                Arguments = clientArgs,
                UseShellExecute = true,
                Verb = "runas"
            });
            // Reaching this means the shell returned no process object.
            return process ?? throw new InvalidOperationException("Không khởi chạy được client (cần quyền admin).");
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            throw new InvalidOperationException("Đã hủy quyền admin. Cần chấp nhận UAC để mở tool.");
        }
    }

    /// <summary>
    /// Quotes one argument under the usual Windows command-line parsing rules, where backslashes
    /// are literal unless they precede a quote. For example, a"b becomes "a\"b", a b\ becomes "a
    /// b\\", and an empty argument becomes "".
    /// </summary>
    private static string QuoteArgument(string argument)
    {
        // Non-empty text without whitespace or quotes is returned unchanged; an empty argument
        // falls through and comes out as a quoted empty pair.
        if (argument.Length > 0 && argument.IndexOfAny(new[] { ' ', '\t', '\n', '\v', '"' }) < 0)
        {
            return argument;
        }
        var builder = new StringBuilder("\"");
        var backslashes = 0;
        foreach (var ch in argument)
        {
            // Backslashes are only counted here; how many to write depends on the next character.
            if (ch == '\\')
            {
                backslashes++;
                continue;
            }
            if (ch == '"')
            {
                // Before a quote, the run is doubled plus one so the quote stays literal: \"
                // becomes \\\".
                builder.Append('\\', backslashes * 2 + 1);
            }
            else
            {
                // Before any other character the backslashes are literal and are copied as they
                // are.
                builder.Append('\\', backslashes);
            }
            builder.Append(ch);
            backslashes = 0;
        }
        // Trailing backslashes are doubled so they do not escape the closing quote.
        builder.Append('\\', backslashes * 2);
        builder.Append('"');
        return builder.ToString();
    }

    /// <summary>
    /// Opens the URL with the shell's default handler; any failure is ignored.
    /// </summary>
    private static void OpenWebsite(string url)
    {
        try
        {
            Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
        }
        catch
        {
        }
    }

    /// <summary>
    /// The value is copied into the other control before the visibility swap, so neither control is
    /// left stale.
    /// </summary>
    private void TogglePasswordButton_Click(object sender, RoutedEventArgs e)
    {
        passwordVisible = !passwordVisible;
        if (passwordVisible)
        {
            PasswordTextBox.Text = PasswordBox.Password;
            PasswordTextBox.Visibility = Visibility.Visible;
            PasswordBox.Visibility = Visibility.Collapsed;
            TogglePasswordIcon.Text = "\uED1A";
        }
        else
        {
            PasswordBox.Password = PasswordTextBox.Text;
            PasswordTextBox.Visibility = Visibility.Collapsed;
            PasswordBox.Visibility = Visibility.Visible;
            TogglePasswordIcon.Text = "\uE890";
        }
    }

    private string GetPassword()
    {
        return passwordVisible ? PasswordTextBox.Text : PasswordBox.Password;
    }

    /// <summary>
    /// The account and website buttons are not in this list, so they stay usable while a login
    /// runs.
    /// </summary>
    private void SetControlsEnabled(bool enabled)
    {
        EmailBox.IsEnabled = enabled;
        PasswordBox.IsEnabled = enabled;
        PasswordTextBox.IsEnabled = enabled;
        TogglePasswordButton.IsEnabled = enabled;
        RememberBox.IsEnabled = enabled;
        AutoLoginBox.IsEnabled = enabled;
        LoginButton.IsEnabled = enabled;
    }

    private void ShowProgress(bool indeterminate, int value)
    {
        Progress.Visibility = Visibility.Visible;
        Progress.IsIndeterminate = indeterminate;
        Progress.Value = value;
    }

    /// <summary>
    /// Success overrides isError, and the neutral brush applies only when both are false.
    /// </summary>
    private void SetStatus(string message, bool isError, bool success = false)
    {
        StatusText.Text = message;
        StatusText.Foreground = success ? SuccessStatusBrush : isError ? ErrorStatusBrush : NormalStatusBrush;
    }

    /// <summary>
    /// Cancels pending requests first, then kills the tracked process tree and sweeps by name. The
    /// extracted module is disposed only after both kills.
    /// </summary>
    private void Window_Closed(object? sender, EventArgs e)
    {
        lifetimeCancellation.Cancel();
        lifetimeCancellation.Dispose();
        try
        {
            // Reading HasExited can throw; that is swallowed along with kill failures, so the name
            // sweep still runs.
            if (moduleProcess is { HasExited: false })
            {
                moduleProcess.Kill(entireProcessTree: true);
            }
        }
        catch
        {
        }
        // Even if the process wasn't tracked, sweep it by name,
        // so closing the launcher always cleans up the client.
        KillStaleModules();
        // Dispose the extracted module.
        activeModule?.Dispose();
        activeModule = null;
    }

    /// <summary>
    /// An empty message, or one containing "device-proof", becomes a generic device-verification
    /// message. Others are cut to 240 characters, so a 300-character message keeps its first 240.
    /// </summary>
    private static string PublicError(Exception exception)
    {
        var message = exception.Message.Trim();
        if (message.Length == 0 || message.Contains("device-proof", StringComparison.OrdinalIgnoreCase))
        {
            return "Không xác thực được thiết bị với máy chủ. Hãy kiểm tra Internet rồi thử lại.";
        }
        return message.Length <= 240 ? message : message[..240];
    }
}

/// <summary>
/// Hosts a plain native child window whose handle the module receives as its parent. The module's
/// windows become direct children of it, and ResizeChildWindows stretches them to the host's client
/// area.
/// </summary>
internal sealed class ModuleHostControl : System.Windows.Interop.HwndHost
{
    private IntPtr hostHandle;

    internal IntPtr HostHandle => hostHandle;

    /// <summary>
    /// True only while the host exists and has at least one direct child.
    /// </summary>
    internal bool HasChildWindow()
    {
        return hostHandle != IntPtr.Zero && ChildHandles().Count > 0;
    }

    /// <summary>
    /// Skips when the host is missing or its client area is empty, for example before layout.
    /// Otherwise every direct child is moved to 0,0 at full size without changing z-order or
    /// activation.
    /// </summary>
    internal void ResizeChildWindows()
    {
        if (hostHandle == IntPtr.Zero || !NativeMethods.GetClientRect(hostHandle, out var rect))
        {
            return;
        }
        var width = rect.Right - rect.Left;
        var height = rect.Bottom - rect.Top;
        if (width <= 0 || height <= 0)
        {
            return;
        }
        foreach (var child in ChildHandles())
        {
            NativeMethods.SetWindowPos(
                child,
                IntPtr.Zero,
                0,
                0,
                width,
                height,
                NativeMethods.SWP_NOZORDER | NativeMethods.SWP_NOACTIVATE);
        }
    }

    /// <summary>
    /// The 120×80 size is only a starting value; WPF layout then sizes the HwndHost. WS_CHILD is
    /// needed to parent into WPF, and WS_CLIPCHILDREN keeps the host from painting over the module.
    /// </summary>
    protected override HandleRef BuildWindowCore(HandleRef hwndParent)
    {
        hostHandle = NativeMethods.CreateWindowEx(
            0,
            "static",
            string.Empty,
            NativeMethods.WS_CHILD | NativeMethods.WS_VISIBLE | NativeMethods.WS_CLIPCHILDREN | NativeMethods.WS_CLIPSIBLINGS,
            0,
            0,
            120,
            80,
            hwndParent.Handle,
            IntPtr.Zero,
            IntPtr.Zero,
            IntPtr.Zero);
        return new HandleRef(this, hostHandle);
    }

    /// <summary>
    /// Resets the handle so that HostHandle, HasChildWindow and ResizeChildWindows see zero after
    /// destruction.
    /// </summary>
    protected override void DestroyWindowCore(HandleRef hwnd)
    {
        NativeMethods.DestroyWindow(hwnd.Handle);
        hostHandle = IntPtr.Zero;
    }

    private List<IntPtr> ChildHandles()
    {
        var result = new List<IntPtr>();
        if (hostHandle == IntPtr.Zero)
        {
            return result;
        }
        // EnumChildWindows walks every descendant; only the host's direct children are the
        // module's windows, so their own inner controls are left where the module put them.
        NativeMethods.EnumChildProc callback = (hWnd, _) =>
        {
            if (NativeMethods.GetAncestor(hWnd, NativeMethods.GA_PARENT) == hostHandle)
            {
                result.Add(hWnd);
            }
            return true;
        };
        NativeMethods.EnumChildWindows(hostHandle, callback);
        // Keeps the delegate reachable until the native enumeration has returned, so the
        // marshalled callback is not collected during the call.
        GC.KeepAlive(callback);
        return result;
    }
}

internal static class NativeMethods
{
    internal const int WS_CHILD = 0x40000000;
    internal const int WS_VISIBLE = 0x10000000;
    internal const int WS_CLIPCHILDREN = 0x02000000;
    internal const int WS_CLIPSIBLINGS = 0x04000000;
    internal const uint SWP_NOZORDER = 0x0004;
    internal const uint SWP_NOACTIVATE = 0x0010;
    internal const uint GA_PARENT = 1;

    /// <summary>
    /// Sequential layout matches the native RECT field order that GetClientRect fills.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    internal struct RECT
    {
        internal int Left;
        internal int Top;
        internal int Right;
        internal int Bottom;
    }

    internal delegate bool EnumChildProc(IntPtr hWnd, IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool GetClientRect(IntPtr hWnd, out RECT lpRect);

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool SetWindowPos(
        IntPtr hWnd,
        IntPtr hWndInsertAfter,
        int x,
        int y,
        int cx,
        int cy,
        uint flags);

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool EnumChildWindows(
        IntPtr hWnd,
        EnumChildProc callback,
        IntPtr lParam);

    [DllImport("user32.dll", SetLastError = true)]
    internal static extern bool DestroyWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    internal static extern IntPtr GetAncestor(IntPtr hWnd, uint gaFlags);

    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    internal static extern IntPtr CreateWindowEx(
        int dwExStyle,
        string lpClassName,
        string lpWindowName,
        int dwStyle,
        int x,
        int y,
        int nWidth,
        int nHeight,
        IntPtr hWndParent,
        IntPtr hMenu,
        IntPtr hInstance,
        IntPtr lpParam);

    /// <summary>
    /// The callback captures its state in a closure, so lParam is always zero here.
    /// </summary>
    internal static bool EnumChildWindows(IntPtr hWnd, EnumChildProc callback)
    {
        return EnumChildWindows(hWnd, callback, IntPtr.Zero);
    }
}
