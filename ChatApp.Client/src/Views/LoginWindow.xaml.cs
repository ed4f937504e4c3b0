/*
 * Runs the sign-in window: sign in, register, verify an account with a code, resend that code, and
 * reset a forgotten password, each on one of four panels swapped inside the same window. Every
 * server call goes through Run, which first validates and saves the server address and points
 * App.Api at it, then disables the pressed button, shows a wait cursor and turns an ApiException
 * into an on-screen error. A successful sign-in stores the token, starts the session and closes
 * the window. Closing the window any other way while no session exists exits the application.
 */
using System;
using System.ComponentModel;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ChatApp.Client.Services;
using ChatApp.Shared;

namespace ChatApp.Client.Views;

public partial class LoginWindow : Window
{
    /// <summary>
    /// Set just before Close on a successful sign-in, so OnClosing does not treat that close as
    /// giving up and exit the app.
    /// </summary>
    private bool _signedIn;

    public LoginWindow(string? message)
    {
        InitializeComponent();
        ServerUrl.Text = AppSettings.Current.ServerUrl;
        LoginUser.Text = AppSettings.Current.LastUserName ?? "";
        if (message is not null)
        {
            Show(message, error: true);
        }
        // Focus goes to the user name box when it is empty, otherwise to the password box, since a
        // remembered name needs only the password.
        Loaded += (_, _) => (LoginUser.Text.Length == 0 ? LoginUser : (UIElement)LoginPassword).Focus();
    }

    private void Show(string message, bool error)
    {
        Message.Text = message;
        // The brush is bound by resource key, so it follows resource changes: errors use
        // DangerBrush and confirmations use OnlineBrush.
        Message.SetResourceReference(TextBlock.ForegroundProperty, error ? "DangerBrush" : "OnlineBrush");
        Message.Visibility = Visibility.Visible;
    }

    private void ClearMessage() => Message.Visibility = Visibility.Collapsed;

    private void SwitchTo(StackPanel panel)
    {
        ClearMessage();
        // Shows only the given panel and collapses the other three; the previous panel's message
        // is cleared first.
        foreach (var p in new[] { LoginPanel, RegisterPanel, VerifyPanel, ForgotPanel })
        {
            p.Visibility = ReferenceEquals(p, panel) ? Visibility.Visible : Visibility.Collapsed;
        }
    }

    private bool ApplyServer()
    {
        var url = ServerUrl.Text.Trim().TrimEnd('/');
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri)
            || (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps))
        {
            Show("Enter a valid server address, for example http://192.168.1.10:5000", error: true);
            return false;
        }
        // Settings are written only when the address changed, but App.Api is reconfigured on every
        // call.
        if (AppSettings.Current.ServerUrl != url)
        {
            AppSettings.Current.ServerUrl = url;
            AppSettings.Current.Save();
        }
        App.Api.Configure(url);
        return true;
    }

    private async Task Run(Button? button, Func<Task> action)
    {
        // An invalid address stops here, before the button is disabled; ApplyServer has already
        // shown the error.
        if (!ApplyServer())
        {
            return;
        }
        ClearMessage();
        if (button is not null)
        {
            button.IsEnabled = false;
        }
        Mouse.OverrideCursor = Cursors.Wait;
        try
        {
            // Only ApiException is caught here; any other exception passes on after finally
            // restores the cursor and the button.
            await action();
        }
        catch (ApiException ex)
        {
            Show(ex.Message, error: true);
        }
        finally
        {
            Mouse.OverrideCursor = null;
            if (button is not null)
            {
                button.IsEnabled = true;
            }
        }
    }

    private async void Login_Click(object sender, RoutedEventArgs e)
    {
        await Run(LoginButton, async () =>
        {
            try
            {
                var reply = await App.Api.PostAsync<LoginResponse>("/api/auth/login",
                    new LoginRequest(LoginUser.Text.Trim(), LoginPassword.Password));
                TokenStore.Save(reply.Token);
                _signedIn = true;
                App.StartSession(reply.Token, reply.Me);
                Close();
            }
            catch (ApiException ex) when (ex.Message.StartsWith("NOT_VERIFIED"))
            {
                // Reached when the server's message starts with NOT_VERIFIED. Catching it here
                // keeps Run from showing the raw text. The verify panel then works with the name
                // still in LoginUser.
                SwitchTo(VerifyPanel);
                Show("Your account is not verified yet. Enter the code we sent you.", error: true);
            }
        });
    }

    private void LoginPassword_KeyDown(object sender, KeyEventArgs e)
    {
        if (e.Key == Key.Enter)
        {
            // Pressing Enter in the password box follows the same path as the sign-in button.
            Login_Click(sender, e);
        }
    }

    private async void Register_Click(object sender, RoutedEventArgs e)
    {
        // Check locally before anything reaches the network.
        var email = RegEmail.Text.Trim();
        var phone = RegPhone.Text.Trim();
        // Arms are tried in order and the first match wins. A bad email is reported before the
        // phone is checked, and the password rules before the match check. With both contact
        // fields empty, the contact message is shown.
        var problem = (email, phone) switch
        {
            ({ Length: 0 }, { Length: 0 }) => "Enter a mobile number or an email address.",
            ({ Length: > 0 }, _) when InputRules.Email(email) is { } emailProblem => emailProblem,
            (_, { Length: > 0 }) when InputRules.Phone(phone) is { } p => p,
            _ when InputRules.Password(RegPassword.Password) is { } bad => bad,
            _ when RegPassword.Password != RegPassword2.Password => "The passwords do not match.",
            _ => null
        };
        if (problem is not null)
        {
            Show(problem, error: true);
            return;
        }

        await Run(RegisterButton, async () =>
        {
            var reply = await App.Api.PostAsync<RegisterResponse>("/api/auth/register",
                new RegisterRequest(RegUser.Text.Trim(), RegDisplay.Text.Trim(),
                    RegEmail.Text.Trim(), RegPhone.Text.Trim(), RegPassword.Password));
            // Copied because verify, resend and sign-in all read the user name from LoginUser.
            LoginUser.Text = RegUser.Text.Trim();
            if (reply.VerificationRequired)
            {
                SwitchTo(VerifyPanel);
            }
            else
            {
                SwitchTo(LoginPanel);
                // Carries the new password over so the user can sign in straight away.
                LoginPassword.Password = RegPassword.Password;
            }
            Show(reply.Message, error: false);
        });
    }

    private async void Verify_Click(object sender, RoutedEventArgs e)
    {
        await Run(sender as Button, async () =>
        {
            await App.Api.PostAsync("/api/auth/verify",
                new VerifyRequest(LoginUser.Text.Trim(), VerifyCode.Text.Trim()));
            SwitchTo(LoginPanel);
            Show("Account verified. You can sign in now.", error: false);
        });
    }

    private async void ResendCode_Click(object sender, RoutedEventArgs e)
    {
        await Run(sender as Button, async () =>
        {
            // Resending reuses ForgotPasswordRequest, carrying only the user name from the sign-in
            // box.
            await App.Api.PostAsync("/api/auth/resend-code",
                new ForgotPasswordRequest(LoginUser.Text.Trim()));
            Show("A new code has been sent.", error: false);
        });
    }

    private async void SendResetCode_Click(object sender, RoutedEventArgs e)
    {
        await Run(sender as Button, async () =>
        {
            await App.Api.PostAsync("/api/auth/forgot",
                new ForgotPasswordRequest(ForgotUser.Text.Trim()));
            Show("If the account exists, a code has been sent to its email or mobile.", error: false);
        });
    }

    // Keeps typing in the phone box to digits only.
    private void DigitsOnly_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        // Marking the input handled drops it: one character that is not an ASCII digit, such as
        // "+" or a space, rejects the whole input chunk.
        e.Handled = !e.Text.All(char.IsAsciiDigit);
    }

    private async void Reset_Click(object sender, RoutedEventArgs e)
    {
        // The new password is checked against the same InputRules as registration before any
        // request is sent.
        var problem = InputRules.Password(ResetPassword.Password);
        if (problem is not null)
        {
            Show(problem, error: true);
            return;
        }
        await ResetPasswordAsync(sender as Button);
    }

    private async Task ResetPasswordAsync(Button? button)
    {
        await Run(button, async () =>
        {
            await App.Api.PostAsync("/api/auth/reset",
                new ResetPasswordRequest(ForgotUser.Text.Trim(), ResetCode.Text.Trim(), ResetPassword.Password));
            // Fills in the sign-in box so the user only has to type the new password.
            LoginUser.Text = ForgotUser.Text.Trim();
            SwitchTo(LoginPanel);
            Show("Password changed. Sign in with your new password.", error: false);
        });
    }

    private void ShowRegister_Click(object sender, RoutedEventArgs e) => SwitchTo(RegisterPanel);
    private void ShowLogin_Click(object sender, RoutedEventArgs e) => SwitchTo(LoginPanel);

    private void ShowForgot_Click(object sender, RoutedEventArgs e)
    {
        // Carries the typed user name over to the reset form.
        ForgotUser.Text = LoginUser.Text;
        SwitchTo(ForgotPanel);
    }

    protected override void OnClosing(CancelEventArgs e)
    {
        base.OnClosing(e);
        // The app exits only when the user has not signed in and no session exists. After a
        // successful sign-in, or when a session already exists, only the window closes.
        if (!_signedIn && App.Session is null)
        {
            App.ExitApp();
        }
    }
}
