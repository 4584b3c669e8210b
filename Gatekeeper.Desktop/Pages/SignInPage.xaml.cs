/*
 * Signs a staff user in through AppState.Api and then routes them by role. When AppState.Device
 * holds an enrolled device, the login is device-signed with its stored private key; otherwise it
 * uses username, password and optional code only. If the server reports that authenticator setup
 * is required, a dialog shows a QR code built in memory, enables the authenticator with the typed
 * code and logs in again. Admins and event managers go straight to the shell, while other roles
 * pick an event from a list and press Open. Device enrolment creates a key pair and persists it,
 * and every failure is turned into a status message by Friendly.
 */
using System;
using System.Net.Http;
using System.Runtime.InteropServices.WindowsRuntime;
using Gatekeeper.Client;
using Gatekeeper.Contracts;
using Gatekeeper.Domain;
using Gatekeeper.Domain.Security;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Input;
using Microsoft.UI.Xaml.Media;

namespace Gatekeeper.Desktop.Pages;

public sealed partial class SignInPage : Page
{
    public SignInPage()
    {
        InitializeComponent();
        // The enrolment panel appears only while no device is stored, and Enrol_Click hides it
        // once enrolment succeeds.
        EnrolPanel.Visibility = AppState.Device is null ? Visibility.Visible : Visibility.Collapsed;
        // Shows only the first eight characters of the device id.
        DeviceInfo.Text = AppState.Device is null
            ? $"Not enrolled · app {AppState.AppVersion}"
            : $"Device {AppState.DeviceId.ToString()[..8]} · enrolled · app {AppState.AppVersion}";
    }

    private void Password_KeyDown(object sender, KeyRoutedEventArgs e)
    {
        // Checking IsEnabled stops Enter from starting a second request, because SignIn_Click
        // disables the button until its finally block runs.
        if (e.Key == Windows.System.VirtualKey.Enter && SignInButton.IsEnabled)
        {
            SignIn_Click(sender, e);
        }
    }

    private async void SignIn_Click(object sender, RoutedEventArgs e)
    {
        Status.Text = "";
        // The finally block re-enables the button on every exit, including the early returns and
        // caught errors.
        SignInButton.IsEnabled = false;
        try
        {
            // A blank field becomes null, so the server gets no code rather than an empty one.
            var totp = string.IsNullOrWhiteSpace(Totp.Text) ? null : Totp.Text.Trim();
            LoginResponseV2 session;
            // The empty property pattern matches only a non-null Device and binds it to enrolled.
            if (AppState.Device is { } enrolled)
            {
                session = await AppState.Api.LoginWithDeviceAsync(
                    Username.Text.Trim(), Password.Password, totp,
                    enrolled.DeviceId, enrolled.Private, AppState.AppVersion);
            }
            else
            {
                session = await AppState.Api.LoginAsync(Username.Text.Trim(), Password.Password, totp);
            }

            if (session.MfaSetupRequired)
            {
                var setup = await AppState.Api.MfaSetupAsync();
                // The box is created here and placed inside the dialog content so its text can
                // still be read after the dialog closes.
                var code = new TextBox
                {
                    Header = "Then enter the 6-digit code it shows",
                    PlaceholderText = "000000",
                    MaxLength = 6,
                };
                var dialog = new ContentDialog
                {
                    Title = "Set up your authenticator",
                    PrimaryButtonText = "Enable",
                    CloseButtonText = "Cancel",
                    XamlRoot = XamlRoot,
                    Content = await MfaSetupContentAsync(setup, code),
                };
                // Cancel or closing the dialog leaves the user signed out of this attempt, with an
                // explanation in Status.
                if (await dialog.ShowAsync() != ContentDialogResult.Primary)
                {
                    Status.Text = "An admin requires an authenticator code for your account. Set it up to sign in.";
                    return;
                }
                // After enabling, the login is repeated with the same freshly typed code, because
                // the earlier session only signalled that setup was needed.
                await AppState.Api.MfaEnableAsync(code.Text.Trim());
                session = AppState.Device is { } d
                    ? await AppState.Api.LoginWithDeviceAsync(
                        Username.Text.Trim(), Password.Password, code.Text.Trim(),
                        d.DeviceId, d.Private, AppState.AppVersion)
                    : await AppState.Api.LoginAsync(Username.Text.Trim(), Password.Password, code.Text.Trim());
            }

            var user = session.User;
            // Admins skip event selection and open the shell on "events".
            if (user.Role is StaffRole.Admin)
            {
                if (App.MainWindow is MainWindow window) { window.ShowShell("events"); }
                return;
            }

            if (user.Role == StaffRole.EventManager)
            {
                // An event manager is sent to the "gate" shell for the first event the server
                // returns.
                var managed = await AppState.Api.GetEventsAsync();
                if (managed.Count == 0)
                {
                    Status.Text = "No events are assigned to you yet. Ask an admin to assign one on the Users page.";
                    // Signing out here keeps the session from staying open when there is nothing
                    // to manage.
                    await AppState.SignOutAsync();
                    return;
                }
                await AppState.SelectEventAsync(managed[0]);
                if (App.MainWindow is MainWindow window) { window.ShowShell("gate"); }
                return;
            }

            // For all other roles the page stays open and shows an event picker with the first
            // entry preselected. The Sign in button is swapped for Open.
            var events = await AppState.Api.GetEventsAsync();
            if (events.Count == 0)
            {
                Status.Text = "No events yet. An event manager must create one first.";
                return;
            }
            Events.ItemsSource = events;
            Events.SelectedIndex = 0;
            Events.Visibility = Visibility.Visible;
            OpenButton.Visibility = Visibility.Visible;
            SignInButton.Visibility = Visibility.Collapsed;
        }
        catch (Exception ex)
        {
            Status.Text = Friendly(ex);
        }
        finally
        {
            SignInButton.IsEnabled = true;
        }
    }

    private async void Open_Click(object sender, RoutedEventArgs e)
    {
        // Nothing happens while no event is selected.
        if (Events.SelectedItem is not EventDto evt)
        {
            return;
        }
        OpenButton.IsEnabled = false;
        Status.Text = "";
        try
        {
            await AppState.SelectEventAsync(evt);
            if (App.MainWindow is MainWindow window)
            {
                // Unlike the admin and event-manager paths, no page name is passed to the shell.
                window.ShowShell(null);
            }
        }
        catch (Exception ex)
        {
            Status.Text = Friendly(ex);
        }
        finally
        {
            OpenButton.IsEnabled = true;
        }
    }

    private async void Enrol_Click(object sender, RoutedEventArgs e)
    {
        Status.Text = "";
        try
        {
            // The key pair is created locally and only the public key is sent. The private key is
            // kept here for later device-signed logins.
            var (publicKey, privateKey) = DeviceIdentity.Generate();
            var response = await AppState.Api.EnrolDeviceAsync(EnrolCode.Text.Trim(), publicKey, AppState.AppVersion);
            // The device is persisted for later launches and also placed in AppState, so the next
            // sign-in in this session is already device-signed.
            SecureStore.SaveDevice(response.DeviceId, privateKey);
            AppState.Device = (response.DeviceId, privateKey);
            EnrolPanel.Visibility = Visibility.Collapsed;
            DeviceInfo.Text = $"Device {response.DeviceName} · enrolled just now";
        }
        catch (Exception ex)
        {
            Status.Text = Friendly(ex);
        }
    }

    private static async System.Threading.Tasks.Task<StackPanel> MfaSetupContentAsync(MfaSetupResponse setup, TextBox code)
    {
        // The otpauth URI is encoded at error-correction level M and rendered to PNG bytes at 8
        // pixels per module.
        var pngBytes = new QRCoder.PngByteQRCode(
            new QRCoder.QRCodeGenerator().CreateQrCode(setup.OtpAuthUri, QRCoder.QRCodeGenerator.ECCLevel.M))
            .GetGraphic(8, true);
        using var stream = new Windows.Storage.Streams.InMemoryRandomAccessStream();
        await stream.WriteAsync(pngBytes.AsBuffer());
        // Writing leaves the stream position at the end, so it is rewound before the image reads
        // from it.
        stream.Seek(0);
        var image = new Microsoft.UI.Xaml.Media.Imaging.BitmapImage();
        await image.SetSourceAsync(stream);

        // The plain secret stays hidden until the user asks for it through the link below.
        var key = new TextBox
        {
            Text = setup.SecretBase32,
            IsReadOnly = true,
            FontFamily = new FontFamily("Consolas"),
            Visibility = Visibility.Collapsed,
        };
        var cantScan = new HyperlinkButton
        {
            Content = "Can't scan? Enter a key instead",
            Padding = new Thickness(0),
            HorizontalAlignment = HorizontalAlignment.Left,
        };
        // Clicking the link reveals the key and hides the link, so it works only once.
        cantScan.Click += (_, _) =>
        {
            key.Visibility = Visibility.Visible;
            cantScan.Visibility = Visibility.Collapsed;
        };

        return new StackPanel
        {
            Spacing = 10,
            Children =
            {
                new TextBlock
                {
                    Text = "Scan this QR code with Microsoft Authenticator or Google Authenticator.",
                    TextWrapping = TextWrapping.Wrap,
                },
                new Border
                {
                    Background = new SolidColorBrush(Microsoft.UI.Colors.White),
                    Padding = new Thickness(8),
                    CornerRadius = new CornerRadius(8),
                    HorizontalAlignment = HorizontalAlignment.Left,
                    Child = new Image { Source = image, Width = 220, Height = 220 },
                },
                cantScan,
                key,
                code,
            },
        };
    }

    /// <summary>
    /// Arms are tried from the top, so a 401 whose body contains "mfa_required" asks for the code,
    /// while any other 401 reads as wrong credentials. Errors with no matching arm fall through to
    /// Fmt.Error.
    /// </summary>
    private static string Friendly(Exception ex) => ex switch
    {
        GatekeeperApiException { StatusCode: 401 } api when api.Body.Contains("mfa_required")
            => "Enter the 6-digit code from your authenticator app",
        GatekeeperApiException { StatusCode: 401 } => "Wrong username or password",
        GatekeeperApiException { StatusCode: 429 } => "Too many attempts. Wait a minute and try again",
        GatekeeperApiException { StatusCode: 423 } => "Account locked for 15 minutes after repeated failures",
        GatekeeperApiException { StatusCode: 403 } => "This device is not enrolled or was revoked",
        HttpRequestException => "Cannot reach the server. Check the network connection",
        _ => Fmt.Error(ex),
    };
}
