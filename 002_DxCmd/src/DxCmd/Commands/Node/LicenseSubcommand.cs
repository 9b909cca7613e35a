/*
 * Builds the license command group: activating, deactivating, reading a node's license and
 * features, plus two hidden default commands that pass straight through. Activation is a two-step
 * exchange: the first Invoke returns a request blob for the key, the blob becomes a response
 * either online through Common.GenerateLicenseAsync or by the user pasting it back, and the second
 * Invoke sends that response. Deactivation reads each node's license, deactivates it through
 * Common, then clears it with an empty set-license. For node lists, the first nonzero status stops
 * the loop and becomes the exit code.
 */
using ObtaLio;
using System.CommandLine;
using System.CommandLine.Parsing;

namespace DxCmd.Commands.Node;

class LicenseSubcommand : Subcommand
{
	internal LicenseSubcommand() : base("license", $"Manage {Context.Keyword.Product} licenses.")
	{
		AddRange(Activate, Deactivate, Get, GetFeatures, GetProduct, List);
	}

	[Products(Product.All)]
	private static DxCommand Activate()
	{
		var cmd = new DxCommand("activate", $"Activate a {Context.Keyword.Cluster} {ParameterType.Node.ToHelpString()}.",
			new[] { "activate-server", "get-license-request", "set-license" });

		var optLicense = new DxOption<string>(ParameterType.License) { ArgumentHelpName = "AAAA-BBBB-CCCC-DDDD", IsRequired = true };
		// Marked required so the flag must appear; the validator below also rejects an explicit
		// false, so only a true value lets activation run.
		var optEula = new DxOption<bool>(ParameterType.Accept,
			"Acknowledge that you accept the terms of the EULA. For more information, visit https://support.obtalio.com/eula.",
			null, false, "--accept-eula")
		{ IsRequired = true };

		optEula.AddValidator(result =>
		{
			if (result.GetValueOrDefault<bool>() == false)
			{
				result.ErrorMessage = $"You must accept the terms of the EULA to activate the {ParameterType.Node.ToHelpString()}.";
			}
		});

		var optOffline = new DxOption<bool>(ParameterType.Offline, $"Use offline activation. " +
			$"NOTE: Offline activation is interactive and for a single {ParameterType.Node.ToHelpString()} only.");

		var optNames = new DxOption<List<string>>(ParameterType.Node, ar => Shared.RemoveCommas(ar));
		optNames.Description += $" Omitting this option will activate the currently-connected {ParameterType.Node.ToHelpString()} instead.";
		optNames.EnableDxCompletions();

		// Reads the node option's parse result from inside this option's validator; the result is
		// null when --node was not given, so a lone or omitted node passes.
		optOffline.AddValidator(result =>
		{
			var names = result.FindResultFor(optNames)?.GetValueOrDefault<List<string>>();
			if (names != null && names.Count > 1)
			{
				result.ErrorMessage = $"You may only activate one {ParameterType.Node.ToHelpString()} at a time when using offline activation.";
			}
		});

		var optAll = new DxOption<bool>(ParameterType.All, $"Activate all of the {Context.Keyword.Node}s in the {Context.Keyword.Cluster}.");

		cmd.AddRange(new IParameter[] { optLicense, optEula, optNames, optOffline, optAll });

		// The EULA option is not bound to the handler; its only effect is to block parsing through
		// its validator.
		cmd.SetHandler(async (key, names, offline, all) =>
		{
			// A null target means the currently connected node and is sent as an empty string in
			// both messages.
			async Task<int> GenerateKeyAndExecute(string? target = null)
			{
				var msg = await cmd.Invoke(1, key, target ?? "");
				if (msg.Status != 0)
				{
					Utils.WriteError(msg, $"License request for '{target}' failed.");
					return msg.Status;
				}

				string response;

				if (offline)
				{
					Console.WriteLine(msg.Params[0]);
					Console.WriteLine($"Go to https://clients.obtalio.com/Data/Activation.aspx and paste the "
						+ "blob in the request field, then paste the website response into the command line below.");

					// Offline mode needs the user to see the blob and type a reply, so it refuses
					// to run when output is redirected.
					if (Console.IsOutputRedirected)
					{
						throw new InteractiveException();
					}

					// Replaces Console.In with a reader over standard input opened with a
					// 1024-byte buffer, so the pasted response is read through that buffer size
					// rather than the default console reader.
					var keystr = new byte[1024];
					var reader = new StreamReader(Console.OpenStandardInput(keystr.Length), Console.InputEncoding, false, keystr.Length);
					Console.SetIn(reader);

					response = Console.ReadLine() ?? "";

					if (string.IsNullOrEmpty(response))
					{
						Utils.WriteError("You must enter the activation response from the website.");
						return 1;
					}
				}
				else
				{
					response = await Common.GenerateLicenseAsync(await Connection.GetSession(), msg.Params[0]);
				}

				// Sends the response, whether pasted or generated, back with the same key and
				// target to complete activation.
				msg = await cmd.Invoke(2, key, response, target ?? "");
				if (msg.Status != 0)
				{
					Utils.WriteError(msg, null);
					return msg.Status;
				}
				else
				{
					// Adds a node suffix to the success text only for named targets; the
					// connected-node case prints the message alone.
					var target_id = target == null ? "" : $" for {ParameterType.Node.ToHelpString()} '{target}'";
					Console.WriteLine(msg.Params[0] + target_id);
					return 0;
				}
			}

			if (names.Any() || all)
			{
				var status = 0;
				if (all)
				{
					var c = await ClusterData.Cluster;
					// Union keeps the explicit names first and drops duplicates, e.g. names [a]
					// with members [a, b] gives [a, b].
					names = names.Union(c.members.Select(m => m.name).ToList()).ToList();
				}

				// Stops at the first failing node and returns its status; nodes earlier in the
				// list stay activated.
				foreach (var name in names)
				{
					status = await GenerateKeyAndExecute(name);
					if (status != 0)
					{
						break;
					}
				}
				return status;
			}
			else
			{
				return await GenerateKeyAndExecute();
			}

		}, optLicense, optNames, optOffline, optAll);

		return cmd;
	}

	[Products(Product.All)]
	private static DxCommand Deactivate()
	{
		var cmd = new DxCommand("deactivate", $"Deactivate and clear the license on one or more {ParameterType.Node.ToHelpString()}s.",
			new[] { "deactivate-server" });

		var optNames = new DxOption<List<string>>(ParameterType.Node, ar => Shared.RemoveCommas(ar));
		optNames.Description += $" If no {ParameterType.Node.ToHelpString()} names are provided, the command will deactivate " +
			$"the currently-connected {ParameterType.Node.ToHelpString()}.";
		optNames.EnableDxCompletions();

		var optBypass = new DxOption<bool>(ParameterType.Bypass);
		cmd.Add(optNames);
		cmd.Add(optBypass);

		cmd.SetHandler(async (names, bypass) =>
		{
			var err = $"Deactivating a {ParameterType.Node.ToHelpString()} will render any applications and tunnels inoperable.";

			// Declining the prompt exits with 0, not an error; --bypass skips the prompt entirely.
			if (!bypass && !Shared.Prompt(err))
			{
				return 0;
			}

			// Resolves the connected node's hostname so every later message carries an explicit
			// target.
			if (names.Count < 1)
			{
				var hmsg = await Connection.InvokeMessage("get-hostname");
				if (hmsg.Status != 0)
				{
					Utils.WriteError(hmsg, "Unable to determine the server's hostname. Check the connection confuguration and try again.");
					return hmsg.Status;
				}
				names.Add(hmsg.Params[0]);
			}

			foreach (var target in names)
			{
				// The license read here is what DeactivateLicenseAsync needs, so it must be
				// fetched before the clearing set-license call below.
				var msg = await Connection.InvokeMessage("get-license", target);
				if (msg.Status != 0)
				{
					Utils.WriteError(msg);
					return msg.Status;
				}

				await Common.DeactivateLicenseAsync(msg.Params[0], target);

				// Empty strings clear the stored license on the target node.
				msg = await Connection.InvokeMessage("set-license", "", "", target);
				if (msg.Status != 0)
				{
					Utils.WriteError(msg);
					return msg.Status;
				}

				Console.WriteLine($"'{target}' license deactivated");
			}

			return 0;
		}, optNames, optBypass);

		return cmd;
	}

	[Products(Product.All)]
	private static DxCommand Get()
	{
		var cmd = new DxCommand("get", $"Get the license for a {ParameterType.Node.ToHelpString()}.", new[] { "get-license", "get-license-detail" });

		var optNames = new DxOption<string>(ParameterType.Node, null, null, true);
		optNames.EnableDxCompletions();

		var optVerbose = new DxOption<bool>(ParameterType.Verbosity);
		cmd.Add(optNames);
		cmd.Add(optVerbose);

		// Verbose passes 1 instead of 0 as the first argument to Run.
		cmd.SetHandler((name, verbose) => { return cmd.Run(verbose ? 1 : 0, name); }, optNames, optVerbose);
		return cmd;
	}

	[Products(Product.All)]
	private static DxCommand GetFeatures()
	{
		var cmd = new DxCommand("get-features", $"Get the license features for one or all {ParameterType.Node.ToHelpString()}.",
			new[] { "cluster-get-features", "get-features", "gateway-group-get-features" });

		var optNames = new DxOption<string>(ParameterType.Node, null, null, true);
		optNames.EnableDxCompletions();
		var optFormat = new DxOption<MessageFormat>(Utils.GetAllFormats());
		var optAll = new DxOption<bool>(ParameterType.All, $"List license information for all {ParameterType.Node.ToHelpString()}s in the {Context.Keyword.Cluster}.",
			null, false, "--all");

		cmd.Add(optNames);
		cmd.Add(optAll);
		cmd.Add(optFormat);

		cmd.SetHandler(async (name, all, format) =>
		{
			// Always fetches the features of every node in one message; a single node's entry is
			// filtered out below.
			var msg = await Connection.InvokeMessage("cluster-get-features");
			if (msg.Status != 0)
			{
				Utils.WriteError(msg);
				return msg.Status;
			}
			else if (all)
			{
				return Utils.OutputDxComMessage(msg, format);
			}

			if (string.IsNullOrEmpty(name))
			{
				var hmsg = await Connection.InvokeMessage("get-hostname");
				if (hmsg.Status != 0)
				{
					Utils.WriteError(hmsg);
					return hmsg.Status;
				}
				name = hmsg.Params[0];
			}

			try
			{
				string? response = "";
				using (var xml = System.Xml.XmlReader.Create(new StringReader(msg.Params[0])))
				{
					while (xml.Read())
					{
						// MoveToAttribute positions the reader on the attribute, so xml.Value
						// reads the name, then the response; the name compare ignores case.
						if (xml.Name.Equals("node") && xml.MoveToAttribute("name")
							&& xml.Value.Equals(name, StringComparison.OrdinalIgnoreCase) && xml.MoveToAttribute("response"))
						{
							response = xml.Value;
							break;
						}
					}
				}

				// Also reached when the named node is absent from the reply.
				if (string.IsNullOrEmpty(response))
				{
					Utils.WriteError($"Unable to retrieve features for the connected {Context.Keyword.Node}.");
					return 1;
				}

				// Rewrites the one matching entry as a single node element so it goes through the
				// same formatter as the full reply.
				var settings = new System.Xml.XmlWriterSettings { Indent = true };
				var contents = new System.Text.StringBuilder();
				using (var xml = System.Xml.XmlWriter.Create(contents, settings))
				{
					xml.WriteStartElement("node");
					xml.WriteAttributeString("name", name);
					xml.WriteAttributeString("response", response);
					xml.WriteEndElement();
					xml.Flush();
				}

				return Utils.OutputDxComMessage(contents.ToString(), format);
			}
			catch (Exception ex)
			{
				Utils.WriteError(ex);
				return 1;
			}
		}, optNames, optAll, optFormat);

		return cmd;
	}

	[Products(Product.All)]
	private static DxCommand GetProduct() => new DxCommand("get-product", "Get the product name.", new[] { "get-producttype" }, hidden: true, isDefault: true);

	[Products(Product.DxEnterprise | Product.DxOdyssey)]
	private static DxCommand List() => new DxCommand("list", $"List the licenses for all {Context.Keyword.Node}s in the {Context.Keyword.Cluster}.",
		"cluster-get-licenses", hidden: true, formats: Utils.GetAllFormats(), isDefault: true);
}
