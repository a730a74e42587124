/*
 * Declares, as interfaces only, the services the launcher core relies on: logging, time, stored
 * credentials and tokens, JSON, opening a browser, API requests and a local login callback server.
 * Callback servers come from a factory and expose start, wait and stop steps. A separate enum
 * lists the launcher states.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace WeldaRel.Core
{
    public interface ILogger
    {
        void Info(string message);
        void Warn(string message);
        void Error(string message);
    }

    public interface IClock
    {
        DateTime UtcNow { get; }
    }

    public interface IMachineCredentialStore
    {
        string? Load();
        void Save(string value);
    }

    public interface IAuthTokenProvider
    {
        /// <summary>
        /// Both token members are nullable, so callers must handle a null result from the async
        /// lookup and from the current-value property.
        /// </summary>
        Task<VDSTokens?> GetValidTokensAsync(CancellationToken cancellationToken);
        VDSTokens? CurrentTokens { get; }
    }

    public interface ITokenStore
    {
        VDSTokens? Load();
        void Save(VDSTokens tokens);
        void Clear();
    }

    public interface IJsonSerializer
    {
        string Serialize<T>(T value);
        T Deserialize<T>(string json);
    }

    public interface IBrowser
    {
        void Open(string url);
    }

    public interface IApiTransport
    {
        Task<ApiResponse> SendAsync(ApiRequest request, CancellationToken cancellationToken);
    }

    public interface ILoginCallbackServer : IDisposable
    {
        int Start(int minPort, int maxPort);
        Task<LoginCallbackResult> WaitForCallbackAsync(CancellationToken cancellationToken);
        void Stop();
    }

    public interface ILoginCallbackServerFactory
    {
        /// <summary>
        /// Each returned server implements IDisposable, so the caller of Create must dispose it.
        /// </summary>
        ILoginCallbackServer Create();
    }
}

namespace WeldaRel.Launcher.Services
{
    /// <summary>
    /// Checking is the first member, so it is the default value of any uninitialized LauncherState.
    /// </summary>
    public enum LauncherState
    {
        Checking,
        Ready,
        NeedsUpdate,
        NeedsInstall,
        Downloading,
        Offline,
        Paused,
        Running
    }
}
