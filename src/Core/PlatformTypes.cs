using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace WeldaRel.Core
{
    // ---------------------------------------------------------------------------
    // HttpListenerLoginCallbackServer
    // ---------------------------------------------------------------------------

    public class HttpListenerLoginCallbackServer : ILoginCallbackServer, IDisposable
    {
        private HttpListener                              _listener;
        private TaskCompletionSource<LoginCallbackResult> _tcs;
        private Thread                                    _thread;
        private bool                                      _running;
        private int                                       _port;
        private CancellationTokenRegistration             _cancellation;

        /// <summary>
        /// Tries each port from minPort to maxPort inclusive and returns the first that binds. For
        /// example, with Start(5000, 5002) and 5000 taken, the failed listener is closed and 5001
        /// is returned. If minPort &gt; maxPort or every bind fails, it throws.
        /// </summary>
        public int Start(int minPort, int maxPort)
        {
            if (_listener != null)
                throw new InvalidOperationException("Callback server already started.");

            for (var port = minPort; port <= maxPort; port++)
            {
                HttpListener candidate = null;
                try
                {
                    candidate = new HttpListener();
                    candidate.Prefixes.Add($"http://127.0.0.1:{port}/");
                    candidate.Start();
                    _listener = candidate;
                    _port     = port;
                    // RunContinuationsAsynchronously keeps awaiting code from running inline on
                    // the listener thread, which goes on to call Stop right after completing the
                    // task.
                    _tcs      = new TaskCompletionSource<LoginCallbackResult>(
                        TaskCreationOptions.RunContinuationsAsynchronously);
                    _running  = true;
                    _thread   = new Thread(ListenLoop) { IsBackground = true };
                    _thread.Start();
                    return port;
                }
                catch
                {
                    candidate?.Close();
                    _listener = null;
                }
            }

            throw new InvalidOperationException("No available ports for callback listener.");
        }

        public Task<LoginCallbackResult> WaitForCallbackAsync(CancellationToken cancellationToken)
        {
            if (_tcs == null)
                throw new InvalidOperationException("Callback server not started.");

            if (cancellationToken.CanBeCanceled)
            {
                // The local copy ties the cancellation callback to this exact completion source
                // rather than whatever _tcs holds later.
                var completion = _tcs;
                _cancellation = cancellationToken.Register(
                    () => completion.TrySetCanceled());
            }

            return _tcs.Task;
        }

        /// <summary>
        /// Stop only tears down the listener; it never completes the task itself. A waiter is
        /// released by the callback, by the loop's exception handler, or by its cancellation token.
        /// Stop is called from several paths, so it tolerates repeats: the listener is null-checked
        /// and its errors are swallowed.
        /// </summary>
        public void Stop()
        {
            _cancellation.Dispose();
            _running = false;
            try { _listener?.Stop(); _listener?.Close(); } catch { }
            _listener = null;
        }

        public void Dispose() => Stop();

        // ---- private helpers ------------------------------------------------

        private void ListenLoop()
        {
            try
            {
                // _running and the null listener set by Stop are both checked, so a shutdown from
                // HandleContext ends the loop after the current request.
                while (_running)
                {
                    var listener = _listener;
                    if (listener == null || !listener.IsListening)
                        break;

                    // Blocks until a request arrives. If the listener is stopped while waiting,
                    // the resulting exception lands in the catch below, where TrySetException is a
                    // no-op once the task already holds a result.
                    var context = listener.GetContext();
                    HandleContext(context);
                }
            }
            catch (Exception ex)
            {
                _tcs?.TrySetException(ex);
            }
            finally
            {
                Stop();
            }
        }

        private void HandleContext(HttpListenerContext context)
        {
            var request  = context.Request;
            var response = context.Response;
            var url      = request.Url;

            if (url == null)
            {
                response.StatusCode = 400;
                response.Close();
                return;
            }

            // Only a wrong path answers 404 and keeps the loop listening. Every request that
            // reaches /callback ends the server.
            if (url.AbsolutePath != "/callback")
            {
                response.StatusCode = 404;
                response.Close();
                return;
            }

            var query = ParseQuery(url.Query ?? "");

            var idToken      = GetValue(query, "id_token");
            var accessToken  = GetValue(query, "access_token");
            var refreshToken = GetValue(query, "refresh_token");
            var expiresInStr = GetValue(query, "expires_in");

            // Falls back to 3600 when expires_in is absent or not an integer. For example,
            // expires_in=abc yields 3600.
            var expiresIn = 3600;
            if (int.TryParse(expiresInStr, out var parsed))
                expiresIn = parsed;

            // Success depends only on a non-empty id_token. The access and refresh tokens may
            // still be null in a successful result.
            if (!string.IsNullOrEmpty(idToken))
            {
                // The page is written before the task completes and the listener stops, so the
                // browser gets its reply first.
                SendHtml(response, "Login Successful!", "You can close this window and return to the app.");

                var result = new LoginCallbackResult
                {
                    Success      = true,
                    IdToken      = idToken,
                    AccessToken  = accessToken,
                    RefreshToken = refreshToken,
                    ExpiresIn    = expiresIn
                };

                _tcs?.TrySetResult(result);
                Stop();
            }
            else
            {
                SendHtml(response, "Login Failed", "No token received. Please try again.");

                var result = new LoginCallbackResult
                {
                    Success = false,
                    Error   = "No token received"
                };

                _tcs?.TrySetResult(result);
                Stop();
            }
        }

        /// <summary>
        /// Both titles and messages come from fixed strings in HandleContext. Write errors are
        /// swallowed so completing the login never depends on the browser still reading. The script
        /// closes the tab after 2000 ms.
        /// </summary>
        private static void SendHtml(HttpListenerResponse response, string title, string message)
        {
            var html = $@"
                <html><body style='font-family: sans-serif; text-align: center; padding: 50px;'>
                    <h1>{title}</h1>
                    <p>{message}</p>
                    <script>setTimeout(() => window.close(), 2000);</script>
                </body></html>";

            var buffer = Encoding.UTF8.GetBytes(html);
            response.ContentType     = "text/html";
            response.ContentLength64 = buffer.Length;
            try
            {
                response.OutputStream.Write(buffer, 0, buffer.Length);
                response.Close();
            }
            catch { }
        }

        /// <summary>
        /// Keys match case-insensitively, and a leading ? is dropped. Each pair splits at the first
        /// = only, so a=b=c gives a → b=c. A key without = maps to an empty string, empty segments
        /// such as &amp;&amp; are skipped, and a repeated key keeps its last value.
        /// </summary>
        private static Dictionary<string, string> ParseQuery(string query)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

            if (string.IsNullOrEmpty(query))
                return result;

            var trimmed = query.StartsWith("?") ? query.Substring(1) : query;
            var pairs   = trimmed.Split('&');

            foreach (var pair in pairs)
            {
                if (string.IsNullOrEmpty(pair)) continue;
                var kv  = pair.Split('=', 2);
                var key = Uri.UnescapeDataString(kv[0]);
                var val = kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : string.Empty;
                result[key] = val;
            }

            return result;
        }

        private static string GetValue(Dictionary<string, string> query, string key)
        {
            // Returns null for an absent key, unlike the empty string kept for a key given without
            // a value. The success check treats both as missing.
            return query.TryGetValue(key, out var v) ? v : null;
        }
    }

    // ---------------------------------------------------------------------------
    // HttpListenerLoginCallbackServerFactory
    // ---------------------------------------------------------------------------

    public class HttpListenerLoginCallbackServerFactory : ILoginCallbackServerFactory
    {
        /// <summary>
        /// Returns a fresh instance on every call, since a server refuses a second Start while its
        /// listener is active.
        /// </summary>
        public ILoginCallbackServer Create() => new HttpListenerLoginCallbackServer();
    }
}
