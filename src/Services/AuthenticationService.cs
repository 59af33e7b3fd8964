/*
 * Signs the user in to the feeds server with OpenID Connect and keeps the resulting access token
 * for the rest of the app. VerifySignedIn first tries a token stored by PersistenceService and
 * uses it if the API accepts it; otherwise it falls back to SignIn. SignIn opens the login page in
 * the system browser and waits on a loopback HttpListener for a single redirect. It then exchanges
 * that redirect for tokens and stores the access token. A status notification with a Retry action
 * tracks the pending sign-in, and LoggedIn fires whenever a token is accepted.
 */
using System.Diagnostics;
using System.Net;
using System.Security.Claims;
using System.Text;
using Godot;
using IdentityModel.OidcClient;

namespace Porifera.Services;

public class AuthenticationService
{
    public delegate void Notify();

    /// <summary>
    /// Every derived path is built by plain concatenation, so a FEEDS_SERVER value must end in a
    /// slash. ApiPath is then the server plus "api/", and FeedBaseUri is the server plus
    /// "api/feed/".
    /// </summary>
    public static readonly string ServerPath = Environment.GetEnvironmentVariable("FEEDS_SERVER") ?? "https://feeds-server.example/";
    public static string ApiPath => ServerPath + "api/";
    public static string FeedBaseUri => ApiPath + "feed/";
    /// <summary>
    /// This value is used both as the listener prefix and as the redirect sent to the server, so
    /// the browser's redirect lands on the listener started in SignIn.
    /// </summary>
    private const string RedirectUri = "http://127.0.0.1:7890/";
    private const string ResponseString =
        "<html><head><meta http-equiv='refresh' content='10;url=https://feeds-server.example'></head><body>You are logged in.</body></html>";

    /// <summary>
    /// Holds the id of the current progress notification, which is passed back to Notify with each
    /// status message; it is reset unless the new message is itself a progress one.
    /// </summary>
    private Guid tempStatusNotificationId;

    public LoginResult Result { get; private set; }
    public string Token { get; private set; }
    public ClaimsPrincipal User => Result?.User;
    public string UserName { get; private set; }
    public Guid UserId { get; private set; }
    public bool IsLoggedIn => Token != null;

    private HttpListener http = null;
    private DateTime startedSignIn;

    public event Notify LoggedIn;

    public async Task<bool> VerifySignedIn()
    {
        if (ServiceManager.Current.PersistenceService.StayOffline)
        {
            ServiceManager.Current.UserNotificationService.Notify("'Stay offline' is enabled, this feature requires a server connection to use", UserNotificationService.NotificationType.Warning);
            return false;
        }
        string token = ServiceManager.Current.PersistenceService.AuthToken;
        if (!IsLoggedIn)
        {
            if (token != null)
            {
                // A stored token is reused only after the API accepts it; a rejected or absent
                // token falls through to the interactive SignIn below.
                if (await ServiceManager.Current.ApiService.CheckAuthenticated(token))
                {
                    Token = token;
                    LoggedIn?.Invoke();
                    SetStatusNotification("Still signed in from previous session", UserNotificationService.NotificationType.Success);
                    return true;
                }
            }
            await SignIn();
        }
        return true;
    }

    public async Task SignIn()
    {
        // Ignores repeat calls within 30 seconds of a previous start; Retry clears it.
        if(startedSignIn != default && startedSignIn + TimeSpan.FromSeconds(30) > DateTime.Now)
        {
            return;
        }
        startedSignIn = DateTime.Now;
        SetStatusNotification("Waiting for user sign in at https://feeds-server.example/", UserNotificationService.NotificationType.Progress);
        
        // Stops a listener left over from an earlier attempt so the new one can take the same
        // prefix.
        if (http != null)
        {
            http.Stop();
            http = null;
        }

        http = new HttpListener();
        http.Prefixes.Add(RedirectUri);

        Console.WriteLine("Listening..");
        http.Start();

        var options = new OidcClientOptions
        {
            Authority = ServerPath,

            ClientId = "desktopClient",
            Scope = "openid IdentityServerApi profile",
            RedirectUri = RedirectUri,
            ClientSecret = "<client-secret>",
            Policy = new Policy()
            {
                Discovery = new()
                {
                    RequireHttps = false,
                    AuthorityValidationStrategy = new HerokuAuthorityValidationStrategy()
                }
            }
        };

        try
        {
            var client = new OidcClient(options);
            // The returned state carries the start URL and the values ProcessResponseAsync needs
            // to check the redirect, so the same state object must be passed there.
            var state = await client.PrepareLoginAsync();
                
            Console.WriteLine($"Start URL: {state.StartUrl}");
            // Shell execution is what lets a URL open in the default browser instead of being run
            // as a program.
            var proc = new Process()
            {
                StartInfo = new ProcessStartInfo(state.StartUrl)
                {
                    UseShellExecute = true
                }
            };
            proc.Start();

            // Only the first request to the prefix is taken, and it is treated as the redirect
            // whatever its path.
            HttpListenerContext context = await http.GetContextAsync();

            // RawUrl holds the path and query of the redirect, from which ProcessResponseAsync
            // parses the authorization response.
            string formData = context.Request.RawUrl;

            // Send a response (so the browser doesn't hang)
            HttpListenerResponse response = context.Response;
            byte[] buffer = Encoding.UTF8.GetBytes(ResponseString);
            // The length must be set before anything is written to the output stream.
            response.ContentLength64 = buffer.Length;
            var responseOutput = response.OutputStream;
            await responseOutput.WriteAsync(buffer, 0, buffer.Length);
            responseOutput.Close();

            GD.Print($"Form Data: {formData}");
            Result = await client.ProcessResponseAsync(formData, state);

            if (Result.IsError)
            {
                GD.Print("\n\nError:\n", Result.Error);
            }
            else
            {
                GD.Print("\n\nClaims:");

                foreach (Claim claim in Result.User.Claims)
                {
                    Console.WriteLine("{0}: {1}", claim.Type, claim.Value);
                }
                GD.Print();
                GD.Print("Access token received");

                if (!string.IsNullOrWhiteSpace(Result.RefreshToken))
                {
                    GD.Print("Refresh token received");
                }

                // The token is stored in PersistenceService so a later VerifySignedIn can reuse
                // it, and it reaches disk only when that service is saved. LoggedIn fires before
                // UserId and UserName are filled in, so handlers still see the previous values.
                ServiceManager.Current.PersistenceService.AuthToken = Result.AccessToken;
                Token = Result.AccessToken;
                LoggedIn?.Invoke();
                UserId = GetUserId(User);
                UserName = User?.Identity?.Name;
            }
            http.Stop();
            http = null;
        }
        catch (Exception e)
        {
            http?.Stop();
            http = null;
            GD.Print("Authentication failed: ", e.Message);
        }
        // On failure the progress notification stays up with its Retry action.
        if (IsLoggedIn)
        {
            SetStatusNotification("Sign in succeeded", UserNotificationService.NotificationType.Success);
        }
    }

    /// <summary>
    /// Reads the sub claim; if it is missing or not a GUID, TryParse leaves the result as
    /// Guid.Empty, so a sub of "abc" yields Guid.Empty. More than one sub claim makes
    /// SingleOrDefault throw.
    /// </summary>
    private static Guid GetUserId(ClaimsPrincipal user)
    {
        string userId = user.Claims.SingleOrDefault(c => c.Type == "sub")?.Value ?? "";
        Guid.TryParse(userId, out var result);
        return result;
    }

    private void SetStatusNotification(string message, UserNotificationService.NotificationType type)
    {
        var notificationId = ServiceManager.Current.UserNotificationService.Notify(
            message, type, tempStatusNotificationId, type == UserNotificationService.NotificationType.Progress ? "Retry" : null,
            type == UserNotificationService.NotificationType.Progress ? () =>
            {
                // Retry stops the waiting listener and clears the 30-second guard so the delayed
                // SignIn is not ignored.
                http?.Stop();
                startedSignIn = default;
                Task.Delay(500).ContinueWith(_ => SignIn());
            } : null
        );
        tempStatusNotificationId = default;
        if (type == UserNotificationService.NotificationType.Progress)
        {
            tempStatusNotificationId = notificationId;
        }
    }
}
