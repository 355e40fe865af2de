/*
 * Runs an OAuth2 authorization-code login in an embedded WebView2 browser and stores the result in
 * the shared ApplicationState. OnInitialized creates the browser with its own profile folder and
 * opens the API client's auth URL. Every navigation passes through HandleBrowserControlNavigation,
 * which lets ordinary pages load but intercepts the configured redirect URI and hands it to
 * RequestToken. RequestToken exchanges the code for a token, fetches the token info and may derive
 * the API base URI. One CancellationTokenSource links the Cancel button to those requests, and the
 * outcome is reported to the caller through DialogResult.
 */
using System.IO;
using System.Web;
using System.Windows;
using Microsoft.Extensions.Logging;
using Microsoft.Web.WebView2.Core;
using RENNETOR.Common.Configuration;
using RENNETOR.Common.RetailApi;

namespace RENNETOR.Config
{
  public partial class ElrezaLoginWindow
  {
    /// <summary>
    /// Cancelled only by HandleCancel; its token goes to both API calls in RequestToken, so
    /// cancelling the dialog also aborts a pending token exchange.
    /// </summary>
    private readonly CancellationTokenSource _cancellationTokenSource;

    private ILogger Logger => (Application.Current as App)!.Logger;

    /// <summary>
    /// Keeps the WebView2 browser profile in a WebView2 subfolder of the configuration file's
    /// directory.
    /// </summary>
    private string UserDataFolder => Path.Combine(ConnectorState.ConfigFileDirectory, "WebView2");

    public ApplicationState ApplicationState => (Application.Current as App)!.ApplicationState;

    public ElrezaLoginWindow()
    {
      _cancellationTokenSource = new CancellationTokenSource();

      InitializeComponent();
    }

    private void HandleCancel(object sender, EventArgs e)
    {
      _cancellationTokenSource.Cancel();

      DialogResult = false;
      Close();
    }

    /// <summary>
    /// The environment and CoreWebView2 must both be awaited before CoreWebView2 can be used; until
    /// then WebView.CoreWebView2 is not available for subscribing or navigating.
    /// </summary>
    private async void OnInitialized(object sender, EventArgs e)
    {
      // Initialise the WebView2 CoreWebView2 property.
      var environment = await CoreWebView2Environment.CreateAsync(userDataFolder: UserDataFolder);
      await WebView.EnsureCoreWebView2Async(environment);

      var loginUrl = ApplicationState.ApiClient.BuildAuthUrl().ToString();
      // Subscribed before Navigate so that the first navigation and every redirect after it are
      // seen.
      WebView.CoreWebView2.NavigationStarting += HandleBrowserControlNavigation;
      WebView.CoreWebView2.Navigate(loginUrl);
    }

    private void HandleBrowserControlNavigation(object? sender, CoreWebView2NavigationStartingEventArgs e)
    {
      var destination = new Uri(e.Uri);
      // GetLeftPart(UriPartial.Path) drops the query and fragment, so an auth code carried in the
      // redirect query is never written to the log.
      Logger.LogInformation("Navigating to {Destination}", destination.GetLeftPart(UriPartial.Path));

      // Only scheme, host, port and path are compared, case-insensitively; the query holding the
      // code is ignored. Any other destination, such as the provider's own login pages, returns
      // here and loads normally.
      if (
        Uri.Compare(
          destination,
          ApiSetup.RedirectUri,
          UriComponents.Scheme | UriComponents.Host | UriComponents.Port | UriComponents.Path,
          UriFormat.SafeUnescaped,
          StringComparison.InvariantCultureIgnoreCase
        ) != 0
      )
      {
        return;
      }

      // Stops the browser from loading the redirect URI itself; the code is read from the URI
      // instead.
      e.Cancel = true;
      RequestToken(destination);
    }

    private async void RequestToken(Uri fullRedirectUri)
    {
      Logger.LogInformation("Fetching token...");

      try
      {
        // ParseQueryString URL-decodes the values, and GetValues returns null when the key is
        // absent.
        var queryParams = HttpUtility.ParseQueryString(fullRedirectUri.Query);
        var parameterValues = queryParams.GetValues("code");
        // A missing code or several "code" values both throw, which ends in the general catch and
        // ShowError.
        if (parameterValues == null || parameterValues.Length == 0)
        {
          throw new ApplicationException("Did not receive an auth code via OAuth2");
        }
        if (parameterValues.Length > 1)
        {
          throw new ApplicationException("Received multiple auth codes via OAuth2");
        }

        // Single cannot fail here because the checks above leave exactly one value.
        var code = parameterValues.Single();

        Logger.LogInformation("Received authentication code. Fetching token...");
        // The token is stored before GetTokenInfo runs, and ApiToken is already set if that later
        // call fails.
        ApplicationState.ApiToken =
          await ApplicationState.ApiClient.GetTokenFromAuthCode(
            code,
            _cancellationTokenSource.Token
          );

        Logger.LogInformation(
          "Received API token. Expires in: {ExpiresIn}. Fetching user info...",
          ApplicationState.ApiToken.ExpiresIn
        );
        var tokenInfo = await ApplicationState.ApiClient.GetTokenInfo(_cancellationTokenSource.Token);
        ApplicationState.ApiTokenInfo = tokenInfo;

        Logger.LogInformation(
          "Received token info: company={Company}, code version={CodeVersion}, user={User}",
          tokenInfo.Company,
          tokenInfo.CodeVersion,
          tokenInfo.User
        );

        // Runs only after both requests have succeeded, so a failed login never changes BaseUri.
        ApplyAutoDerivedBaseUri(tokenInfo);
      }
      catch (OperationCanceledException) when (_cancellationTokenSource.IsCancellationRequested)
      {
        // The user cancelled, and HandleCancel has already closed the dialog.
        return;
      }
      catch (Exception exception)
      {
        Logger.LogError(exception, "Error while acquiring token");
        ShowError();
        return;
      }

      MessageBox.Show(
        "U bent succesvol ingelogd bij Elreza-administratie " +
        $"{ApplicationState.Company} als gebruiker {ApplicationState.UserName}",
        "Inloggen bij Elreza geslaagd",
        MessageBoxButton.OK
      );

      // A true result is what tells the opener to save the new token.
      DialogResult = true;
      Close();
    }

    /// <summary>
    /// When the base URI is configured automatically, derive it from the company
    /// in the token information.
    /// </summary>
    private void ApplyAutoDerivedBaseUri(ApiTokenInfo tokenInfo)
    {
      // An explicit base URI override always wins; nothing is derived.
      if (ApplicationState.HasBaseUriOverride)
      {
        return;
      }

      var template = ApplicationState.ApiSetup.ApiBaseUriTemplate;
      var company = tokenInfo.Company;
      if (string.IsNullOrEmpty(template) || string.IsNullOrEmpty(company))
      {
        return;
      }

      // Every occurrence of the exact, case-sensitive placeholder is replaced by the company; a
      // template without the placeholder is returned unchanged.
      var derivedBaseUri = template.Replace("{customerCode}", company);
      // If the result is not an absolute URI, only a warning is logged and BaseUri keeps its
      // previous value.
      if (!Uri.TryCreate(derivedBaseUri, UriKind.Absolute, out _))
      {
        Logger.LogWarning(
          "Could not auto-configure API base URI: '{Derived}' (from template '{Template}' and company '{Company}') " +
          "is not a valid absolute URI",
          derivedBaseUri,
          template,
          company
        );
        return;
      }

      Logger.LogInformation(
        "Auto-configuring API base URI from template '{Template}' with company '{Company}': {Derived}",
        template,
        company,
        derivedBaseUri
      );
      ApplicationState.BaseUri = derivedBaseUri;
    }

    /// <summary>
    /// Ends the dialog the same way as cancelling, with DialogResult false, but after showing an
    /// error message.
    /// </summary>
    private void ShowError()
    {
      MessageBox.Show(
        "Er is een fout opgetreden tijdens het inloggen bij Elreza.",
        "Inloggen bij Elreza mislukt",
        MessageBoxButton.OK,
        MessageBoxImage.Error
      );

      DialogResult = false;
      Close();
    }
  }
}
