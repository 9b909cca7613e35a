/*
 * Defines the file-share subcommands of the vhost command: add, add-grant, remove, remove-grant
 * and update. Each handler turns its options into a positional list (vhost, share, then /remarks,
 * /unlimited or /users, /cache and /grant switches) and passes it to cmd.Run. Update and both
 * grant commands first load the share's stored record from ClusterData and fill each switch they
 * do not change from it, so the full share definition is sent every time.
 */
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Invocation;
using System.CommandLine.Parsing;
using System.Linq;
using System.Threading.Tasks;
using static DxCmd.Utils;
using Context = DxCmd.Context<DxCmd.VhostKeyword>;

// ReSharper disable once CheckNamespace

namespace DxCmd.Commands.Vhost;

internal class FileShareSubcommand : Subcommand
{
	internal FileShareSubcommand() : base(ParameterType.FileShare.ToHelpString(), "Create and manage fileshares.",
		new[] { "fs" })
	{
		AddRange(Add, AddGrant, Remove, RemoveGrant, Update);
	}

	[Products(Product.DxEnterprise)]
	private static DxCommand Add()
	{
		// These modes feed the help text, the completions and the validator; Update keeps its own
		// copy, so a new mode has to be added in both places.
		string[] modes = { "Manual", "Documents", "Programs", "BranchCache", "None" };

		var cmd = new DxCommand("add", $"Add a file share to a {Context.Keyword.Vhost}.", "add-share");

		var nameOpt = new DxOption<string>(ParameterType.FileShare, null, null, true) { IsRequired = true };
		var vhostOpt = new DxOption<string>(ParameterType.Vhost) { IsRequired = true };
		vhostOpt.EnableDxCompletions();
		var pathOpt = new DxOption<string>(ParameterType.Path, "The full path to the shared folder.")
		{
			IsRequired = true
		};
		var maxUsersOpt = new DxOption<string>(ParameterType.MaxUsers,
			"The maximum quanity of users for the file share.  Value can be 'unlimited' or an integer.");
		// Without this option the command sends /unlimited; any other value goes out as
		// /users:value.
		maxUsersOpt.SetDefaultValue("unlimited");
		var descOpt = new DxOption<string>(ParameterType.Description, null, ParameterType.FileShare.ToHelpString());
		var cacheOpt = new DxOption<string>(ParameterType.Mode, $"The cache mode of the file share. Acceptable values: {string.Join(", ", modes)}");
		cacheOpt.SetDefaultValue("Manual");
		cacheOpt.AddCompletions(modes);
		cacheOpt.AddGenericValidator(false);

		string[] grantPermissions = { "READ", "CHANGE", "FULL" };
		var grantsOpt = new DxOption<List<string>>(ParameterType.Privilege, ParseFileShareGrants, true,
			$"Grant one or more privileges for the file share in the format 'user=privilege'. To give everyone a permission, use 'everyone=privilege'. Acceptable privilege values: {string.Join(", ", grantPermissions)}")
		{
			ArgumentHelpName = "user=privilege"
		};

		cmd.AddRange(nameOpt, vhostOpt, pathOpt, maxUsersOpt, cacheOpt, grantsOpt, descOpt);

		cmd.SetHandler((name, vhost, path, users, cache, grants, desc) =>
		{
			// Name and path form one argument, e.g. "docs" and "D:\Docs" become "docs=D:\Docs".
			List<string> args = new() { vhost, name + '=' + path };
			// An empty value still adds an empty string, so five entries always come before the
			// grants.
			args.Add(string.IsNullOrEmpty(desc) ? String.Empty : "/remarks:" + desc);
			// ToLower lets "Unlimited" or "UNLIMITED" select /unlimited.
			args.Add(string.IsNullOrEmpty(users) ? String.Empty : users.ToLower() == "unlimited" ? "/unlimited" : "/users:" + users);
			args.Add(string.IsNullOrEmpty(cache) ? String.Empty : "/cache:" + cache);
			// Each grant changes from user=privilege to user,privilege, e.g. "bob=FULL" becomes
			// "/grant:bob,FULL"; if no grant is given, the parser supplies everyone=READ.
			foreach (var g in grants)
				args.Add("/grant:" + g.Replace('=', ','));
			return cmd.Run(args);
		}, nameOpt, vhostOpt, pathOpt, maxUsersOpt, cacheOpt, grantsOpt, descOpt);

		return cmd;
	}

	[Products(Product.DxEnterprise)]
	private static DxCommand AddGrant() => CreateFileShareGrantCommand("add");

	[Products(Product.DxEnterprise)]
	private static DxCommand Remove() =>
		Shared.CreateOptCommand("remove", $"Remove a fileshare from a {Context.Keyword.Vhost}.", new[] { "remove-share" }, ParameterType.FileShare, ParameterType.Vhost, true, true);

	[Products(Product.DxEnterprise)]
	private static DxCommand RemoveGrant() => CreateFileShareGrantCommand("remove");

	[Products(Product.DxEnterprise)]
	private static DxCommand Update()
	{
		var (cmd, nameOpt, vhostOpt) = Shared.CreateOptTuple("update", "Update a file share.", new[] { "update-share" },
			ParameterType.FileShare, ParameterType.Vhost, true);

		var usersOpt = new DxOption<string>(ParameterType.MaxUsers,
			"The maximum number of users for the file share. Value can be 'unlimited' or an integer.");
		var descOpt = new DxOption<string>(ParameterType.Description, null, ParameterType.FileShare.ToHelpString());
		descOpt.AllowZeroArity();

		string[] modes = { "Manual", "Documents", "Programs", "BranchCache", "None" };
		var cacheOpt = new DxOption<string>(ParameterType.Mode,
			$"The cache mode of the file share. Acceptable values: {string.Join(", ", modes)}");
		cacheOpt.AddCompletions(modes);
		cacheOpt.AddGenericValidator(false);

		cmd.AddRange(nameOpt, vhostOpt, usersOpt, cacheOpt, descOpt);

		Func<InvocationContext, Task<int>> handler = async ctx =>
		{
			var pr = ctx.ParseResult;
			var name = pr.GetValue(nameOpt);
			var vhost = pr.GetValue(vhostOpt);

			// Unchanged fields come from the stored record, so a missing share throws
			// KeyNotFoundException before anything runs.
			var record = (await ClusterData.GetVhostRecord(vhost)).GetApplication<ObtaLio.DxVhostInfo.FileshareRecord>(name);
			if (record == null)
				throw new KeyNotFoundException($"Key '{name}' not found in {Context.Keyword.Vhost} '{vhost}' application record.");

			// Example: with no users option, a record with AllowMaximum false and MaximumAllowed
			// 10 gives "10", sent as /users:10.
			var maxUsers = pr.GetValue(usersOpt) ?? (record.AllowMaximum ? "unlimited" : record.MaximumAllowed.ToString());
			// FindResultFor separates an absent option, which keeps record.Comment, from the
			// option given with no value, which yields null and sends no /remarks.
			var descResult = pr.FindResultFor(descOpt);
			var desc = descResult == null ? record.Comment : descResult.GetValueOrDefault() as string;
			List<string> args = new() { vhost, name };
			args.Add(desc is "" or null ? String.Empty : "/remarks:" + desc);
			args.Add(maxUsers.ToLower() == "unlimited" ? "/unlimited" : "/users:" + maxUsers);
			args.Add("/cache:" + (pr.GetValue(cacheOpt) ?? record.Cache));
			// Stored grants are resent as they are, because Update has no grant option.
			args.AddRange(record.Grants.Select(s => "/grant:" + s));
			return await cmd.Run(args);
		};
		cmd.SetHandler(handler);

		return cmd;
	}

	/// <summary>
	/// Add-grant and remove-grant both rebuild the share from its record. They differ only in
	/// whether the given grants are appended after matching stored grants are dropped.
	/// </summary>
	private static DxCommand CreateFileShareGrantCommand(string action)
	{
		string verb = action + "-grant";
		string obj = action.Capitalize();
		string direction = action == "add" ? "to" : "from";
		var (cmd, nameOpt, vhostOpt) = Shared.CreateOptTuple(verb, $"{obj} a grant {direction} an existing fileshare.",
			new[] { "update-share" }, ParameterType.FileShare, ParameterType.Vhost, true);

		string[] permissions = { "READ", "CHANGE", "FULL" };
		var grantsOpt = new DxOption<List<string>>(ParameterType.Privilege, ParseFileShareGrants, true,
			$"{action.Capitalize()} one or more privileges for the fileshare in the format 'user=permission'.{(action == "add" ? $" To give everyone a privilege, use 'everyone=privilege'. Acceptable privilege values: {string.Join(", ", permissions)}" : "")}")
		{
			ArgumentHelpName = "user=privilege"
		};

		cmd.AddRange(nameOpt, vhostOpt, grantsOpt);

		Func<string, string, List<string>, Task<int>> handler = async (name, vhost, grants) =>
		{
			var record = (await ClusterData.GetVhostRecord(vhost)).GetApplication<ObtaLio.DxVhostInfo.FileshareRecord>(name);
			if (record == null)
				throw new KeyNotFoundException($"Key '{name}' not found in {Context.Keyword.Vhost} '{vhost}' application record.");

			// Users, cache and remarks are copied unchanged, so only the grant list differs from
			// the current share.
			var users = record.AllowMaximum ? "unlimited" : record.MaximumAllowed.ToString();
			var cache = record.Cache;
			var remarks = record.Comment;
			List<string> args = new() { vhost, name };
			args.Add(remarks is "" or null ? String.Empty : "/remarks:" + remarks);
			args.Add(users.ToLower() == "unlimited" ? "/unlimited" : "/users:" + users);
			args.Add("/cache:" + cache);
			var currentGrants = record.Grants.ToList();
			// Converting to user,privilege lets the given grants be compared with the stored ones.
			grants = grants.Select(s => s.Replace('=', ',')).ToList();
			// A stored grant is dropped only when it equals a given grant in full, ignoring case.
			// Removing "bob=READ" leaves "bob,FULL" in place. Adding "BOB=full" drops "bob,FULL"
			// and then appends "BOB,full", so adding never duplicates a grant.
			currentGrants = currentGrants.Where(s1 => grants.All(s2 => !s2.Equals(s1, StringComparison.OrdinalIgnoreCase))).ToList();
			if (action.Equals("add"))
				currentGrants.AddRange(grants);
			args.AddRange(currentGrants.Select(s => "/grant:" + s));
			return await cmd.Run(args.ToArray());
		};
		cmd.SetHandler(handler, nameOpt, vhostOpt, grantsOpt);

		return cmd;
	}

	/// <summary>
	/// Sets result.ErrorMessage on bad input but still returns the tokens with their original
	/// casing.
	/// </summary>
	private static List<string> ParseFileShareGrants(ArgumentResult result)
	{
		var grantResults = Shared.RemoveCommas(result);
		if (grantResults.Count < 1)
			return new List<string> { "everyone=READ" };

		foreach (var grant in grantResults)
		{
			var data = grant.Split('=');
			// "bob" or "a=b=c" fail here, and this error stops the loop, so later grants go
			// unchecked.
			if (data.Length != 2)
			{
				result.ErrorMessage =
					$"Invalid syntax for user '{grant}'. User grants must be in the format of USER=PERMISSION.";
				break;
			}

			// Privileges are compared after ToUpper, so "bob=read" passes and is kept as written.
			var acl = data[1].ToUpper();
			if (acl.Equals("READ") || acl.Equals("CHANGE") || acl.Equals("FULL"))
				continue;

			// Unknown privileges append to ErrorMessage, so several bad grants build one combined
			// message.
			result.ErrorMessage += $"Grant '{data[1]}' not recognized for user '{data[0]}'. Must be one of:";
			result.ErrorMessage += $"{Environment.NewLine}{Indent(8)}'CHANGE'";
			result.ErrorMessage += $"{Environment.NewLine}{Indent(8)}'FULL'";
			result.ErrorMessage += $"{Environment.NewLine}{Indent(8)}'READ'";
		}

		return grantResults;
	}
}
