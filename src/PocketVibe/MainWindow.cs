/*
 * Runs the tray app's single window. It loads the saved connection from the secure store, starts
 * the companion process, and shows its status, restart controls, updates, paired iPhones and
 * replacement pairing codes. First-time setup goes through ShowSetup and PollSetup: they prepare a
 * QR invitation and advance it until a Configuration comes back, then start the companion and
 * publish readiness. A two-second timer keeps polling setup, expires old pairing codes and resumes
 * unfinished cancellations. Companion, update and restart objects raise Changed events that the
 * Dispatcher routes back into Refresh, which rebuilds every panel from current state. The flags
 * setupBusy, pairingBusy and quitting guard against overlapping clicks, timer ticks and awaits.
 */
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using WForms = System.Windows.Forms;
using PocketVibe.Core;
using QRCoder;

namespace PocketVibe;

public partial class MainWindow
{
    /// <summary>
    /// Refresh compares ErrorText against this exact text, so it can clear this message once the
    /// companion connects without erasing any other error.
    /// </summary>
    private const string StartFailure = "The background connection could not start. Extract the complete app folder and retry.";
    private readonly SecureStore store;
    private readonly CompanionProcess companion;
    private readonly HttpClient client;
    private readonly WForms.NotifyIcon tray;
    private readonly UpdateRuntime updates;
    private readonly ApplicationRestarts? restarts;
    private readonly IDesktopApplicationControl setupDesktop;
    /// <summary>
    /// Set while a desktop app launch is in progress. It blocks a second launch and stops
    /// RefreshSetupDesktop from overwriting the buttons mid-launch.
    /// </summary>
    private bool openingSetupDesktop;
    private Configuration? configuration;
    private QRConnectionSetup? setup;
    private bool setupBusy;
    /// <summary>
    /// Once readiness has been published, PollSetup stops advancing setup. It then only waits for a
    /// phone to appear before discarding the setup record.
    /// </summary>
    private bool setupPublished;
    /// <summary>
    /// Holds the URL last turned into a QR bitmap, so the image is rebuilt only when the URL
    /// changes. Null means no code is shown.
    /// </summary>
    private string? renderedSetup;
    private string? renderedPairing;
    private bool quitting;
    private bool paused;
    private bool startFailed;
    /// <summary>
    /// The companion failure text last copied into ErrorText. Refresh uses it to clear the old text
    /// when the failure changes or goes away.
    /// </summary>
    private string? companionFailure;
    private bool phoneVisible;
    /// <summary>
    /// Dashboard scroll position, saved when switching to the phone page and restored when
    /// switching back.
    /// </summary>
    private double dashboardOffset;
    private bool pairingBusy;
    /// <summary>
    /// Phones whose disconnect started but was not confirmed by the relay. They stay listed as
    /// "Disconnect unconfirmed" after leaving the companion status, until a retry succeeds.
    /// </summary>
    private readonly Dictionary<Guid, PairedPhone> unconfirmedPhoneDisconnects = [];
    private PairedPhone? disconnectingPhone;
    private ReplacementPairing? replacement;
    /// <summary>
    /// The persisted replacement record carries the live code. Null means no replacement pairing is
    /// pending.
    /// </summary>
    private PairingCode? pairing => replacement?.Code;
    private readonly DesktopSettings settings;
    private readonly System.Windows.Threading.DispatcherTimer statusTimer = new() { Interval = TimeSpan.FromSeconds(2) };
    /// <summary>
    /// Cancelled only in Quit. It aborts in-flight setup, pairing and disconnect requests.
    /// </summary>
    private readonly CancellationTokenSource lifetime = new();

    /// <summary>
    /// Optional collaborators fall back to concrete defaults. restartDesktop and restartTime go to
    /// ApplicationRestarts, and restartDesktop also backs the setup panel's desktop app checks.
    /// </summary>
    internal MainWindow(SecureStore store, CompanionProcess? companion = null, HttpClient? client = null,
        IWindowsUpdateBackend? updateBackend = null, DesktopSettings? settings = null,
        IDesktopApplicationControl? restartDesktop = null, TimeProvider? restartTime = null)
    {
        this.store = store;
        this.companion = companion ?? new CompanionProcess();
        // The default client does not follow redirects and gives up after 30 seconds.
        this.client = client ?? new HttpClient(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(30) };
        this.settings = settings ?? new DesktopSettings(store.DirectoryPath);
        setupDesktop = restartDesktop ?? new WindowsDesktopApplication();
        InitializeComponent();
        ReadSettings();
        // Each time the window is activated, it rereads settings and the desktop app state, so
        // changes made outside the window show up.
        Activated += (_, _) => { ReadSettings(); RefreshSetupDesktop(); };
        MachineName.Text = Environment.MachineName;
        var menu = new WForms.ContextMenuStrip();
        menu.Items.Add("Open Pocket Vibe", null, (_, _) => ShowWindow());
        menu.Items.Add("Check for updates", null, (_, _) =>
        {
            ShowWindow();
            phoneVisible = false;
            ShowPage();
            CheckUpdateButton.BringIntoView();
            RequestUpdate("check");
        });
        menu.Items.Add("Quit Pocket Vibe", null, (_, _) => Quit());
        tray = new()
        {
            Icon = System.Drawing.Icon.ExtractAssociatedIcon(Environment.ProcessPath!),
            Text = "Pocket Vibe",
            Visible = true,
            ContextMenuStrip = menu
        };
        tray.DoubleClick += (_, _) => ShowWindow();
        // Changed can fire off the UI thread. BeginInvoke queues Refresh on the dispatcher instead
        // of touching controls directly.
        this.companion.Changed += () => Dispatcher.BeginInvoke(Refresh);
        updates = new UpdateRuntime(this.companion, store.DirectoryPath, () => Dispatcher.BeginInvoke(Quit), updateBackend);
        updates.Changed += () => Dispatcher.BeginInvoke(Refresh);
        try
        {
            // Restarts are allowed only while the update phase is not "installing". A server
            // restart runs updates.RestartServer on the UI thread with Quit as its exit callback.
            restarts = new ApplicationRestarts(this.companion, store, () => updates.State.Phase != "installing",
                () => Dispatcher.InvokeAsync(() => updates.RestartServer(Quit)).Task, restartDesktop, restartTime);
            restarts.Changed += () => Dispatcher.BeginInvoke(Refresh);
        }
        catch
        {
            // If construction throws, restarts stays null, and RefreshRestarts and ConfirmRestart
            // treat restart controls as unavailable.
            ErrorText.Text = "Restart controls are unavailable. Check access to the app data folder.";
        }
        configuration = store.Load();
        replacement = store.Replacement();
        // The saved replacement must carry the same MacToken as the loaded configuration.
        // Otherwise the constructor throws and no window is created.
        if (replacement is not null && replacement.MacToken != configuration?.MacToken)
            throw new InvalidDataException("Saved replacement pairing belongs to a different computer connection.");
        // A replacement that is not being cancelled but lacks either its phone ID snapshot or its
        // invitation cannot be resumed as a live code. It is marked Cancelling so the timer
        // withdraws it at the relay. The record is saved before the field changes, so disk and
        // memory agree.
        if (replacement is { Cancelling: false, PhoneIDs: null } or { Cancelling: false, Invitation: null })
        {
            var migrated = replacement with { Cancelling = true };
            store.SaveReplacement(migrated);
            replacement = migrated;
        }
        // Each tick first drops expired codes, then retries any pending cancellation, then
        // advances setup. The last two are awaited in that order.
        statusTimer.Tick += async (_, _) => { RefreshPairing(); await ResumeCancellation(); await PollSetup(); };
        Loaded += async (_, _) =>
        {
            // With a saved configuration the companion starts at once. Without one, Refresh only
            // lays out the setup panel.
            if (configuration is not null) Start();
            else Refresh();
            statusTimer.Start();
            await ResumeCancellation();
            // Setup is shown when there is no configuration yet or when an unfinished setup record
            // is still stored.
            if (configuration is null || store.LoadSetup() is not null) await ShowSetup();
        };
    }

    private void ShowWindow()
    {
        Show();
        WindowState = WindowState.Normal;
        Activate();
    }

    protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
    {
        // Closing the window only hides it to the tray. The close goes through only once Quit has
        // set quitting.
        if (!quitting) { e.Cancel = true; Hide(); }
        base.OnClosing(e);
    }

    /// <summary>
    /// Encodes the URL at error-correction level M with 6 pixels per module. OnLoad decodes the PNG
    /// during EndInit, so the stream can be disposed on return. Freeze makes the bitmap immutable.
    /// </summary>
    private static System.Windows.Media.Imaging.BitmapImage QRImage(string url)
    {
        using var data = QRCodeGenerator.GenerateQrCode(url, QRCodeGenerator.ECCLevel.M);
        using var code = new PngByteQRCode(data);
        using var stream = new MemoryStream(code.GetGraphic(6));
        var image = new System.Windows.Media.Imaging.BitmapImage();
        image.BeginInit();
        image.CacheOption = System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;
        image.StreamSource = stream;
        image.EndInit();
        image.Freeze();
        return image;
    }

    /// <summary>
    /// Uses the CODEX_HOME environment variable if it is set, otherwise the .codex folder in the
    /// user profile.
    /// </summary>
    private string CodexHome => Environment.GetEnvironmentVariable("CODEX_HOME")
        ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".codex");

    private async void ConnectClick(object sender, RoutedEventArgs e) => await ShowSetup();

    private async Task ShowSetup()
    {
        // setupBusy also blocks PollSetup, so a timer tick cannot run Prepare or Advance while
        // this method is awaiting.
        if (setupBusy || quitting) return;
        setupBusy = true;
        ConnectButton.IsEnabled = false;
        ErrorText.Text = "";
        ConnectButton.Content = "Show QR code";
        SetupGuidance.Text = "Preparing your connection…";
        try
            {
            // With a pending redemption and no configuration or setup record, the code is
            // activated directly. The companion starts and the view jumps to pairing an iPhone,
            // skipping the QR setup flow.
            if (configuration is null && store.LoadSetup() is null && store.Pending() is { } redemption)
            {
                    configuration = await new Activation(client, store).ActivateAsync(redemption.Code, Environment.MachineName, CodexHome, lifetime.Token);
                    Start();
                    phoneVisible = true;
                    ShowPage();
                    await ChangePairing(cancel: false);
                    return;
            }
            setup ??= new QRConnectionSetup(client, store, store.Identity());
            // A replaceable setup is cancelled and discarded. If this PC is already configured,
            // the user is sent to pair a phone instead of starting a new setup.
            if (setup.CanReplace)
            {
                await setup.Cancel(lifetime.Token);
                setup = null;
                setupPublished = false;
                if (configuration is not null)
                {
                    phoneVisible = true; ShowPage();
                    await ChangePairing(cancel: false);
                    return;
                }
                setup = new QRConnectionSetup(client, store, store.Identity());
            }
            if (setup.Expired) SetupGuidance.Text = "Checking your previous connection…";
            // A code is prepared only once. A record that already holds a code keeps its
            // invitation URL.
            if (setup.Record.Code is null) await setup.Prepare(lifetime.Token);
            if (!setup.Expired)
            {
                var url = setup.Record.Invitation.Url;
                // The bitmap is rebuilt only when the invitation URL differs from the one on
                // screen.
                if (renderedSetup != url) { SetupQR.Source = QRImage(url); renderedSetup = url; }
                SetupGuidance.Text = "Scan this QR code with your iPhone. It expires in 10 minutes.";
            }
            Refresh();
        }
        catch (Exception error)
        {
            ShowSetupError(error);
        }
        finally
        {
            setupBusy = false;
            ConnectButton.IsEnabled = true;
        }
        // Runs after finally has cleared setupBusy. Otherwise PollSetup would return at once
        // without advancing.
        await PollSetup();
    }

    /// <summary>
    /// Network failures and cancellations get the retry message. Every other failure is reported as
    /// a storage problem.
    /// </summary>
    private static string SetupError(Exception error) => error is HttpRequestException or OperationCanceledException
        ? "The connection could not finish. Keep both devices online. Pocket Vibe will retry automatically."
        : "The connection could not be saved securely. Check this user's data folder and retry.";

    private void ShowExpiredSetup()
    {
        SetupQR.Source = null;
        renderedSetup = null;
        ErrorText.Text = "";
        ConnectButton.Content = "Show new QR code";
        SetupGuidance.Text = setup?.Record.ActivationExpired == true
            ? "The previous connection code expired. If this PC is listed as Connection pending on your iPhone, free its place in Subscription. Then show a new QR code."
            : "This QR code expired. Show a new QR code to continue.";
    }

    private void ShowSetupError(Exception error)
    {
        // An expired activation on a replaceable setup shows the "show new QR code" state instead
        // of an error.
        if (error is ExpiredActivationException && setup?.CanReplace == true)
        {
            ShowExpiredSetup();
            return;
        }
        ErrorText.Text = SetupError(error);
        SetupGuidance.Text = ErrorText.Text;
    }

    private async Task PollSetup()
    {
        if (setup is null || setupBusy || quitting) return;
        if (setupPublished)
        {
            // After publishing, the setup record is cleared only once the companion reports at
            // least one phone. If clearing fails, the record stays and the next tick tries again.
            if (companion.Status.Phones?.Count is > 0)
            {
                try { store.ClearSetup(); setup = null; SetupQR.Source = null; renderedSetup = null; Refresh(); }
                catch (Exception error) { ErrorText.Text = SetupError(error); }
            }
            return;
        }
        setupBusy = true;
        try
        {
            if (setup.CanReplace)
            {
                ShowExpiredSetup();
                return;
            }
            // This rebuilds the code when the setup has no code and nothing is on screen, such as
            // after the record was reset.
            if (setup.Record.Code is null && renderedSetup is null)
            {
                await setup.Prepare(lifetime.Token);
                var url = setup.Record.Invitation.Url;
                SetupQR.Source = QRImage(url);
                renderedSetup = url;
                SetupGuidance.Text = "Scan this QR code with your iPhone. It expires in 10 minutes.";
            }
            // Advance returns null until setup completes. A null result just waits for the next
            // timer tick.
            var configuration = await setup.Advance(Environment.MachineName, CodexHome, lifetime.Token);
            if (configuration is null) return;
            // The companion is restarted only when the configuration differs from the current one.
            // A tick that repeats after a failed PublishReady does not restart it.
            if (this.configuration != configuration)
            {
                this.configuration = configuration;
                Start();
            }
            // setupPublished is set only after PublishReady succeeds. A failure lands in the
            // catch, and the next tick advances and publishes again.
            await setup.PublishReady(lifetime.Token);
            setupPublished = true;
            SetupGuidance.Text = "Finishing the encrypted connection. Keep Pocket Vibe open on your iPhone.";
            ErrorText.Text = "";
        }
        catch (Exception error)
        {
            if (!quitting) ShowSetupError(error);
        }
        finally { setupBusy = false; }
    }

    private void Start()
    {
        if (configuration is null || quitting) return;
        // Starting always clears the paused and failed flags. A failed start sets startFailed
        // again below.
        paused = false;
        startFailed = false;
        try
        {
            companion.Start(configuration, store.DirectoryPath);
            ErrorText.Text = "";
        }
        catch
        {
            startFailed = true;
            ErrorText.Text = StartFailure;
        }
        Refresh();
    }

    private void Refresh()
    {
        if (quitting) return;
        // The setup panel stays visible while there is no configuration or a setup record is still
        // being finished.
        PairPanel.Visibility = configuration is null || setup is not null ? Visibility.Visible : Visibility.Collapsed;
        RefreshSetupDesktop();
        ConnectedPanel.Visibility = configuration is null ? Visibility.Collapsed : Visibility.Visible;
        var status = companion.Status;
        // A failed start counts as recovered once the companion reports a connection and no
        // failure. The error text is cleared only if it still shows StartFailure.
        if (startFailed && companion.Failure is null && (status.DesktopConnected || status.RelayConnected))
        {
            startFailed = false;
            if (ErrorText.Text == StartFailure) ErrorText.Text = "";
        }
        // The pairing part of the presentation is built from the status's Ready and Paired values
        // with no third value.
        var presentation = ConnectionPresentation.Create(status, new(status.Ready, status.Paired, null), paused, startFailed, companion.Failure is not null);
        DesktopStatus.Text = presentation.Desktop;
        RelayStatus.Text = presentation.Relay;
        ConnectionTitle.Text = presentation.Title;
        ConnectionTitle.Foreground = presentation.Ready ? Brushes.ForestGreen : SystemColors.ControlTextBrush;
        ConnectionGuidance.Text = presentation.Guidance;
        RetryButton.Visibility = presentation.Ready ? Visibility.Collapsed : Visibility.Visible;
        RetryButton.Content = presentation.RetryLabel;
        RetryButton.IsEnabled = !pairingBusy;
        PauseButton.Content = presentation.PauseLabel;
        PauseButton.IsEnabled = !pairingBusy;
        PairedSettings.Visibility = PhonesCard.Visibility = ScreenshotCard.Visibility = configuration is null ? Visibility.Collapsed : Visibility.Visible;
        // Adding or changing a phone is disabled while paused, during a pairing operation, or
        // while setup is unfinished.
        ChangePhoneButton.IsEnabled = ScanButton.IsEnabled = !paused && !pairingBusy && setup is null;
        // Order matters: stale failure text is cleared only if ErrorText still shows it, then the
        // new failure is recorded and shown unless paused.
        if (ErrorText.Text == companionFailure) ErrorText.Text = "";
        companionFailure = companion.Failure;
        if (!paused && companionFailure is not null) ErrorText.Text = companionFailure;
        RefreshRestarts();
        RefreshUpdates();
        RefreshPairing();
        RefreshPhones();
    }

    private void RefreshSetupDesktop()
    {
        // Skips when the setup panel is hidden or a launch is in progress, so the launch's own
        // finally block decides the final state.
        if (PairPanel.Visibility != Visibility.Visible || openingSetupDesktop) return;
        try
        {
            var application = setupDesktop.Inspect();
            // A missing Process means the desktop app is not running. The status then asks the
            // user to open it and shows the open button.
            SetupDesktopStatus.Text = application.Process is null
                ? $"Open {application.Name} before connecting."
                : $"{application.Name} is running. Keep it open and signed in.";
            OpenSetupDesktopButton.Content = $"Open {application.Name}";
            OpenSetupDesktopButton.Visibility = application.Process is null ? Visibility.Visible : Visibility.Collapsed;
            DownloadCodexButton.Visibility = Visibility.Collapsed;
        }
        catch
        {
            SetupDesktopStatus.Text = "Open ChatGPT or Codex on this PC. If it is not installed, download Codex first.";
            OpenSetupDesktopButton.Visibility = Visibility.Collapsed;
            DownloadCodexButton.Visibility = Visibility.Visible;
        }
    }

    private async void OpenSetupDesktopClick(object sender, RoutedEventArgs e)
    {
        if (openingSetupDesktop) return;
        openingSetupDesktop = true;
        OpenSetupDesktopButton.IsEnabled = false;
        try
        {
            var application = setupDesktop.Inspect();
            // Launches only when the app is not already running. Otherwise the click just clears
            // the error.
            if (application.Process is null) await setupDesktop.Launch(application);
            SetupDesktopError.Text = "";
        }
        catch
        {
            SetupDesktopError.Text = "The desktop app could not open. Open ChatGPT or Codex from Start, then check again.";
        }
        finally
        {
            openingSetupDesktop = false;
            OpenSetupDesktopButton.IsEnabled = true;
            RefreshSetupDesktop();
        }
    }

    private void CheckSetupDesktopClick(object sender, RoutedEventArgs e)
    {
        SetupDesktopError.Text = "";
        RefreshSetupDesktop();
    }

    private void DownloadCodexClick(object sender, RoutedEventArgs e)
    {
        try { using (Process.Start(new ProcessStartInfo("https://chatgpt.com/codex") { UseShellExecute = true })) { } }
        catch { SetupDesktopError.Text = "The browser could not open. Visit chatgpt.com/codex on this PC."; }
    }

    /// <summary>
    /// The state's Error text takes precedence over its phase. For example, phase "ready" with
    /// AppName "Codex" and no error gives "Codex restarted". A null state gives the unavailable
    /// text.
    /// </summary>
    private static string RestartLabel(ApplicationRestartState? state) => state?.Error ?? state?.Phase switch
    {
        "stopping" => $"Quitting {state.AppName}…",
        "starting" => $"Starting {state.AppName}…",
        "reconnecting" => $"Waiting for {state.AppName} to reconnect…",
        "ready" => $"{state.AppName} restarted",
        "forceRequired" => $"{state.AppName} did not quit",
        "failed" => "Restart could not be verified",
        _ => state is null ? "Restart controls are unavailable" : $"Restart {state.AppName} if it stops responding."
    };

    private void RefreshRestarts()
    {
        var desktop = restarts?.Desktop.State;
        var server = restarts?.Server.State;
        DesktopRestartStatus.Text = RestartLabel(desktop);
        ServerRestartStatus.Text = RestartLabel(server);
        RestartDesktopButton.Content = $"Restart {desktop?.AppName ?? "ChatGPT"}…";
        ForceDesktopButton.Content = $"Force restart {desktop?.AppName ?? "ChatGPT"}…";
        // The desktop and server restarts block each other while either is busy. A desktop restart
        // stuck in "forceRequired" must use the force button.
        RestartDesktopButton.IsEnabled = desktop is not null && !desktop.Busy && desktop.Phase != "forceRequired" && server?.Busy != true;
        ForceDesktopButton.Visibility = desktop?.Phase == "forceRequired" ? Visibility.Visible : Visibility.Collapsed;
        RestartServerButton.IsEnabled = server is not null && !server.Busy && desktop?.Busy != true;
    }

    private void ConfirmRestart(string method, bool force = false)
    {
        if (restarts is null) return;
        // Any method other than "desktopRestart" targets the server state.
        var target = method == "desktopRestart" ? restarts.Desktop.State : restarts.Server.State;
        var message = method == "serverRestart"
            ? "Your iPhone will reconnect when Pocket Vibe starts again. Your desktop chat app stays open."
            : force ? "Force restart can interrupt running tasks and lose unsaved work." : "Restarting can interrupt running tasks.";
        // The dialog defaults to No, so pressing Enter does not restart.
        if (MessageBox.Show(this, message, $"Restart {target.AppName}?", MessageBoxButton.YesNo, MessageBoxImage.Warning, MessageBoxResult.No)
            != MessageBoxResult.Yes) return;
        // Sends the revision of the state the user just confirmed.
        var reply = restarts.Request(method, target.Revision, force);
        if (!reply.Ok) ErrorText.Text = reply.Error;
        RefreshRestarts();
    }

    private void RestartDesktopClick(object sender, RoutedEventArgs e) => ConfirmRestart("desktopRestart");
    private void ForceDesktopClick(object sender, RoutedEventArgs e) => ConfirmRestart("desktopRestart", force: true);
    private void RestartServerClick(object sender, RoutedEventArgs e) => ConfirmRestart("serverRestart");
    private void RetryClick(object sender, RoutedEventArgs e) => Start();

    private void PauseClick(object sender, RoutedEventArgs e)
    {
        // The same button resumes when paused by starting the companion again.
        if (paused) { Start(); return; }
        paused = true;
        companion.Stop();
        ErrorText.Text = "";
        Refresh();
    }

    private void ReadSettings()
    {
        try
        {
            // The checkbox and the window's ShowInTaskbar both take the stored value in one
            // assignment.
            TaskbarOption.IsChecked = ShowInTaskbar = settings.ShowInTaskbar;
            LoginOption.IsChecked = settings.OpenAtLogin;
        }
        catch { ErrorText.Text = "Windows settings could not be read. Check this user's folder and registry access."; }
    }

    private void ShowPage()
    {
        // The scroll offset is saved only when moving from a visible dashboard to the phone page.
        if (phoneVisible && DashboardPanel.Visibility == Visibility.Visible) dashboardOffset = PageScroll.VerticalOffset;
        DashboardPanel.Visibility = phoneVisible ? Visibility.Collapsed : Visibility.Visible;
        PhonePanel.Visibility = phoneVisible ? Visibility.Visible : Visibility.Collapsed;
        DoneButton.Visibility = phoneVisible ? Visibility.Visible : Visibility.Collapsed;
        PageTitle.Text = phoneVisible ? "Connect an iPhone" : "Pocket Vibe";
        Refresh();
        // Scrolling happens after Refresh has laid out the newly visible panel. The phone page
        // always opens at the top.
        PageScroll.ScrollToVerticalOffset(phoneVisible ? 0 : dashboardOffset);
    }

    private void DoneClick(object sender, RoutedEventArgs e) { phoneVisible = false; ShowPage(); }

    private void TaskbarClick(object sender, RoutedEventArgs e)
    {
        try
        {
            settings.SetTaskbar(TaskbarOption.IsChecked == true);
            ShowInTaskbar = settings.ShowInTaskbar;
        }
        catch
        {
            // Restores the checkbox from the window's current ShowInTaskbar after a failed save.
            TaskbarOption.IsChecked = ShowInTaskbar;
            ErrorText.Text = "The display preference could not be saved. Check folder access and retry.";
        }
    }

    private void LoginClick(object sender, RoutedEventArgs e)
    {
        try
        {
            settings.SetLogin(LoginOption.IsChecked == true);
            LoginOption.IsChecked = settings.OpenAtLogin;
        }
        catch
        {
            // The click has already toggled the box, so flipping it back restores the state from
            // before the failed change.
            LoginOption.IsChecked = LoginOption.IsChecked != true;
            ErrorText.Text = "Windows could not change login startup. Check your organization's settings and retry.";
        }
    }

    private void RefreshPhones()
    {
        var status = companion.Status;
        var phones = status.Phones;
        // A live replacement code keeps a snapshot of phone IDs. When presence is known and some
        // reported phone is missing from the snapshot, a new phone has used the code and the
        // replacement is cleared. For example, snapshot [A, B] and status [A, B, C] clears it.
        if (!pairingBusy && replacement is { Cancelling: false, PhoneIDs: { } existing } && status.PhonePresenceKnown
            && phones?.Any(phone => !existing.Contains(phone.Id)) == true)
        {
            try { store.ClearReplacement(); replacement = null; RefreshPairing(); }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                ErrorText.Text = "An iPhone connected, but the previous code could not be cleared. Check folder access and retry.";
            }
        }
        // For example, three phones with two online gives "3 paired · 2 online". Without presence
        // data the online count is replaced by "Status unavailable".
        PhonesSummary.Text = phones is null
            ? "Connect the relay to see paired iPhones."
            : $"{phones.Count} paired{(status.PhonePresenceKnown ? $" · {phones.Count(phone => phone.Online)} online" : " · Status unavailable")}";
        // Reported phones come first, followed by unconfirmed disconnects that are no longer
        // reported, sorted by ID.
        var visible = (phones ?? [])
            .Concat(unconfirmedPhoneDisconnects.Values.Where(pending => phones?.Any(phone => phone.Id == pending.Id) != true).OrderBy(phone => phone.Id))
            .ToArray();
        // Each row keeps the PairedPhone itself so the row's disconnect button can hand it back to
        // DisconnectPhoneClick.
        PhonesList.ItemsSource = visible.Select(phone => new
        {
            Phone = phone,
            phone.Name,
            Detail = (phones?.Any(value => value.Id == phone.Id) == true ? phone.Presence(status.PhonePresenceKnown) : "Disconnect unconfirmed")
                + " · " + phone.ShortID,
            DisconnectEnabled = !pairingBusy
        }).ToArray();
        // The pending confirmation is dropped once its phone no longer appears in the list, but
        // not while an operation is running.
        if (!pairingBusy && disconnectingPhone is not null && !visible.Any(phone => phone.Id == disconnectingPhone.Id))
            disconnectingPhone = null;
        DisconnectPhonePanel.Visibility = disconnectingPhone is null ? Visibility.Collapsed : Visibility.Visible;
        DisconnectPhonePrompt.Text = disconnectingPhone is null ? ""
            : $"Disconnect {disconnectingPhone.Name} ({disconnectingPhone.ShortID})? This iPhone will need to scan a new QR code to reconnect. Your other iPhones will stay connected.";
        ConfirmDisconnectPhoneButton.IsEnabled = CancelDisconnectPhoneButton.IsEnabled = !pairingBusy;
    }

    private void DisconnectPhoneClick(object sender, RoutedEventArgs e)
    {
        // The phone comes from the clicked button's Tag. Clicks from any other sender are ignored.
        if (pairingBusy || sender is not System.Windows.Controls.Button { Tag: PairedPhone phone }) return;
        disconnectingPhone = phone;
        RefreshPhones();
    }

    private void CancelDisconnectPhoneClick(object sender, RoutedEventArgs e)
    {
        disconnectingPhone = null;
        RefreshPhones();
    }

    private async void ConfirmDisconnectPhoneClick(object sender, RoutedEventArgs e)
    {
        // Proceeds only if the phone is still reported by the companion or is already a pending
        // unconfirmed disconnect being retried.
        if (pairingBusy || quitting || configuration is null || disconnectingPhone is not { } phone
            || (companion.Status.Phones?.Any(value => value.Id == phone.Id) != true && !unconfirmedPhoneDisconnects.ContainsKey(phone.Id))) return;
        // Recorded before any work, so the phone stays listed if the relay call fails after the
        // local revoke.
        unconfirmedPhoneDisconnects[phone.Id] = phone;
        pairingBusy = true;
        ErrorText.Text = "";
        Refresh();
        try
        {
            // Revoke the iPhone's signing key locally before relay cleanup.
            store.RevokePhone(phone.Id);
            // Only after the relay succeeds is the phone removed from the unconfirmed set and
            // forgotten by the companion.
            await new RelayAdmin(client, configuration).DisconnectPhone(phone.Id, lifetime.Token);
            unconfirmedPhoneDisconnects.Remove(phone.Id);
            companion.ForgetPhone(phone.Id);
            disconnectingPhone = null;
        }
        catch (Exception error) when (error is HttpRequestException or OperationCanceledException
            or JsonException or InvalidOperationException or IOException or KeyNotFoundException or InvalidDataException)
        {
            if (!quitting) ErrorText.Text = $"Could not disconnect {phone.Name}. Try again.";
        }
        finally
        {
            pairingBusy = false;
            if (!quitting) Refresh();
        }
    }

    private async void ChangePhoneClick(object sender, RoutedEventArgs e)
    {
        phoneVisible = true;
        ShowPage();
        await ChangePairing(cancel: false);
    }

    private void RefreshPairing()
    {
        // An expired code is cleared here only when no pairing operation is running. A failed
        // clear leaves the record for the next tick.
        if (!pairingBusy && pairing is not null && pairing.ExpiresAt <= DateTimeOffset.UtcNow)
            try { store.ClearReplacement(); replacement = null; }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException) { ErrorText.Text = "The expired pairing code could not be cleared. Check folder access and retry."; }
        var available = pairing is not null && pairing.ExpiresAt > DateTimeOffset.UtcNow;
        var cancelling = replacement?.Cancelling == true;
        // A QR code is shown only for an unexpired code that is not being cancelled.
        var url = available && !cancelling ? replacement?.Invitation?.Url : null;
        if (renderedPairing != url) { PairingQR.Source = url is null ? null : QRImage(url); renderedPairing = url; }
        PairingGuidance.Text = cancelling ? "Cancelling the previous code. Pocket Vibe will retry until cancellation is confirmed or the code expires."
            : available ? $"On iPhone, choose Scan computer QR code. Scan before {pairing!.ExpiresAt.ToLocalTime():g}. Keep it private."
            : pairing is null ? "Show a QR code to connect your iPhone." : "This QR code expired. Show a new QR code to continue.";
        CreatePairingButton.Visibility = available ? Visibility.Collapsed : Visibility.Visible;
        CancelPairingButton.Visibility = available ? Visibility.Visible : Visibility.Collapsed;
        CancelPairingButton.Content = cancelling ? "Retry cancellation" : "Cancel new pairing";
        CreatePairingButton.IsEnabled = !pairingBusy && !paused;
        CancelPairingButton.IsEnabled = !pairingBusy;
    }

    private async void CreatePairingClick(object sender, RoutedEventArgs e) => await ChangePairing(cancel: false);
    private async void CancelPairingClick(object sender, RoutedEventArgs e) => await ChangePairing(cancel: true);

    /// <summary>
    /// Lets the timer and startup keep retrying a cancellation until it succeeds or the code is
    /// cleared.
    /// </summary>
    private Task ResumeCancellation() => replacement?.Cancelling == true ? ChangePairing(cancel: true) : Task.CompletedTask;

    private async Task ChangePairing(bool cancel)
    {
        // Cancelling needs an existing code, and creating needs none. Any other call returns
        // without doing anything.
        if (pairingBusy || quitting || configuration is null || (cancel ? pairing is null : pairing is not null)) return;
        pairingBusy = true;
        ErrorText.Text = "";
        Refresh();
        try
        {
            var relay = new RelayAdmin(client, configuration);
            // A new code expires 10 minutes from now. Cancelling reuses the stored code and its
            // invitation.
            var code = cancel ? pairing! : relay.CreateCode() with { ExpiresAt = DateTimeOffset.UtcNow.AddMinutes(10) };
            var invitation = cancel ? this.replacement?.Invitation : DeviceInvitation.Create(configuration, store.Identity(), code);
            // The record is saved with Cancelling true before any relay call, so an interrupted
            // create or cancel is later withdrawn by ResumeCancellation. It also stores the
            // current phone IDs that RefreshPhones uses to spot a new phone.
            var replacement = new ReplacementPairing(configuration.MacToken, code, Cancelling: true,
                companion.Status.Phones?.Select(phone => phone.Id).ToArray() ?? [], invitation);
            store.SaveReplacement(replacement);
            this.replacement = replacement;
            if (cancel)
            {
                // The local invitation is removed before the relay cancel. The replacement record
                // is deleted only after the relay confirms.
                store.ClearInvitation();
                await relay.Cancel(replacement.Code, lifetime.Token);
                store.ClearReplacement();
                this.replacement = null;
            }
            else
            {
                // The invitation is stored locally before the relay is asked to pair the code.
                store.Invite(invitation!);
                await relay.Pair(replacement.Code, lifetime.Token);
                // When quitting, the record is left with Cancelling true, so the next start
                // cancels this code.
                if (quitting) return;
                store.SaveReplacement(replacement with { Cancelling = false });
                this.replacement = replacement with { Cancelling = false };
            }
        }
        catch (Exception error) when (error is HttpRequestException or OperationCanceledException or JsonException
            or InvalidOperationException or IOException or KeyNotFoundException or UnauthorizedAccessException or System.Security.Cryptography.CryptographicException or InvalidDataException)
        {
            // A failure leaves the saved record with Cancelling true, so the timer keeps retrying
            // cancellation of the unconfirmed code.
            if (!quitting) ErrorText.Text = "Pairing could not be confirmed. Your paired iPhones stay connected. Try again.";
        }
        finally
        {
            pairingBusy = false;
            if (!quitting) Refresh();
        }
    }

    private void RefreshUpdates()
    {
        var value = updates.State;
        var installed = value.Installed;
        // A revision of 0 is left out. For example, version 1.4, release 20 and revision 2 gives
        // "1.4 (20)-2".
        VersionText.Text = $"{installed.Version} ({installed.Release}){(installed.Revision == 0 ? "" : $"-{installed.Revision}")}";
        UpdateStatus.Text = value.Phase switch
        {
            "checking" => "Checking for updates…",
            "downloading" => "Downloading update…",
            "installing" or "preparing" => "Installing update. Pocket Vibe will restart…",
            "available" => $"Version {value.Available?.Version} ({value.Available?.Release})-{value.Available?.Revision} is available."
                + (value.Available is { } available ? $" Requires iPhone app build {available.MinimumClient}{(available.MaximumClient is { } maximum ? $"–{maximum}" : " or later")}." : ""),
            "verified" or "current" => "Pocket Vibe is up to date.",
            "failed" => value.Error ?? "The update could not finish. Check again to retry.",
            _ => "Check for a newer version of Pocket Vibe."
        };
        CheckUpdateButton.IsEnabled = !value.Busy;
        InstallUpdateButton.Visibility = value.Phase == "available" ? Visibility.Visible : Visibility.Collapsed;
        UpdateProgress.Visibility = value.Busy ? Visibility.Visible : Visibility.Collapsed;
        // The bar is indeterminate when no progress value is reported.
        UpdateProgress.IsIndeterminate = value.Progress is null;
        UpdateProgress.Value = value.Progress ?? 0;
    }

    private void RequestUpdate(string action)
    {
        var reply = updates.Request(action);
        if (!reply.Ok) ErrorText.Text = reply.Error;
        Refresh();
    }

    private void CheckUpdateClick(object sender, RoutedEventArgs e) => RequestUpdate("check");
    private void InstallUpdateClick(object sender, RoutedEventArgs e) => RequestUpdate("install");

    private void LinkClick(object sender, RoutedEventArgs e)
    {
        // Opens only string Tags that begin with the fixed help address prefix. Any other Tag is
        // ignored.
        if (sender is not System.Windows.Controls.Button { Tag: string url } || !url.StartsWith("https://remote.example/", StringComparison.Ordinal)) return;
        try { Process.Start(new ProcessStartInfo(url) { UseShellExecute = true })?.Dispose(); }
        catch { ErrorText.Text = "The browser could not open. Visit remote.example for help."; }
    }

    private void QuitClick(object sender, RoutedEventArgs e) => Quit();

    /// <summary>
    /// Setting quitting first makes the pending handlers, callbacks and OnClosing skip their UI
    /// work. The timer stops and the token is cancelled before the collaborators and the HTTP
    /// client are disposed. Close then goes through because quitting is already set.
    /// </summary>
    private void Quit()
    {
        quitting = true;
        statusTimer.Stop();
        lifetime.Cancel();
        tray.Visible = false;
        tray.Dispose();
        companion.Dispose();
        restarts?.Dispose();
        updates.Dispose();
        client.Dispose();
        Close();
        Application.Current?.Shutdown();
    }
}
