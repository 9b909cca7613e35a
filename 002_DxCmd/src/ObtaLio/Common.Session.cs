using System;
using System.Net.Sockets;
using System.Threading.Tasks;

namespace ObtaLio
{
	// The parts of Common that dxcli calls: resuming a session by its cookie, and the licence server calls.
	// The licence server is not in this source: the two licence calls are its stand-in and always refuse.
	public static partial class Common
	{
		/// Connects to host:port (TLS when useTls, checked by validate) and resumes the session the cookie names.
		public static async Task<DxComEndpoint> GetEndpointFromSessionAsync(string host, string port, string cookie, bool useTls,
			DxComSocketEndpoint.ValidateCertificateFunction validate)
		{
			var socket = new Socket(SocketType.Stream, ProtocolType.Tcp);
			await socket.ConnectAsync(host, int.Parse(port));
			var ep = new DxComSocketEndpoint(socket) { ValidateCertificate = validate };
			ep.StartAsync();
			if (useTls)
				ep.StartTlsClient(30000);
			var msg = new DxComMessage("get-session", DxComMessageType.Command);
			msg.Params.Add(cookie);
			var ctx = new DxComCommandContext(msg);
			ep.SubmitCommand(ctx);
			var response = await ctx;
			if (response == null || response.Status != 0)
			{
				ep.Close();
				throw new UnauthorizedAccessException(response?.Params.Count > 0 ? response.Params[0] : "The session was refused.");
			}
			return ep;
		}

		/// The licence server is not part of this source: activation is tried and refused, no key is made.
		public static Task<string> GenerateLicenseAsync(DxComEndpoint ep, string request) =>
			Task.FromException<string>(new InvalidOperationException("The licence server refused the request: no licence server is reachable from this build."));

		public static Task DeactivateLicenseAsync(string license, string target) =>
			Task.FromException(new InvalidOperationException("The licence server refused the request: no licence server is reachable from this build."));
	}
}
