/*
 * Reads and writes the XML records of a parsed vhost config. These are failover targets, witness,
 * authenticator, SMTP and contact entries, and application records for services, Docker
 * containers, availability groups and PostgreSQL replication. Each record has a static TryParse
 * that reads attributes and children from an XmlReader positioned on its element, and credentials
 * are first held as temporary objects from GetTempCredential. A later ParseVerify call, made with
 * the owning DxVhostInfo, replaces them through TempCredentialToRealCredential, and for group
 * records it resolves node names against the vhost's targets. Writing goes back through an
 * XmlWriterContext, whose access checks decide which attributes and ACLs appear.
 */
using System;
using System.Net.Http;
using System.Net.NetworkInformation;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.Xml;
using System.Xml.Serialization;
using System.Runtime;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Reflection;
using System.Diagnostics;
using System.Linq;
using System.Security.Principal;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.CommandLine;
using System.CommandLine.Invocation;

using Newtonsoft.Json;

namespace ObtaLio {
    // DxVhostInfo contains parsed dxcfg file
    public partial class DxVhostInfo: PermissionedObject {

        public partial class FailoverTarget {
            /// <summary>
            /// Fails only on null or empty input; any other text yields a target. The text is
            /// upper-cased first, so the "VHOST:" test is case-insensitive and stored names are
            /// upper-case. For example, "vhost:web1" gives name "WEB1" with type Vhost, and "node2"
            /// gives "NODE2" with type System.
            /// </summary>
            public static bool TryParse(string node, out FailoverTarget res) {
                if (string.IsNullOrEmpty(node)) {
                    res = null;
                    return false;
                }
                string s = node.ToUpper();
                var t = FailoverTargetType.System;
                if (s.StartsWith("VHOST:")) {
                    // 6 is the length of the "VHOST:" prefix being removed.
                    s = s.Substring(6);
                    t = FailoverTargetType.Vhost;
                }
                res = new FailoverTarget(s, t);
                return true;
            }

            // search filter node list and identify unique nodes. Produce list.
            public static List<FailoverTarget> ParseNodeList(string nodes) {

                // generate id list
                HashSet<string> hs = new HashSet<string>();
                // The input is upper-cased, then split on commas. The set holds raw tokens so
                // repeats are dropped while first-seen order is kept: "a,B,A" yields A then B.
                // Tokens are not trimmed, so " A" and "A" count as different entries. "VHOST:A"
                // and "A" also stay separate. Empty tokens from ",," or a trailing comma fail
                // TryParse and are left out.
                List<FailoverTarget> l = new List<FailoverTarget>();

                FailoverTarget n;

                foreach (string c in nodes.ToUpper().Split(',')) {
                    // A token goes into the set only after it parses. An empty token is therefore
                    // checked again each time it appears, but it never produces an entry.
                    if (!hs.Contains(c)) {
                        if (TryParse(c, out n)) {
                            l.Add(n);
                            hs.Add(c);
                        }
                    }
                }
                return l;
            }

            public override string ToString() {
                return _name;
            }
        }

        /// <summary>
        /// A witness is a path plus an optional credential. It has no ACL of its own, and it is
        /// written with the permissions of the Witnesses container.
        /// </summary>
        public class WitnessRecord: XmlSerializable {

            public string path;

            public CredentialRecord cred;

            /// <summary>
            /// Requires a non-empty path attribute. The element is skipped in every case, so the
            /// reader ends up past it whether the parse succeeds or not, and any child nodes are
            /// ignored.
            /// </summary>
            public static bool TryParse(XmlReader xr, out WitnessRecord wit) {
                var path = xr.GetAttribute("path");
                WitnessRecord w = null;
                if (!string.IsNullOrEmpty(path)) {
                    w = new WitnessRecord();
                    w.path = path;
                    // At this point the credential is only temporary; ParseVerify swaps it for the
                    // real one once the whole config is available.
                    w.cred = GetTempCredential(xr.GetAttribute("user"), xr.GetAttribute("password"));
                }
                xr.Skip();
                wit = w;
                return w != null;
            }

            /// <summary>
            /// Always returns true. Its only job is to replace the temporary credential.
            /// </summary>
            public bool ParseVerify(DxVhostInfo conf) {

                // De-chrysalisify here with known name.
                cred = conf.TempCredentialToRealCredential(cred);

                return true;
            }

            /// <summary>
            /// No display check wraps this element. What FormatCredential places in user and
            /// password depends on wc.user and on the nearest permission checkpoint for the
            /// Witnesses container.
            /// </summary>
            public void WriteToXml(XmlWriterContext wc) {
                wc.xw.WriteStartElement("witness");
                wc.xw.WriteAttributeString("path", path);

                string u, p;
                wc.conf.FormatCredential(cred, wc.conf.FindNextPermissionCheckPoint(AclContainerId.Witnesses), wc.user, out u, out p);
                wc.xw.WriteAttributeString("user", u);
                wc.xw.WriteAttributeString("password", p);
                wc.xw.WriteEndElement();
            }
        }

        /// <summary>
        /// A named authenticator of one of two kinds. LDAP uses a server, an optional bind
        /// credential and a user search filter. Simple uses a single user name with a password
        /// hash. Access is governed by the record's own ACL.
        /// </summary>
        public class AuthenticatorRecord: PermissionedObject, XmlSerializable {

            public string Name;

            public AclRecord Acl { get; set; }

            public AuthenticatorType Type;

            // Simple stuff
            public string SimpleUser;
            internal PasswordHash SimplePw;

            // LDAP stuff
            public string Server;

            // Optional bind credential
            public CredentialRecord BindCred;

            public string UserSearchFilter;

            /// <summary>
            /// Returns null for Unrecognized or any other value. WriteToXml relies on this to leave
            /// out the type attribute.
            /// </summary>
            public static string TypeToString(AuthenticatorType type) {
                switch (type) {
                case AuthenticatorType.Ldap:
                    return "ldap";
                case AuthenticatorType.Simple:
                    return "simple";
                default:
                    return null;
                }
            }

            /// <summary>
            /// Compares only the LDAP fields: Server, BindCred and UserSearchFilter. Name, Type,
            /// SimpleUser and SimplePw do not affect the result. When this record has a bind
            /// credential, the comparison is handed to BindCred.ContentsEqual.
            /// </summary>
            public bool ContentsEqual(AuthenticatorRecord b) {
                if (b == null ||
                    b.Server != Server ||
                    (BindCred == null && b.BindCred != null) ||
                    (BindCred != null && !BindCred.ContentsEqual(b.BindCred)) ||
                    b.UserSearchFilter != UserSearchFilter) {
                    return false;
                }
                return true;
            }

            /// <summary>
            /// Requires a non-empty name. When there is no type attribute, Type stays at the enum
            /// default. An unknown type string sets Unrecognized. An LDAP type is always accepted.
            /// A simple type is only set when a user is present, and only then is the password
            /// read.
            /// </summary>
            public static bool TryParse(XmlReader xr, out AuthenticatorRecord auth_out) {
                var name = xr.GetAttribute("name");
                var type = xr.GetAttribute("type");
                AuthenticatorRecord auth = null;
                if (!string.IsNullOrEmpty(name)) {
                    auth = new AuthenticatorRecord();
                    auth.Name = name;
                }
                if (auth != null && !string.IsNullOrEmpty(type)) {
                    switch (type) {
                    case "ldap":
                        auth.Type = AuthenticatorType.Ldap;
                        auth.Server = xr.GetAttribute("server");
                        auth.BindCred = GetTempCredential(xr.GetAttribute("binddn"), xr.GetAttribute("bindpassword"));
                        auth.UserSearchFilter = xr.GetAttribute("usersearchfilter");
                        break;
                    case "simple":
                        auth.SimpleUser = xr.GetAttribute("user");
                        if (!string.IsNullOrEmpty(auth.SimpleUser)) {
                            PasswordHash.TryParse(xr.GetAttribute("password"), out auth.SimplePw);
                            auth.Type = AuthenticatorType.Simple;
                        }
                        break;
                    default:
                        auth.Type = AuthenticatorType.Unrecognized;
                        break;
                    }
                }
                // ACL children go to AclRecord.ParseObjectAcl, which attaches them to this record.
                // Every other child is skipped.
                foreach (var n in EnumerateChildren(xr)) {
                    if (n == "acl") {
                        AclRecord.ParseObjectAcl(xr, auth);
                    }
                    else {
                        xr.Skip();
                    }
                }
                auth_out = auth;
                return auth != null;
            }

            /// <summary>
            /// Only the LDAP kind carries a temporary bind credential. The simple kind stores a
            /// hash that needs no conversion.
            /// </summary>
            public bool ParseVerify(DxVhostInfo conf) {
                if (Type == AuthenticatorType.Ldap) {
                    BindCred = conf.TempCredentialToRealCredential(BindCred);
                }
                return true;
            }

            /// <summary>
            /// PushObjectShouldDisplay is paired with PopObject, and the pop runs even when the
            /// element is hidden, so the context's object stack stays balanced. When the element is
            /// shown, its name always appears. Type, server, bind credential and simple
            /// user/password appear only with ReadSensitive, and the ACL only with Read.
            /// </summary>
            public void WriteToXml(XmlWriterContext wc) {
                if (wc.PushObjectShouldDisplay(this, AclPrivilege.Read)) {
                    wc.xw.WriteStartElement("authenticator");

                    wc.xw.WriteAttributeString("name", Name);
                    if (wc.CheckAccess(AclPrivilege.ReadSensitive)) {
                        var type = TypeToString(Type);
                        if (!string.IsNullOrEmpty(type))
                            wc.xw.WriteAttributeString("type", type);

                        switch (Type) {
                        case AuthenticatorType.Ldap:
                            wc.xw.WriteAttributeString("server", Server);
                            if (BindCred != null) {
                                // The bind credential is written through its Marshal properties
                                // rather than FormatCredential, so its output does not depend on
                                // wc.user.
                                wc.xw.WriteAttributeString("binddn", BindCred.MarshalLogin);
                                wc.xw.WriteAttributeString("bindpassword", BindCred.MarshalPassword);
                            }
                            if (!string.IsNullOrEmpty(UserSearchFilter))
                                wc.xw.WriteAttributeString("usersearchfilter", UserSearchFilter);
                            break;

                        case AuthenticatorType.Simple:
                            if (!string.IsNullOrEmpty(SimpleUser)) {
                                wc.xw.WriteAttributeString("user", SimpleUser);
                            }
                            if (!SimplePw.IsEmpty) {
                                wc.xw.WriteAttributeString("password", SimplePw.ToString());
                            }
                            break;
                        }
                    }
                    wc.WritePrivilegeAttr();
                    if (wc.CheckAccess(AclPrivilege.Read)) {
                        WriteAclToXml(wc.xw, this);
                    }
                    wc.xw.WriteEndElement();
                }
                wc.PopObject();
            }
        }

        /// <summary>
        /// Holds outgoing mail settings: server, optional port, credential, sender email and
        /// protocol, under the record's own ACL.
        /// </summary>
        public class SmtpRecord: PermissionedObject, XmlSerializable {

            public string Server;
            public int Port;
            public CredentialRecord Cred;
            public string Protocol;
            public string Email;

            public AclRecord Acl { get; set; }

            /// <summary>
            /// Requires a non-empty server; without one the element is skipped and false is
            /// returned. A missing or non-numeric port leaves Port at 0, which WriteToXml treats as
            /// absent.
            /// </summary>
            public static bool TryParse(XmlReader xr, out SmtpRecord res) {

                SmtpRecord s = null;

                var server = xr.GetAttribute("server");
                if (!string.IsNullOrEmpty(server)) {
                    s = new SmtpRecord();
                    s.Server = server;
                    // The server variable is reused here to hold the port text.
                    server = xr.GetAttribute("port");
                    int i;
                    if (server != null && int.TryParse(server, out i)) {
                        s.Port = i;
                    }
                    s.Cred = GetTempCredential(xr.GetAttribute("user"), xr.GetAttribute("password"));
                    s.Email = xr.GetAttribute("email");
                    s.Protocol = xr.GetAttribute("protocol");
                    // Children are read only when a record was created. ACL children attach to the
                    // record, and every other child is skipped.
                    foreach (var n in EnumerateChildren(xr)) {
                        if (n == "acl") {
                            AclRecord.ParseObjectAcl(xr, s);
                        }
                        else {
                            xr.Skip();
                        }
                    }
                }
                else {
                    xr.Skip();
                }
                res = s;
                return s != null;
            }

            /// <summary>
            /// Always returns true once the temporary credential has been replaced by the real one.
            /// </summary>
            public bool ParseVerify(DxVhostInfo conf) {

                // De-chrysalisify here with known name.
                Cred = conf.TempCredentialToRealCredential(Cred);

                return true;
            }

            /// <summary>
            /// Unlike the authenticator, every attribute here, including the server, requires Read.
            /// The credential is formatted with this record as the permission object, so the SMTP
            /// ACL governs what is revealed.
            /// </summary>
            public void WriteToXml(XmlWriterContext wc) {
                if (wc.PushObjectShouldDisplay(this, AclPrivilege.Read)) {
                    wc.xw.WriteStartElement("smtp");

                    // Read access is checked once and the result reused, so the attributes and the
                    // ACL are always shown or hidden together.
                    bool show = wc.CheckAccess(AclPrivilege.Read);

                    if (show) {
                        wc.xw.WriteAttributeString("server", Server);
                        if (Port != 0)
                            wc.xw.WriteAttributeString("port", Port.ToString());

                        string u, p;
                        wc.conf.FormatCredential(Cred, this, wc.user, out u, out p);
                        wc.xw.WriteAttributeString("user", u);
                        wc.xw.WriteAttributeString("password", p);

                        wc.xw.WriteAttributeString("email", Email);
                        if (!string.IsNullOrEmpty(Protocol))
                            wc.xw.WriteAttributeString("protocol", Protocol);
                    }
                    // The privilege attribute is written even when the other attributes are
                    // hidden.
                    wc.WritePrivilegeAttr();
                    if (show) {
                        WriteAclToXml(wc.xw, this);
                    }
                    wc.xw.WriteEndElement();
                }
                wc.PopObject();
            }
        }

        /// <summary>
        /// A contact: an email address with an optional display name.
        /// </summary>
        public class ContactRecord: XmlSerializable {
            public string Name;
            public string Email;

            /// <summary>
            /// The attributes are read before Skip, because Skip moves the reader off the element.
            /// The element is consumed whether or not it is accepted. Only email is required, so
            /// Name may end up null.
            /// </summary>
            public static bool TryParse(XmlReader xr, out ContactRecord contact) {
                var email = xr.GetAttribute("email");
                var name = xr.GetAttribute("name");
                xr.Skip();
                if (email == null) {
                    contact = null;
                    return false;
                }
                contact = new ContactRecord();
                contact.Email = email;
                contact.Name = name;
                return true;
            }

            public bool ParseVerify(DxVhostInfo conf) {
                return true;
            }

            public void WriteToXml(XmlWriterContext wc) {
                wc.xw.WriteStartElement("contact");
                wc.xw.WriteAttributeString("email", Email);
                wc.xw.WriteAttributeString("name", Name);
                wc.xw.WriteEndElement();
            }
        }

        /// <summary>
        /// A service application record. It adds an assumevhostname flag and optional registry key
        /// and path to the common ApplicationRecord fields.
        /// </summary>
        public class ServiceRecord: ApplicationRecord {

            bool _assumevhostname;
            string _regkey, _regpath;

            public bool AssumeVhostName {
                get { return _assumevhostname; }
                set { _assumevhostname = value; }
            }

            public string RegKey {
                get { return _regkey; }
                set { _regkey = value; }
            }

            public string RegPath {
                get { return _regpath; }
                set { _regpath = value; }
            }

            public ServiceRecord(string name, string vhost): base(PolicyObjectType.Service, name, vhost) {
            }

            /// <summary>
            /// The base attributes are parsed first, and a failure there rejects the record. The
            /// flag is false when the attribute is absent and is otherwise read through
            /// Common.ParseBoolean.
            /// </summary>
            protected override bool TryParseXmlAttributes(XmlReader xr) {
                if (!base.TryParseXmlAttributes(xr))
                    return false;
                var e = xr.GetAttribute("assumevhostname");
                AssumeVhostName = e != null && Common.ParseBoolean(e);
                RegKey = xr.GetAttribute("regkey");
                RegPath = xr.GetAttribute("regpath");
                return true;
            }

            /// <summary>
            /// The reader must be on an element, which is asserted. The name is upper-cased before
            /// the record is built under the vhost's name, and the instance TryParse inherited from
            /// ApplicationRecord then calls this class's attribute and child hooks.
            /// </summary>
            [Obfuscation(Feature = "renaming", Exclude = true)]
            public static bool TryParse(XmlReader xr, VhostRecord vh, out ServiceRecord app) {
                Trace.Assert(xr.NodeType == XmlNodeType.Element);
                string name = xr.GetAttribute("name");
                if (!string.IsNullOrEmpty(name)) {
                    name = name.ToUpper();
                    var service = new ServiceRecord(name, vh.Name);
                    if (service.TryParse(xr)) {
                        app = service;
                        return true;
                    }
                }
                app = null;
                return false;
            }

            /// <summary>
            /// A service record has nothing to resolve after loading, so this always succeeds.
            /// </summary>
            public override bool ParseVerify(DxVhostInfo conf, VhostRecord vh) {
                return true;
            }

            /// <summary>
            /// Only values other than the defaults are written back: a false flag or an empty key
            /// or path leaves no attribute.
            /// </summary>
            protected override void WriteAttributesToXml(XmlWriterContext wc) {
                base.WriteAttributesToXml(wc);
                if (AssumeVhostName) {
                    wc.xw.WriteAttributeString("assumevhostname", "true");
                }
                if (!string.IsNullOrEmpty(RegKey)) {
                    wc.xw.WriteAttributeString("regkey", RegKey);
                }
                if (!string.IsNullOrEmpty(RegPath)) {
                    wc.xw.WriteAttributeString("regpath", RegPath);
                }
            }
        }

        /// <summary>
        /// A Docker application record with an image, an optional OS and a list of parameters. Each
        /// parameter is a tuple of name, value and an encrypted flag.
        /// </summary>
        public class DockerRecord: ApplicationRecord {

            public string Image;
            public string OS;
            public List<Tuple<string, string, bool>> Params;

            public DockerRecord(string name, string vhost): base(PolicyObjectType.Docker, name, vhost) {
                Params = new List<Tuple<string, string, bool>>();
            }

            protected override bool TryParseXmlAttributes(XmlReader xr) {
                if (!base.TryParseXmlAttributes(xr))
                    return false;
                Image = xr.GetAttribute("image");
                OS = xr.GetAttribute("os");
                return true;
            }

            /// <summary>
            /// A param needs a non-empty name and a value that is not null, though the value may be
            /// empty. Encrypted values stay in their stored form, and Decrypt is called only to
            /// test them, with its result discarded. If that call throws, the param is dropped
            /// without notice. Every other child name is passed to the base class.
            /// </summary>
            protected override bool TryParseXmlChild(XmlReader xr) {
                if (xr.Name == "param") {
                    var n = xr.GetAttribute("name");
                    var v = xr.GetAttribute("value");
                    if (!string.IsNullOrEmpty(n) && v != null) {
                        var e = xr.GetAttribute("encrypted");
                        // A missing encrypted attribute means plain text.
                        var encrypted = e != null && Common.ParseBoolean(e);
                        if (encrypted) {
                            try {
                                Common.Decrypt(v);
                            }
                            catch {
                                xr.Skip();
                                return true;
                            }
                        }
                        Params.Add(new Tuple<string, string, bool>(n, v, encrypted));
                    }
                    xr.Skip();
                    return true;
                }
                return base.TryParseXmlChild(xr);
            }

            /// <summary>
            /// Follows the same steps as the service parser: the reader must be on an element, the
            /// name is required and upper-cased, and the base parse drives the hooks.
            /// </summary>
            [Obfuscation(Feature = "renaming", Exclude = true)]
            public static bool TryParse(XmlReader xr, VhostRecord vh, out DockerRecord app) {
                Trace.Assert(xr.NodeType == XmlNodeType.Element);
                string name = xr.GetAttribute("name");
                if (!string.IsNullOrEmpty(name)) {
                    name = name.ToUpper();
                    var service = new DockerRecord(name, vh.Name);
                    if (service.TryParse(xr)) {
                        app = service;
                        return true;
                    }
                }
                app = null;
                return false;
            }

            public override bool ParseVerify(DxVhostInfo conf, VhostRecord vh) {
                return true;
            }

            /// <summary>
            /// The image attribute is written on every call, while os is written only when it is
            /// set.
            /// </summary>
            protected override void WriteAttributesToXml(XmlWriterContext wc) {
                base.WriteAttributesToXml(wc);
                wc.xw.WriteAttributeString("image", Image);
                if (!string.IsNullOrEmpty(OS)) {
                    wc.xw.WriteAttributeString("os", OS);
                }
            }

            /// <summary>
            /// ReadSensitive is checked at most once per write, and only when the first encrypted
            /// param is reached, so a list with no encrypted params makes no access check. Plain
            /// values are written as they are. An encrypted value is written with encrypted="true"
            /// when access is granted; otherwise it is replaced by "xxx" and the flag is left off.
            /// For example, [(A,"1",false),(B,"zz",true)] written for a user without ReadSensitive
            /// gives A=1 and B=xxx.
            /// </summary>
            protected override void WriteContentsToXml(XmlWriterContext wc) {
                base.WriteContentsToXml(wc);

                var deferred = false;
                var access = false;
                foreach (var n in Params) {
                    wc.xw.WriteStartElement("param");
                    wc.xw.WriteAttributeString("name", n.Item1);
                    if (n.Item3 && !deferred) {
                        access = wc.conf.CheckAccess(this, wc.user, AclPrivilege.ReadSensitive);
                        deferred = true;
                    }
                    wc.xw.WriteAttributeString("value", (!n.Item3 | access) ? n.Item2 : "xxx");
                    if (n.Item3 & access) {
                        wc.xw.WriteAttributeString("encrypted", "true");
                    }
                    wc.xw.WriteEndElement();
                }
            }
        }
        /// <summary>
        /// One availability-group replica: the node, the SQL instance name, a credential, the
        /// instance port, the availability mode, a tunnel port, and an optional DBM address.
        /// </summary>
        public class AgsNodeParam {
            // Name of the node.
            public FailoverTarget Node;
            /// <summary>
            /// Taken straight from the node's Name, so Node must be set before this is read.
            /// </summary>
            public string SPN {
                get {
                    return Node.Name;
                }
            }

            // original instance name
            public string InstanceName;

            public CredentialRecord Credential;

            // dbm addr for dxecmd -a to join existing cluster
            // this parameter is no longer used by dxecfg anymore, but might be useful
            // for dxcmd to register with the new (named instance) ip:port in the future.
            public string DbmAddr;

            // AG instance port, e.g. 1433
            public int Port;

            // availability mode
            public string AvailabilityMode;

            // tunnel port if -1, the same to "Port", otherwise, there is port mapping between AG and xxx to "DbmAddr"
            public int TunnelPort;

            public AgsNodeParam(FailoverTarget node, string name, CredentialRecord cred, int port, string mode, int tunnelport = -1, string dbmaddr = null) {
                Node = node;
                InstanceName = name;
                Credential = cred;
                DbmAddr = dbmaddr;
                Port = port;
                AvailabilityMode = mode;
                TunnelPort = tunnelport;
            }

            public static bool TryParse(string param, DxVhostInfo conf, out AgsNodeParam res) {
                string[] fields = param.Split('|');
                int port;
                int tunnelport = -1;
                string dbmaddr = null;
                string tunnelporttmp = null;
                FailoverTarget target;

                // inline is ip|port
                if (fields.Count() > 4) {
                    tunnelporttmp = fields[4];
                    int pos = tunnelporttmp.LastIndexOf(':');
                    // pos > 0 means a leading colon does not split the field: ":1433" is passed
                    // whole to TryParsePort and DbmAddr stays null.
                    if (pos > 0) {          // no need test (len - 1) since we are using len - 1 after +1
                        dbmaddr = tunnelporttmp.Substring(0, pos);
                        tunnelporttmp = tunnelporttmp.Substring(pos + 1);
                    }
                }

                // At least six fields are required. A seventh field may be empty, which keeps the
                // tunnel port at -1; otherwise it must be an integer from -1 to 65535.
                if (fields.Length < 6 ||
                    !FailoverTarget.TryParse(fields[0].ToUpper(), out target) ||
                    !Common.TryParsePort(tunnelporttmp, out port) ||
                     (fields.Length > 6 && !String.IsNullOrEmpty(fields[6]) && (!int.TryParse(fields[6], out tunnelport) || ((tunnelport < -1) || (tunnelport > 65535))))) {
                    res = null;
                    return false;
                }
                res = new AgsNodeParam(target, fields[1].ToUpper(), conf.GetCredentialSuppressErrors(fields[2], fields[3]), port, fields[5], tunnelport, dbmaddr);
                return true;
            }
        }
        /// <summary>
        /// An availability-group application with a listener port, free-text optional parameters, a
        /// cluster type and a list of replicas. After ParseVerify, Params holds the replicas whose
        /// nodes resolved against the vhost, and ParamsUnused holds the rest.
        /// </summary>
        public class AgsRecord: ApplicationRecord {

            List<AgsNodeParam> _params;
            List<AgsNodeParam> _params_unused;

            public List<AgsNodeParam> Params {
                get { return _params; }
                set { _params = value; }
            }

            public List<AgsNodeParam> ParamsUnused {
                get { return _params_unused; }
                set { _params_unused = value; }
            }

            public int ListenerPort;

            public string OptionalParameters;

            public string ClusterType;

            public AgsRecord(string name, string vhost): base(PolicyObjectType.Ags, name, vhost) {
                _params = new List<AgsNodeParam>();
                _params_unused = new List<AgsNodeParam>();
            }

            /// <summary>
            /// The optional parameters are read as the element's text content. An instance needs a
            /// node, a name and a numeric port, or it is skipped; int.TryParse on a missing port
            /// returns false. A missing or bad tunnelport becomes -1. Unlike the string form, the
            /// instance name is not upper-cased here, and the credential stays temporary until
            /// ParseVerify.
            /// </summary>
            protected override bool TryParseXmlChild(XmlReader xr) {
                switch (xr.Name) {
                case "optional-parameters":
                    OptionalParameters = ReadContentAsString(xr);
                    return true;

                case "instance":
                    var n = xr.GetAttribute("node");
                    var i = xr.GetAttribute("name");
                    var p = xr.GetAttribute("port");
                    var d = xr.GetAttribute("dbmaddr");
                    int port;
                    if (string.IsNullOrEmpty(n) || string.IsNullOrEmpty(i) || !int.TryParse(p, out port)) {
                        xr.Skip();
                    }
                    else {
                        var mode = xr.GetAttribute("availabilitymode");
                        p = xr.GetAttribute("tunnelport");
                        int tunnelport;
                        if (string.IsNullOrEmpty(p) || !int.TryParse(p, out tunnelport)) {
                            tunnelport = -1;
                        }
                        var l = xr.GetAttribute("sqllogin");
                        var w = xr.GetAttribute("sqlpass");
                        FailoverTarget t;

                        // A node text that fails to parse drops the instance, but the element is
                        // still consumed.
                        if (FailoverTarget.TryParse(n, out t)) {
                            _params.Add(new AgsNodeParam(t, i, GetTempCredential(l, w), port, mode, tunnelport, d));
                        }

                        xr.Skip();
                    }
                    return true;

                default:
                    return base.TryParseXmlChild(xr);
                }
            }

            /// <summary>
            /// Builds the record under the upper-cased name attribute and the vhost's name. It
            /// returns false when the name is empty or the inherited parse fails.
            /// </summary>
            [Obfuscation(Feature = "renaming", Exclude = true)]
            public static bool TryParse(XmlReader xr, VhostRecord vh, out AgsRecord app) {
                Trace.Assert(xr.NodeType == XmlNodeType.Element);
                string name = xr.GetAttribute("name");
                if (!string.IsNullOrEmpty(name)) {
                    name = name.ToUpper();
                    var ags = new AgsRecord(name, vh.Name);
                    if (ags.TryParse(xr)) {
                        app = ags;
                        return true;
                    }
                }
                app = null;
                return false;
            }

            /// <summary>
            /// A listener port that is missing or invalid leaves ListenerPort at 0, and that value
            /// is not written back. cluster_type is kept only when it is non-empty.
            /// </summary>
            protected override bool TryParseXmlAttributes(XmlReader xr) {
                if (!base.TryParseXmlAttributes(xr))
                    return false;
                string p = xr.GetAttribute("listener");
                int port;
                if (!string.IsNullOrEmpty(p) && Common.TryParsePort(p, out port)) {
                    ListenerPort = port;
                }
                p = xr.GetAttribute("cluster_type");
                if (!string.IsNullOrEmpty(p)) {
                    ClusterType = p;
                }
                return true;
            }

            /// <summary>
            /// Every replica's credential is converted, including those whose node is not found.
            /// Each replica is then looked up by node Id. Found replicas take the vhost's own
            /// FailoverTarget object, and the rest are kept in ParamsUnused rather than thrown
            /// away, so they are still written back on save. Both lists are replaced, so whatever
            /// ParamsUnused held before is dropped.
            /// </summary>
            public override bool ParseVerify(DxVhostInfo conf, VhostRecord vh) {

                // Break out instances into found and not found lists
                var f = new List<AgsNodeParam>();
                var nf = new List<AgsNodeParam>();

                foreach (AgsNodeParam m in Params) {
                    m.Credential = conf.TempCredentialToRealCredential(m.Credential);
                    FailoverTarget t;
                    if (!vh.TryGetTarget(m.Node.Id, out t)) {
                        nf.Add(m);
                    }
                    else {
                        m.Node = t;
                        f.Add(m);
                    }
                }

                _params = f;
                _params_unused = nf;

                return true;
            }

            protected override void WriteAttributesToXml(XmlWriterContext wc) {
                base.WriteAttributesToXml(wc);
                if (ListenerPort != 0) {
                    wc.xw.WriteAttributeString("listener", ListenerPort.ToString());
                }
                if (!string.IsNullOrEmpty(ClusterType)) {
                    wc.xw.WriteAttributeString("cluster_type", ClusterType);
                }
            }

            /// <summary>
            /// The tunnel port is written only when it is above 0, so both -1 and 0 are left out
            /// and come back as -1 on the next read. The SQL login and password go through
            /// FormatCredential with this record as the permission object.
            /// </summary>
            void WriteNodeParamToXml(XmlWriterContext wc, AgsNodeParam param) {
                wc.xw.WriteStartElement("instance");
                wc.xw.WriteAttributeString("node", param.Node.Id);
                wc.xw.WriteAttributeString("name", param.InstanceName);
                if (!string.IsNullOrEmpty(param.DbmAddr)) {
                    wc.xw.WriteAttributeString("dbmaddr", param.DbmAddr);
                }
                wc.xw.WriteAttributeString("port", param.Port.ToString());
                wc.xw.WriteAttributeString("availabilitymode", param.AvailabilityMode);
                if (param.TunnelPort > 0) wc.xw.WriteAttributeString("tunnelport", param.TunnelPort.ToString());
                string u, p;
                wc.conf.FormatCredential(param.Credential, this, wc.user, out u, out p);
                wc.xw.WriteAttributeString("sqllogin", u);
                wc.xw.WriteAttributeString("sqlpass", p);
                wc.xw.WriteEndElement();
            }

            /// <summary>
            /// A single set of node Ids covers both lists. Resolved replicas are written first, so
            /// when a node appears in both lists only the resolved entry is written, and a repeated
            /// node within one list is written once, using its first entry.
            /// </summary>
            protected override void WriteContentsToXml(XmlWriterContext wc) {
                base.WriteContentsToXml(wc);
                if (!string.IsNullOrEmpty(OptionalParameters)) {
                    wc.xw.WriteElementString("optional-parameters", OptionalParameters);
                }
                var names = new HashSet<string>();
                foreach (AgsNodeParam n in Params) {
                    if (names.Add(n.Node.Id)) {
                        WriteNodeParamToXml(wc, n);
                    }
                }
                foreach (AgsNodeParam n in ParamsUnused) {
                    if (names.Add(n.Node.Id)) {
                        WriteNodeParamToXml(wc, n);
                    }
                }
            }

        }

        /// <summary>
        /// One PostgreSQL replication member: the node, the service name, the binary and data
        /// paths, and the replication mode.
        /// </summary>
        public class PgsqlReplicationMemberParam {
            // Name of the node.
            public FailoverTarget Node ;
            // service name
            public string ServiceName;

            public string BinaryPath;

            public string DataPath;

            public string ReplicationMode;

            public PgsqlReplicationMemberParam(FailoverTarget node, string binarypath, string servicename, string datapath, string mode) {
                Node = node;
                ServiceName = servicename;
                BinaryPath = binarypath;
                DataPath = datapath;
                ReplicationMode = mode;
            }

            /// <summary>
            /// Needs at least five pipe fields in the order node|binpath|servicename|datapath|mode.
            /// The node text and the service name are upper-cased. For example,
            /// "db1|/usr/bin|pg|/data|sync" gives node DB1, service "PG", binpath /usr/bin,
            /// datapath /data and mode sync.
            /// </summary>
            public static bool TryParse(string param, DxVhostInfo conf, out PgsqlReplicationMemberParam res) {
                string[] fields = param.Split('|');
                FailoverTarget target;

                if (fields.Length < 5 || !FailoverTarget.TryParse(fields[0].ToUpper(), out target)) {
                    res = null;
                    return false;
                }
                res = new PgsqlReplicationMemberParam(target, fields[1], fields[2].ToUpper(), fields[3], fields[4]);
                return true;
            }
        }

        public partial class PgsqlReplicationRecord: ApplicationRecord {

            /// <summary>
            /// Before ParseVerify every parsed member sits in _params. Afterwards they are split
            /// into members resolved against the vhost and unresolved ones.
            /// </summary>
            List<PgsqlReplicationMemberParam> _params;
            List<PgsqlReplicationMemberParam> _params_unused;

            public List<PgsqlReplicationMemberParam> Params {
                get { return _params; }
                set { _params = value; }
            }

            public List<PgsqlReplicationMemberParam> ParamsUnused {
                get { return _params_unused; }
                set { _params_unused = value; }
            }

            public CredentialRecord AdminCred;

            public CredentialRecord ReplicationCred;

            public int Port;

            public int TunnelPort;

            public PgsqlReplicationRecord(string name, string vhost): base(PolicyObjectType.PgsqlReplication, name, vhost) {
                _params = new List<PgsqlReplicationMemberParam>();
                _params_unused = new List<PgsqlReplicationMemberParam>();
            }

            /// <summary>
            /// Both credential elements read their user and pass attributes as temporary
            /// credentials. A member needs a name and a binpath, while servicename, datapath and
            /// replicationmode may be missing. Here the service name keeps its original case,
            /// unlike the pipe form.
            /// </summary>
            protected override bool TryParseXmlChild(XmlReader xr) {
                switch (xr.Name) {
                case "admin-credential":
                    AdminCred = GetTempCredential(xr.GetAttribute("user"), xr.GetAttribute("pass"));
                    xr.Skip();
                    return true;
                case "replication-credential":
                    ReplicationCred = GetTempCredential(xr.GetAttribute("user"), xr.GetAttribute("pass"));
                    xr.Skip();
                    return true;

                case "member":
                    var n = xr.GetAttribute("name");
                    var s = xr.GetAttribute("servicename");
                    var b = xr.GetAttribute("binpath");
                    var d = xr.GetAttribute("datapath");
                    if (string.IsNullOrEmpty(n) || string.IsNullOrEmpty(b)) {
                        xr.Skip();
                    }
                    else {
                        var mode = xr.GetAttribute("replicationmode");
                        FailoverTarget t;

                        // A member whose node text does not parse is dropped, and its element is
                        // still skipped.
                        if (FailoverTarget.TryParse(n, out t)) {
                            Params.Add(new PgsqlReplicationMemberParam(t, b, s, d, mode));
                        }

                        xr.Skip();
                    }
                    return true;

                default:
                    return base.TryParseXmlChild(xr);
                }
            }

            /// <summary>
            /// Follows the same steps as the other application parsers: the reader must be on an
            /// element, the name is required and upper-cased, and the inherited parse drives the
            /// hooks.
            /// </summary>
            [Obfuscation(Feature = "renaming", Exclude = true)]
            public static bool TryParse(XmlReader xr, VhostRecord vh, out PgsqlReplicationRecord app) {
                Trace.Assert(xr.NodeType == XmlNodeType.Element);
                string name = xr.GetAttribute("name");
                if (!string.IsNullOrEmpty(name)) {
                    name = name.ToUpper();
                    var ags = new PgsqlReplicationRecord(name, vh.Name);
                    if (ags.TryParse(xr)) {
                        app = ags;
                        return true;
                    }
                }
                app = null;
                return false;
            }

            /// <summary>
            /// Port and tunnelport stay at 0 when missing or invalid. The write side treats 0 as
            /// absent.
            /// </summary>
            protected override bool TryParseXmlAttributes(XmlReader xr) {
                if (!base.TryParseXmlAttributes(xr))
                    return false;
                int p;
                var e = xr.GetAttribute("port");
                if (!string.IsNullOrEmpty(e) && Common.TryParsePort(e, out p)) {
                    Port = p;
                }
                e = xr.GetAttribute("tunnelport");
                if (!string.IsNullOrEmpty(e) && Common.TryParsePort(e, out p)) {
                    TunnelPort = p;
                }
                return true;
            }

            /// <summary>
            /// A credential is converted only when its element was present. Members are then split
            /// by node Id as in the AG record, and resolved members take the vhost's own target
            /// object. Unlike the AG record, member entries carry no credential to convert.
            /// </summary>
            public override bool ParseVerify(DxVhostInfo conf, VhostRecord vh) {

                // Break out instances into found and not found lists
                var f = new List<PgsqlReplicationMemberParam>();
                var nf = new List<PgsqlReplicationMemberParam>();

                // De-chrysalisify here with known name.
                if (AdminCred != null) {
                    AdminCred = conf.TempCredentialToRealCredential(AdminCred);
                }
                if (ReplicationCred != null) {
                    ReplicationCred = conf.TempCredentialToRealCredential(ReplicationCred);
                }

                foreach (PgsqlReplicationMemberParam m in Params) {
                    FailoverTarget t;
                    if (!vh.TryGetTarget(m.Node.Id, out t)) {
                        nf.Add(m);
                    }
                    else {
                        m.Node = t;
                        f.Add(m);
                    }
                }

                _params = f;
                _params_unused = nf;

                return true;
            }

            /// <summary>
            /// Port and tunnel port are each written only when they are nonzero.
            /// </summary>
            protected override void WriteAttributesToXml(XmlWriterContext wc) {
                base.WriteAttributesToXml(wc);
                if (Port != 0) {
                    wc.xw.WriteAttributeString("port", Port.ToString());
                }
                if (TunnelPort != 0) {
                    wc.xw.WriteAttributeString("tunnelport", TunnelPort.ToString());
                }
            }
        }

    }
}
