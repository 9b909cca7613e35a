/*
 * Builds the cluster "otpk" group for the one-time passkey used with the ObtaLio matchmaking
 * service. Create only prints a new GUID locally, and get and clear are declared without handlers
 * here. Set validates an expiry that must lie in the future, sends it in UTC together with a GUID
 * (generating one if none is usable), and on success prints the current OTPK through the
 * "get-otpk" output path in the requested format.
 */
using ObtaLio;

using System;
using System.CommandLine;
using System.Linq;


namespace DxCmd.Commands.Cluster
{
    internal class OtpkSubcommand : Subcommand
    {
        internal OtpkSubcommand() : base(
            name: "otpk",
            description: $"Manage the {Context.Keyword.Cluster} " +
                $"One-Time Passkey (OTPK) used for the ObtaLio matchmaking service.")
        {
            AddRange(
                Generate,
                Get,
                Set,
                Clear
            );
        }

        #region Commands
        [Products(Product.All)]
        static DxCommand Generate()
        {
            DxCommand cmd = new(
                name: "create",
                description: "Create an OTPK that can be used by the 'set' command.",
                aliases: new[] { "generate-otpk", "generate-guid" });

            cmd.SetHandler(() => Console.WriteLine(Guid.NewGuid()));
            return cmd;
        }

        [Products(Product.All)]
        static DxCommand Get()
        {
            return new(
                name: "get",
                description: $"Get the current {Context.Keyword.Cluster} OTPK and its expiration, if it exists.",
                aliases: new[] { "get-otpk" },
                internalCommand: true,
                formats: Utils.GetAllFormats());
        }

        [Products(Product.All)]
        static DxCommand Set()
        {
            DxCommand cmd = new(
                name: "set",
                description: $"Set the {Context.Keyword.Cluster} OTPK.",
                aliases: new[] { "set-otpk" });

            DxOption<DateTime> dateOpt = new(ParameterType.Expiry,
                "The time and date the One-Time PassKey will expire. Can be formatted as MM/DD, " +
                "YYYY-MM-DDTHH:MM:SS and other common time formats. " +
                "Leaving this parameter empty will default the expiration to one hour.");
            // The default is computed when Set builds the command, so it is one hour after that
            // moment, not after parsing.
            dateOpt.SetDefaultValue(DateTime.Now.AddHours(1));
            
            DxOption<Guid> guidOpt = new(ParameterType.Otpk,
                "The OTPK GUID. If no OTPK is provided, one will be automatically generated.");
            DxOption<MessageFormat> formatOpt = new(Utils.GetAllFormats());

            dateOpt.AddValidator(result =>
            {
                // With no tokens the default expiry applies, and it is not checked here.
                if (!result.Tokens.Any())
                {
                    return;
                }

                DateTime now = DateTime.Now;
                string arg = result.Tokens[0].Value;
                // Parsing uses the current culture. A date-only input such as "3/14" parses as
                // midnight of that day in the current year, so a day already passed is rejected as
                // not in the future.
                if (DateTime.TryParse(arg, out DateTime expDate))
                {
                    if (expDate > now)
                    {
                        return;
                    }

                    result.ErrorMessage = "The OTPK expiration date must be sometime in the future. For example:";
                }
                else
                {
                    result.ErrorMessage = $"Cannot parse argument '{arg}' for option '--{result.Symbol.Name}' " +
                        $"as expected type 'System.DateTime'. For example:";
                }

                // Both error paths get the same sample inputs, built from now: one hour ahead in
                // full, tomorrow as a date, and fifteen minutes ahead as a time.
                result.ErrorMessage += $"{Environment.NewLine}{Utils.Indent(8)}" +
                    $"Full: '{now.AddHours(1)}'{Environment.NewLine}{Utils.Indent(8)}" +
                    $"Date: '{now.AddDays(1).ToShortDateString()}', '{now.AddDays(1):M/d}'{Environment.NewLine}{Utils.Indent(8)}" +
                    $"Time: '{now.AddMinutes(15).ToShortTimeString()}', '{now.AddMinutes(15):hh:mm tt}'";
            });

            cmd.Add(dateOpt);
            cmd.Add(guidOpt);
            cmd.Add(formatOpt);

            cmd.SetHandler(async (DateTime date, Guid guid, MessageFormat format) =>
            {
                // When the option yields Guid.Empty, a new GUID is generated, so a key is always
                // sent.
                if (guid == Guid.Empty)
                {
                    guid = Guid.NewGuid();
                }

                // The expiry is converted to UTC and formatted with the sortable "s" pattern
                // (yyyy-MM-ddTHH:mm:ss, with no offset).
                DxComMessage msg = await cmd.Invoke(date.ToUniversalTime().ToString("s"), guid.ToString());
                if (msg.Status != 0)
                {
                    Utils.WriteError(msg);
                    return msg.Status;
                }
                
                // The non-zero status from the set call becomes the exit code above. Success
                // instead re-reads the OTPK so the user sees the stored value and its expiry.
                return await Connection.OutputMessage(format, "get-otpk");
            }, dateOpt, guidOpt, formatOpt);
            return cmd;
        }

        [Products(Product.All)]
        static DxCommand Clear()
        {
            return new(
                name: "clear",
                description: $"Clears and invalidates the {Context.Keyword.Cluster} One-Time Passkey.",
                aliases: new[] { "clear-otpk" },
                internalCommand: true);
        }
        #endregion
    }
}
