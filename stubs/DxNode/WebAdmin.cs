// Part of the DxEnterprise management node stand-in (see Program.cs): the web admin's side of the node. Kestrel on
// 127.0.0.1 serves the published DxWebAdmin (its wwwroot; page addresses fall back to index.html) and a WebSocket at
// /ws carrying DxCom messages, one frame per binary message, to the same command table that dxcli reaches; with
// --cluster, the alert changes that dxcluster sends go to the signed-in web admins (Forward.Listen).
// Settings: --web-port/DXNODE_WEB_PORT (0 picks a free port; no web admin when unset), --webroot/DXNODE_WEBROOT (the
// published wwwroot, ./wwwroot).
using System.Net;
using System.Net.WebSockets;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.StaticFiles;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.FileProviders;
using Microsoft.Extensions.Logging;
using ObtaLio;

namespace DxNode;

static class WebAdmin
{
    public static void Start(NodeState state, string port, string webroot)
    {
        if (port == null)
            return;
        var builder = WebApplication.CreateSlimBuilder();
        builder.Logging.ClearProviders();
        builder.WebHost.UseKestrel(k => k.Listen(IPAddress.Loopback, int.Parse(port)));
        var app = builder.Build();
        app.UseWebSockets();
        app.Map("/ws", async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest)
                context.Response.StatusCode = 400;
            else
                await Serve(new Session(state), await context.WebSockets.AcceptWebSocketAsync());
        });
        webroot = Path.GetFullPath(webroot ?? "wwwroot");
        if (Directory.Exists(webroot))
        {
            var files = new PhysicalFileProvider(webroot);
            app.UseDefaultFiles(new DefaultFilesOptions { FileProvider = files });
            app.UseStaticFiles(new StaticFileOptions { FileProvider = files, ServeUnknownFileTypes = true, ContentTypeProvider = new FileExtensionContentTypeProvider() });
            app.MapFallbackToFile("index.html", new StaticFileOptions { FileProvider = files });
        }
        app.StartAsync().Wait();
        app.Lifetime.ApplicationStopping.Register(() => Environment.Exit(0)); // SIGTERM ends the node, not only the web host
        var address = app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>().Addresses.First();
        Console.WriteLine($"DxNode web admin on {address}, serving {webroot}");
        if (Forward.Cluster != null)
            Forward.Listen(Alert);
    }

    static readonly Dictionary<WebSocket, Session> _open = new();

    // An alert change from dxcluster goes to each signed-in web admin, as the Status message it came in.
    static void Alert(DxComMessage msg)
    {
        lock (_open)
            foreach (var (ws, session) in _open.ToList())
                if (ws.State != WebSocketState.Open)
                    _open.Remove(ws); // Serve ended on an error
                else if (session.User != null)
                    try { Send(ws, msg); }
                    catch (Exception) { } // closing
    }

    // One message at a time on a socket: the answers of Serve and the alerts.
    static void Send(WebSocket ws, DxComMessage msg)
    {
        lock (ws)
            ws.SendAsync((byte[])msg, WebSocketMessageType.Binary, true, CancellationToken.None).Wait();
    }

    // Each command is answered in the order it came, with its XID and the final flag.
    static async Task Serve(Session session, WebSocket ws)
    {
        var buf = new byte[64 * 1024];
        lock (_open)
            _open[ws] = session;
        while (ws.State == WebSocketState.Open)
        {
            var msg = await DxComMessage.ReceiveAsync(ws, buf);
            if (msg == null)
                break;
            if (!msg.IsCommand)
                continue;
            var response = msg.CreateResponse();
            try
            {
                response.Params.Add(Commands.Run(session, msg.Action, msg.Params));
            }
            catch (CommandResultException e)
            {
                var result = e.GetResult();
                (response.Status, response.Params) = (result.Status, result.Params.ToList());
            }
            catch (Exception e)
            {
                (response.Status, response.Params) = (1, [e.Message]);
            }
            Send(ws, response);
        }
        lock (_open)
            _open.Remove(ws);
    }
}
