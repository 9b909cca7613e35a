/*
 * Defines the add and remove subcommands for vhost members, both built by
 * CreateVhostMemberCommand. Each passes the vhost name and a comma-joined member list to cmd.Run.
 * Only add gets a validator, which loads the vhost record, the vhost list and the cluster from
 * ClusterData to reject node names for an exVhost.
 */
using System;
using System.Collections.Generic;
using System.CommandLine;
using System.CommandLine.Parsing;
using System.Linq;
using static DxCmd.Utils;
using Context = DxCmd.Context<DxCmd.VhostKeyword>;

// ReSharper disable once CheckNamespace

namespace DxCmd.Commands.Vhost;

internal class MemberSubcommand : Subcommand
{
	public MemberSubcommand() : base("member", $"Manage {Context.Keyword.Vhost} members.")
	{
		AddRange(Add, Remove);
	}

	[Products(Product.DxEnterprise | Product.DxOdyssey)]
	private static DxCommand Add() => CreateVhostMemberCommand("add");

	[Products(Product.DxEnterprise | Product.DxOdyssey)]
	private static DxCommand Remove() => CreateVhostMemberCommand("remove");

	private static DxCommand CreateVhostMemberCommand(string action)
	{
		var cmdName = action;
		var cmdDesc =
			$"{action.Capitalize()} one or more members {(action == "add" ? "to" : "from")} an existing {Context.Keyword.Vhost}.";
		// For add, the extra names are "add-node" and "add-gateway".
		var (cmd, nameOpt) = Shared.CreateOptTuple(cmdName, cmdDesc, new[] { action + "-node", action + "-gateway" },
			ParameterType.Vhost, true);

		Func<ArgumentResult, List<string>> parseMembers = ar =>
		{
			return Shared.RemoveCommas(ar);
		};

		var membersOpt = new DxOption<List<string>>(ParameterType.Member, parseMembers, false,
			$"The names of the new members to {action} {(action == "add" ? "to" : "from")} the {Context.Keyword.Vhost}.{(Context.Keyword.Product == Product.DxEnterprise ? " If this is an exVhost, prefix each Vhost name with 'VHOST:'." : string.Empty)}")
		{
			IsRequired = true
		};
		membersOpt.EnableDxCompletions();

		if (action.Equals("add"))
		{
			// The check also needs the vhost option, so it does nothing when that name is empty or
			// the members are null.
			membersOpt.AddValidator(result =>
			{
				var members = result.GetValue(membersOpt);
				var name = result.GetValue(nameOpt);
				if (string.IsNullOrEmpty(name) || members == null)
					return;

				ObtaLio.DxVhostInfo.VhostRecord rec;
				ObtaLio.DxVhostInfo vhostInfo;
				ObtaLio.DxClusterInfo clusterInfo;
				try
				{
					// Each task is waited on synchronously, and any failure lets the members
					// through unchecked.
					rec = ClusterData.GetVhostRecord(name).Result;
					vhostInfo = ClusterData.Vhosts.Result;
					clusterInfo = ClusterData.Cluster.Result;
				}
				catch
				{
					return;
				}

				foreach (var member in members)
				{
					// On a SuperGroup vhost, a member whose name matches a cluster member in any
					// case is rejected. The message then lists each non-SuperGroup vhost as
					// 'VHOST:name'.
					if (rec.SuperGroup && clusterInfo.members.Any(m => m.name.Equals(member, StringComparison.OrdinalIgnoreCase)))
					{
						result.ErrorMessage =
							$"'{member}' is not a valid {Context.Keyword.Vhost} name for this exVhost. Must be any of:";
						foreach (var vhost in vhostInfo.Vhosts.Where(v => !v.SuperGroup))
							result.ErrorMessage += $"{Environment.NewLine}{Indent(8)}'VHOST:{vhost.Name}'";
					}
				}
			});
		}

		cmd.Add(nameOpt);
		cmd.Add(membersOpt);

		cmd.SetHandler((name, members) =>
		{
			// The members become one argument, e.g. ["n1","n2"] gives "n1,n2".
			return cmd.Run(new[] { name, string.Join(",", members) });
		}, nameOpt, membersOpt);

		return cmd;
	}
}
