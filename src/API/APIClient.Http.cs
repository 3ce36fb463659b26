using Norvinix.Util;
using System;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;

namespace Norvinix.API
{
    /// <summary>
    /// The HTTP layer: every request goes to a path relative to the file server's address, with
    /// the bearer token and, where asked, this client's request key.
    /// </summary>
    internal partial class APIClient
    {
        /// <summary>
        /// Header that carries ApiSettings.UniqueRequestKey; the audit log returns it as requestKey.
        /// </summary>
        public const string REQUEST_KEY_HEADER = "X-Request-Key";

        /// <summary>
        /// One static client is shared by every APIClient instance, so connections are reused. The
        /// ten-minute timeout bounds each SendAsync.
        /// </summary>
        private static readonly HttpClient s_httpClient = new HttpClient() { Timeout = TimeSpan.FromMinutes(10) };

        private string SendGET_string(string path)
        {
            return Send(HttpMethod.Get, path, null, false);
        }

        private string SendPOST_string(string path, string json, bool bSendRequestKey)
        {
            return Send(HttpMethod.Post, path, json, bSendRequestKey);
        }

        private string SendPUT_string(string path, string json, bool bSendRequestKey)
        {
            return Send(HttpMethod.Put, path, json, bSendRequestKey);
        }

        private string SendDELETE_string(string path, bool bSendRequestKey)
        {
            return Send(HttpMethod.Delete, path, null, bSendRequestKey);
        }

        private HttpRequestMessage CreateRequest(HttpMethod method, string path, string json, bool bSendRequestKey)
        {
            // Standard relative-URI rules apply: ServerURL must end in a slash for its last path
            // segment to be kept. Example: a base ending in /api/ keeps api, and one ending in
            // /api drops it.
            var request = new HttpRequestMessage(method, new Uri(new Uri(LocalConfiguration.Settings.ApiSettings.ServerURL), path));
            // The token is fetched for every request, so each call uses whatever token OpenID
            // currently holds.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", OpenID.GetAccessToken());
            if (USER_AGENT_HDR1 != null)
            {
                request.Headers.UserAgent.Add(USER_AGENT_HDR1);
            }
            if (USER_AGENT_HDR2 != null)
            {
                request.Headers.UserAgent.Add(USER_AGENT_HDR2);
            }
            if (bSendRequestKey)
            {
                // GET requests never pass true, so only writes can be matched to this client in
                // the audit log.
                request.Headers.Add(REQUEST_KEY_HEADER, LocalConfiguration.Settings.ApiSettings.UniqueRequestKey);
            }
            if (json != null)
            {
                request.Content = new StringContent(json, Encoding.UTF8, "application/json");
            }
            return request;
        }

        /// <summary>
        /// Returns the response body; throws HttpException when the request fails or the server
        /// answers with an error status.
        /// </summary>
        private string Send(HttpMethod method, string path, string json, bool bSendRequestKey)
        {
            try
            {
                using (var request = CreateRequest(method, path, json, bSendRequestKey))
                using (var response = s_httpClient.SendAsync(request).Result)
                {
                    // The body is read before the status check, but the exception text carries
                    // only the status code and reason phrase.
                    string body = response.Content.ReadAsStringAsync().Result;
                    if (!response.IsSuccessStatusCode)
                    {
                        throw new HttpException($"{method} {path} failed: {(int)response.StatusCode} {response.ReasonPhrase}", null);
                    }
                    return body;
                }
            }
            catch (HttpException)
            {
                throw;
            }
            catch (Exception e)
            {
                // Network failures, timeouts and the AggregateException from .Result all become an
                // HttpException that names the method and path.
                throw new HttpException($"{method} {path} failed", e);
            }
        }

        /// <summary>
        /// Writes the file's bytes into target; false when the download fails or shutdownEvent is
        /// set before it ends.
        /// </summary>
        public bool DownloadFileContents(HashStreamWrapper target, string accountUid, string fileUid, WaitHandle shutdownEvent)
        {
            try
            {
                using (var request = CreateRequest(HttpMethod.Get, $"accounts/{accountUid}/files/{fileUid}/download", null, false))
                using (var response = s_httpClient.SendAsync(request, HttpCompletionOption.ResponseHeadersRead).Result)
                {
                    if (!response.IsSuccessStatusCode)
                    {
                        logger.Error($"Download of file '{fileUid}' failed: {(int)response.StatusCode} {response.ReasonPhrase}");
                        return false;
                    }

                    using (Stream source = response.Content.ReadAsStreamAsync().Result)
                    {
                        // 81920 bytes is 80 × 1024, so each read moves at most 80 KB.
                        byte[] buffer = new byte[81920];
                        int read;
                        while ((read = source.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            // WaitOne(0) polls without blocking. The check runs between chunks, so
                            // a set event leaves target holding a partial file.
                            if (shutdownEvent != null && shutdownEvent.WaitOne(0))
                            {
                                logger.Info($"Download of file '{fileUid}' aborted by shutdown");
                                return false;
                            }
                            target.Write(buffer, 0, read);
                        }
                    }
                    // The flush runs only after the last chunk, so it is skipped on every early
                    // return.
                    target.Flush();
                    return true;
                }
            }
            catch (Exception e)
            {
                logger.Error($"Download of file '{fileUid}' failed", e);
                return false;
            }
        }
    }
}
