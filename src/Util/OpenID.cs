/*
 * Signs the user in through OpenID Connect using the system browser and a local HTTP listener, and
 * keeps the resulting tokens in LocalConfiguration.Settings.UserAccount. Login starts the listener
 * on the configured redirect address, opens the authorization URL and waits up to LoginTimeout
 * seconds for the redirect. It then passes the redirect's query or body to the OIDC client to
 * obtain tokens. GetAccessToken returns the stored token while more than ten minutes remain on it.
 * Otherwise it refreshes the token through RefreshTokenValue under a lock and saves the
 * configuration when the refresh succeeds.
 */
using IdentityModel.Client;
using IdentityModel.OidcClient;
using IdentityModel.OidcClient.Results;
using log4net;
using Newtonsoft.Json;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;

namespace Norvinix.Util
{
    public class OpenID
    {
        /// <summary>
        /// Success is true only when new tokens were stored; Result holds the server's answer only
        /// when that answer was an error or had no access token, and is null in every other case.
        /// </summary>
        public class RefreshResult
        {
            public RefreshResult(bool success, RefreshTokenResult info) { Success = success; Result = info; }
            public bool Success { get; set; }
            public RefreshTokenResult Result { get; set; }
        }
        private static readonly ILog logger = LogManager.GetLogger(typeof(OpenID));

        /// <summary>
        /// Serializes GetAccessToken so that callers arriving together with an expired token cause
        /// a single refresh; later callers find the new token valid.
        /// </summary>
        private static object TOKEN_REFRESH_LOCK = new object();

        /// <summary>
        /// Returns true only when tokens were obtained and stored; every failure path logs and
        /// returns false. The listener is started before the browser opens so the redirect cannot
        /// arrive unheard.
        /// </summary>
        public static async Task<bool> Login()
        {
            string redirectUri = "";
            int redirectPort = LocalConfiguration.Settings.OpenidSettings.RedirectPort;

            HttpListener listener = null;
            Task<HttpListenerContext> listenerTask = null;
            Exception listenerException = null;

            try
            {
                // HttpListener prefixes must end with '/'; the same URI is put into the client
                // options so the authority redirects back to this listener.
                redirectUri = $@"http://{LocalConfiguration.Settings.OpenidSettings.RedirectHost}:{redirectPort++}/";
                listener = new HttpListener();
                listener.Prefixes.Add(redirectUri);
                listener.Start();
                // Starts waiting for exactly one incoming request now; it is awaited only after
                // the browser has been launched.
                listenerTask = listener.GetContextAsync();
            }
            catch (Exception e)
            {
                listenerException = e;
                listener = null;
            }

            if (listener == null || listenerTask == null)
            {
                logger.Error("Failed to find available local port for listening", listenerException);
                return false;
            }

            AuthorizeState _state;
            OidcClient loginClient;

            try
            {
                logger.Debug($"Listening at: {redirectUri}");

                OidcClientOptions options = new OidcClientOptions()
                {
                    Authority = LocalConfiguration.Settings.OpenidSettings.OpenidAuthorityURL,
                    ClientId = LocalConfiguration.Settings.OpenidSettings.OpenidClientId,
                    Scope = LocalConfiguration.Settings.OpenidSettings.Scope,
                    RedirectUri = redirectUri
                };

                loginClient = new OidcClient(options);
                // The returned state holds the start URL plus the values that ProcessResponseAsync
                // needs later, so this _state and loginClient must be reused for the response.
                _state = await loginClient.PrepareLoginAsync();
                ProcessUtils.ShellExecute(_state.StartUrl, "", true);
            }
            catch (Exception e)
            {
                // Closing releases the port, since the pending request will never be used.
                listener.Close();
                logger.Error("OpenID login setup failed", e);
                return false;
            }

            // Wait for login or timeout
            int login_timeout = LocalConfiguration.Settings.OpenidSettings.LoginTimeout * 1000;
            HttpListenerContext context = null;
            // LoginTimeout is in seconds, e.g. 120 becomes 120000 ms; WhenAny returns whichever
            // task finishes first, and equality with listenerTask means a request arrived in time.
            if (await Task.WhenAny(listenerTask, Task.Delay(login_timeout)) == listenerTask)
            {
                context = listenerTask.Result;
            }
            else
            {
                // Closing the listener ends the pending GetContextAsync, usually with an
                // exception, which is awaited and ignored so the task does not stay unobserved.
                listener.Close();
                try
                {
                    await listenerTask;
                }
                catch (Exception)
                {
                }

                listenerTask.Dispose();
                logger.Error("User login timeout");
                return false;
            }

            var request = context.Request;
            string data;
            // The authorization response may arrive as a posted body or in the query string;
            // either is passed unparsed to ProcessResponseAsync.
            if (request.HasEntityBody)
            {
                logger.Debug($"Using entity body content");
                using (var bodyStream = request.InputStream)
                using (var reader = new StreamReader(bodyStream, request.ContentEncoding))
                {
                    data = reader.ReadToEnd();
                }
            }
            else
            {
                logger.Debug($"Using request query content");
                // Query keeps its leading '?'; a null Url yields null, which the empty check below
                // rejects.
                data = context.Request.Url?.Query;
            }

            var response = context.Response;

            try
            {
                // The browser is shown a page that closes itself after 3 seconds; a failed write
                // is only logged and the login continues.
                byte[] returnContent = Encoding.UTF8.GetBytes("<html><head><script type=\"text/javascript\">setTimeout( function() { window.close(); }, 3000);</script></head><body>This window will automatically close in 3s...</body></html>");
                using (var outputStream = response.OutputStream)
                {
                    await outputStream.WriteAsync(returnContent, 0, returnContent.Length);
                }
            }
            catch (Exception e)
            {
                logger.Error("Browser response failed: ", e);
            }

            // Both are closed before the token exchange, so the port is free whatever that
            // exchange does.
            response.Close();
            listener.Close();

            if (string.IsNullOrEmpty(data))
            {
                logger.Error("Redirect content missing or empty");
                return false;
            }

            try
            {
                LoginResult loginResult = await loginClient.ProcessResponseAsync(data, _state);
                if (loginResult.IsError)
                {
                    logger.Error($"Login error: {loginResult.Error}, {loginResult.ErrorDescription}");
                    return false;
                }
                else if (loginResult.AccessToken == null)
                {
                    logger.Error("Login failed, no access token generated");
                    return false;
                }
                else
                {
                    logger.Info("Login success, storing user tokens!");
                    // Username falls back to "user" when Identity or its Name is null; Subject
                    // becomes empty when no "sub" claim exists.
                    LocalConfiguration.Settings.UserAccount.Username = (loginResult.User.Identity != null) ? loginResult.User.Identity.Name ?? "user" : "user";
                    LocalConfiguration.Settings.UserAccount.Subject = loginResult.User.Claims.Where(c => c.Type == "sub").Select(c => c.Value).FirstOrDefault() ?? "";
                    LocalConfiguration.Settings.UserAccount.AccessToken = loginResult.AccessToken ?? "";
                    LocalConfiguration.Settings.UserAccount.RefreshToken = loginResult.RefreshToken ?? "";
                    // ValidUntil holds the expiry as UTC ticks, which isTokenValid turns back into
                    // a UTC DateTime.
                    LocalConfiguration.Settings.UserAccount.ValidUntil = loginResult.AccessTokenExpiration.UtcDateTime.Ticks;
                }
            }
            catch (Exception e)
            {
                logger.Error("Failed to process token response", e);
                return false;
            }

            return true;
        }

        /// <summary>
        /// False when no expiry was stored (0) or the token is empty; otherwise true only with more
        /// than 10 minutes left, so a token expiring in 15 minutes is valid but one expiring in
        /// exactly 10 is refreshed early.
        /// </summary>
        public static bool isTokenValid()
        {
            if (LocalConfiguration.Settings.UserAccount.ValidUntil == 0)
            {
                return false;
            }

            if (LocalConfiguration.Settings.UserAccount.AccessToken.Length == 0)
            {
                return false;
            }

            DateTime utcAccessValid = new DateTime(LocalConfiguration.Settings.UserAccount.ValidUntil, DateTimeKind.Utc);
            TimeSpan utcAccessTimeRemaining = utcAccessValid.Subtract(DateTime.UtcNow);

            if (utcAccessTimeRemaining.TotalMinutes > 10)
            {
                return true;
            }

            return false;
        }

        /// <summary>
        /// Returns an empty string when the token is stale and the refresh fails.
        /// </summary>
        public static string GetAccessToken()
        {
            string accessToken = string.Empty;

            lock (TOKEN_REFRESH_LOCK)
            {
                if (!isTokenValid())
                {
                    string refreshToken = LocalConfiguration.Settings.UserAccount.RefreshToken;
                    // Runs the async refresh on the thread pool and blocks this thread on it while
                    // still holding the lock.
                    RefreshResult result = Task.Run(async () => { return await RefreshTokenValue(refreshToken); }).Result;

                    if (!result.Success)
                    {
                        return accessToken;
                    }
                    else
                    {
                        // The configuration is saved only after a successful refresh; tokens
                        // cleared by a failed refresh are changed in memory only.
                        LocalConfiguration.Save();
                    }
                }

                accessToken = LocalConfiguration.Settings.UserAccount.AccessToken;
            }

            return accessToken;
        }

        /// <summary>
        /// Builds a client without a RedirectUri, since the refresh grant goes straight to the
        /// authority; an empty refresh token returns failure without any network call.
        /// </summary>
        public static async Task<RefreshResult> RefreshTokenValue(string refreshToken)
        {
            if (string.IsNullOrEmpty(refreshToken))
            {
                logger.Info("Refresh token unavailable");
                return new RefreshResult(false, null);
            }

            try
            {
                var _options = new OidcClientOptions()
                {
                    Authority = LocalConfiguration.Settings.OpenidSettings.OpenidAuthorityURL,
                    ClientId = LocalConfiguration.Settings.OpenidSettings.OpenidClientId,
                    Scope = LocalConfiguration.Settings.OpenidSettings.Scope,
                };

                var _client = new OidcClient(_options);

                RefreshTokenResult result = await _client.RefreshTokenAsync(refreshToken);
                if (result.IsError || result.AccessToken == null)
                {
                    if (result.IsError)
                    {
                        logger.Error($"Login error: {result.Error}, {result.ErrorDescription}");
                    }
                    else
                    {
                        logger.Error($"Refresh failed, no access token generated");
                    }

                    // With the access token cleared, isTokenValid returns false, and with the
                    // refresh token cleared, later refreshes stop at the empty check until Login
                    // runs again; ValidUntil is left as it was.
                    LocalConfiguration.Settings.UserAccount.AccessToken = "";
                    LocalConfiguration.Settings.UserAccount.RefreshToken = "";
                }
                else
                {
                    logger.Info("Refresh success, storing updated user tokens!");
                    LocalConfiguration.Settings.UserAccount.AccessToken = result.AccessToken ?? "";
                    LocalConfiguration.Settings.UserAccount.RefreshToken = result.RefreshToken ?? "";
                    LocalConfiguration.Settings.UserAccount.ValidUntil = result.AccessTokenExpiration.UtcDateTime.Ticks;

                    try
                    {
                        // Takes the subject from the identity token returned with the refresh; any
                        // failure is swallowed and the previous Subject stays.
                        var identityToken = result.IdentityToken;
                        if (identityToken != null && identityToken.Length > 0)
                        {
                            var validator = new NoValidationIdentityTokenValidator();
                            var validationResult = validator.ValidateAsync(identityToken, _options).Result;
                            LocalConfiguration.Settings.UserAccount.Subject = validationResult.User.Claims.Where(c => c.Type == "sub").Select(c => c.Value).FirstOrDefault() ?? "";
                        }
                    } catch { }

                    return new RefreshResult(true, null);
                }

                // Gives the caller the server's error details along with the failure.
                return new RefreshResult(false, result);
            }
            catch (Exception e)
            {
                logger.Error("Failed to refresh token", e);
            }

            // Reached only after an exception; the stored tokens are left unchanged on this path.
            return new RefreshResult(false, null);
        }
    }
}
