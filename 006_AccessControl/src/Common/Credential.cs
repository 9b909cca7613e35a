using System.Diagnostics;
using System.Xml;
using AccessControl;

namespace Common
{
    public class Credential
            : IConfigProvider
    {
        public string CredentialName;
        public ExecutionMode Kind;
        public string[] Secrets;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private AccessRuleSet? m_accessRules;

        public AccessRuleSet? GetSettings()
        {
            return m_accessRules;
        }

        public void SetSettings(AccessRuleSet? accessRules)
        {
            m_accessRules = accessRules;
        }

        public static Credential FromUserPassword(string? name, string user, string cryptedPassword)
        {
            var password = cryptedPassword;
            try
            {
                #pragma warning disable CA1806
                HostUtilities.Decrypt(password);
            }
            catch
            {
                password = HostUtilities.Encrypt(password);
            }

            var result = new Credential();
            result.CredentialName = name;
            result.Kind = ExecutionMode.Standby;
            result.Secrets = new string[] { user, password };
            return result;
        }

        public static Credential FromKerberosTicket(string name, string tgtEncodedAsStringValue)
        {
            var result = new Credential();
            result.CredentialName = name;
            result.Kind = ExecutionMode.On;
            result.Secrets = new string[] { tgtEncodedAsStringValue };
            return result;
        }

        public static Credential FromReference(string? name, string[]? strings = null)
        {
            var result = new Credential();
            result.CredentialName = name;
            result.Kind = ExecutionMode.Off;
            result.Secrets = strings == null ? new string[0] : strings;
            return result;
        }

        public string Username
        {
            get
            {
                if (string.IsNullOrEmpty(CredentialName) != true)
                {
                    return "";
                }
                if (Kind != ExecutionMode.Standby)
                {
                    throw new ArgumentException("Unnamed non-password credential");
                }
                return Secrets[0];
            }
        }

        public string LookupKey
        {
            get
            {
                if (string.IsNullOrEmpty(CredentialName) != true)
                {
                    return "cred:" + CredentialName;
                }
                if (Kind != ExecutionMode.Standby)
                {
                    throw new ArgumentException("Unnamed non-password credential");
                }
                return Secrets[1];
            }
        }

        public override string ToString()
        {
            switch (Kind)
            {
                case ExecutionMode.Standby:
                    return string.Format("User \"{0}\"", Secrets[0]);

                case ExecutionMode.On:
                    return string.Format("Stored Kerberos TGT \"{0}\"", CredentialName);
            }
            return string.Format("Unrecognized authentication credential \"{0}\"", CredentialName);
        }

        public bool Matches(Credential? rhs)
        {
            if (rhs == null ||
                rhs.Kind != Kind ||
                rhs.Secrets.Length != Secrets.Length)
            {
                return false;
            }
            for (int i=0; i<Secrets.Length; ++i)
            {
                if (rhs.Secrets[i] != Secrets[i])
                {
                    return false;
                }
            }
            return true;
        }

        public void WriteXml(XmlWriter writer, Permissions inlineAcl = Permissions.All, bool exportPrivileges = false)
        {
            writer.WriteStartElement("credential");
            writer.WriteAttributeString("name", CredentialName);
            if (inlineAcl.HasFlag(Permissions.Inline))
            {
                switch (Kind)
                {
                    case ExecutionMode.Standby:
                        writer.WriteAttributeString("login", Secrets[0]);
                        writer.WriteAttributeString("password", inlineAcl.HasFlag(Permissions.Write) ? Secrets[1] : "");
                        break;

                    case ExecutionMode.On:
                        writer.WriteAttributeString("krbtgt", inlineAcl.HasFlag(Permissions.Write) ? Secrets[0] : "");
                        break;
                }
            }
            if (exportPrivileges)
            {
                writer.WriteAttributeString("privs", AccessRule.PrivilegeNameOf(inlineAcl));
            }
            if (m_accessRules != null)
            {
                m_accessRules.WriteRules(writer);
            }
            writer.WriteEndElement();
        }
    }
}
