// Part of the DxEnterprise management node stand-in (see Program.cs): dxcli's rbac group, over the <authenticators>
// of DxVhost.xml (DxVhostInfo). An LDAP authenticator keeps its server and bind credential; the observer password is
// the "simple" authenticator named observer (user observer, ObtaLio's PasswordHash). User and group look-ups answer
// from a simple authenticator's own user; an LDAP directory is not reached by this stand-in, so those are refused.
using System.Text.RegularExpressions;
using System.Xml;
using ObtaLio;
using static DxNode.NodeState;

namespace DxNode;

static partial class Commands
{
    static readonly bool _rbac = Add(new()
    {
        ["get-authenticators"] = (s, p) => Write(w => s.State.VhostInfo.WriteAuthenticatorsToXml(w, null)),
        ["add-authenticator"] = (s, p) => SetAuthenticator(s, p, false),
        ["update-authenticator"] = (s, p) => SetAuthenticator(s, p, true),
        ["remove-authenticator"] = (s, p) => Remove(s.State.VhostContainer("authenticators"), "authenticator", Arg(p, 0)),
        ["set-observer-password"] = SetObserverPassword,
        ["get-authenticator-user"] = (s, p) => LookUp(s, p, "user", false),
        ["get-authenticator-users"] = (s, p) => LookUp(s, p, "user", true),
        ["get-authenticator-group"] = (s, p) => LookUp(s, p, "group", false),
        ["get-authenticator-groups"] = (s, p) => LookUp(s, p, "group", true),
    });

    // NAME ldap SERVER BIND-DN BIND-PASSWORD (or an empty DN and cred:NAME)
    static string SetAuthenticator(Session s, List<string> p, bool update)
    {
        var container = s.State.VhostContainer("authenticators");
        var old = FindChild(container, "authenticator", Arg(p, 0));
        if (update != (old != null))
            throw Fail(update ? $"No authenticator named '{Arg(p, 0)}'." : $"An authenticator named '{Arg(p, 0)}' exists already.");
        if (Arg(p, 1) != "ldap")
            throw Fail($"'{Arg(p, 1)}' is not an authenticator type this node configures.");
        if (Uri.CheckHostName(Arg(p, 2).Split(':')[0]) == UriHostNameType.Unknown)
            throw Fail($"'{Arg(p, 2)}' is not an LDAP server name or address.");
        s.State.VhostInfo.GetCredential(Arg(p, 3), Arg(p, 4));
        var e = Element(s.State.Vhost, "authenticator", ("name", Arg(p, 0)), ("type", "ldap"), ("server", Arg(p, 2)), ("binddn", Arg(p, 3)), ("bindpassword", Arg(p, 4)));
        if (old?.GetAttribute("usersearchfilter") is { Length: > 0 } filter)
            e.SetAttribute("usersearchfilter", filter);
        if (old != null)
            container.ReplaceChild(e, old);
        else
            container.AppendChild(e);
        return $"LDAP authenticator '{Arg(p, 0)}' is {(update ? "updated" : "added")}.";
    }

    static string SetObserverPassword(Session s, List<string> p)
    {
        var container = s.State.VhostContainer("authenticators");
        var old = FindChild(container, "authenticator", "observer");
        if (old != null)
            container.RemoveChild(old);
        if (Arg(p, 0) == "")
            return old == null ? "The observer login is not enabled." : "The observer login is disabled.";
        container.AppendChild(Element(s.State.Vhost, "authenticator", ("name", "observer"), ("type", "simple"), ("user", "observer"),
            ("password", new PasswordHash(Plain(p[0]), null).ToString())));
        return "The observer password is set.";
    }

    // AUTHENTICATOR NAME-OR-PATTERN (* and ? match any characters, one character)
    static string LookUp(Session s, List<string> p, string kind, bool search)
    {
        if (!s.State.VhostInfo.TryGetAuthenticator(Arg(p, 0), out var auth))
            throw Fail($"No authenticator named '{Arg(p, 0)}'.");
        if (auth.Type != DxVhostInfo.AuthenticatorType.Simple)
            throw Fail($"Looking up {kind}s of '{auth.Name}' needs its directory at {auth.Server}, which this stand-in does not reach.");
        var pattern = "^" + Regex.Escape(Arg(p, 1) == "" ? "*" : Arg(p, 1)).Replace("\\*", ".*").Replace("\\?", ".") + "$";
        var found = kind == "user" && (search ? Regex.IsMatch(auth.SimpleUser, pattern, RegexOptions.IgnoreCase)
            : auth.SimpleUser.Equals(Arg(p, 1), StringComparison.OrdinalIgnoreCase)) ? new[] { auth.SimpleUser } : [];
        if (!search && found.Length == 0)
            throw Fail($"Authenticator '{auth.Name}' has no {kind} '{Arg(p, 1)}'.");
        return Write(w =>
        {
            w.WriteStartElement(kind + "s");
            foreach (var name in found)
            {
                w.WriteStartElement(kind);
                w.WriteAttributeString("name", name);
                w.WriteEndElement();
            }
            w.WriteEndElement();
        });
    }
}
