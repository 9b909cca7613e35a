using System.Net.Sockets;
using System.Security.Cryptography.X509Certificates;
using DxCmd;

namespace ObtaLio;

/// <summary>How a command connects: TLS checks, timeout, output format and the sign-in user.</summary>
public class ConnectionConfig
{
    public bool BypassTls { get; }
    /// <summary>A fetch the user did not ask for (completions): never prompts.</summary>
    public bool Background { get; }
    public int Timeout { get; }
    public MessageFormat Format { get; }
    public string User { get; }
    public string Passkey { get; }

    public ConnectionConfig(bool bypassTls, bool background, int timeout, MessageFormat format, string user, string passkey = null)
    {
        BypassTls = bypassTls;
        Background = background;
        Timeout = timeout;
        Format = format;
        User = user;
        Passkey = passkey;
    }
}

/// <summary>The CLI's connection to the node of the active configuration, over DxCom (TLS over TCP).</summary>
public static class Connection
{
    static Task<DxComEndpoint> _session;

    static ConnectionConfig Default => new(false, false, 30000, MessageFormat.Text, "admin");

    /// <summary>The session to the active node: its saved cookie, else a new sign-in.</summary>
    public static Task<DxComEndpoint> GetSession(ConnectionConfig config = null)
    {
        config ??= Default;
        var active = Context.Config.Active;
        return _session ??= string.IsNullOrEmpty(active.Cookie)
            ? NewConnection(config)
            : Common.GetEndpointFromSessionAsync(active.Target, active.DxlPort.ToString(), active.Cookie, true, GetTlsDelegate(config, active.Pubkeys));
    }

    /// <summary>Connects to the active node and signs in with the user and passkey of <paramref name="config"/>.</summary>
    public static async Task<DxComEndpoint> NewConnection(ConnectionConfig config)
    {
        var active = Context.Config.Active;
        var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
        await socket.ConnectAsync(active.Target, active.DxlPort).WaitAsync(TimeSpan.FromMilliseconds(config.Timeout));
        var ep = new DxComSocketEndpoint(socket) { ValidateCertificate = GetTlsDelegate(config, active.Pubkeys) };
        ep.StartAsync();
        ep.StartTlsClient(config.Timeout);
        if (config.Passkey != null)
        {
            var login = await Submit(ep, "login", config.User, config.Passkey);
            if (login.Status != Utils.STATUS_SUCCESS)
                throw new UnauthorizedAccessException(login.Params.FirstOrDefault() ?? "Sign-in refused.");
        }
        _session = Task.FromResult<DxComEndpoint>(ep);
        return ep;
    }

    /// <summary>Checks the node's certificate against the pinned pubkey hashes; asks the user about a new one, unless
    /// the prompt is bypassed: then the new one is trusted and saved.</summary>
    public static DxComSocketEndpoint.ValidateCertificateFunction GetTlsDelegate(ConnectionConfig config, List<string> pubkeys) =>
        (ep, cert, chain) =>
        {
            var hash = Convert.ToBase64String(DxComSecurityContext.GetPublicKeyHash(cert));
            if (pubkeys != null && pubkeys.Contains(hash))
                return true;
            if (!config.BypassTls)
            {
                if (config.Background || Context.NonInteractive)
                    return false;
                Console.WriteLine($"The {Context.Keyword.Node} presented an unknown TLS pubkey: {hash}");
                if (!DxCmd.Commands.Shared.Prompt("Trust it and save it in the CLI configuration?"))
                    return false;
            }
            Context.Config.Active.Pubkeys ??= [];
            Context.Config.Active.Pubkeys.Add(hash);
            return true;
        };

    static async Task<DxComMessage> Submit(DxComEndpoint ep, string action, params string[] args)
    {
        var msg = new DxComMessage(action, DxComMessageType.Command);
        msg.Params.AddRange(args.Select(a => a ?? "")); // an option left out goes as an empty parameter
        var ctx = new DxComCommandContext(msg);
        ep.SubmitCommand(ctx);
        return await ctx;
    }

    public static async Task<DxComMessage> InvokeMessage(string action, params string[] args) =>
        await Submit(await GetSession(), action, args);

    public static Task<DxComMessage> InvokeMessage(string action, IEnumerable<string> args) => InvokeMessage(action, args.ToArray());

    public static Task<int> OutputMessage(string action, params string[] args) => OutputMessage(MessageFormat.Text, action, args);

    public static async Task<int> OutputMessage(MessageFormat format, string action, params string[] args) =>
        Utils.OutputDxComMessage(await InvokeMessage(action, args), format);

    public static async Task<int> OutputMessage(ConnectionConfig config, string action, params string[] args) =>
        Utils.OutputDxComMessage(await Submit(await GetSession(config), action, args), config.Format);
}
