using System;
using System.Diagnostics;
using System.Xml;

namespace ObtaLio
{
    public class CredentialRecord
            : PermissionedObject
    {
        public string name;
        public CredentialType type;
        public string[] value;

        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private AclRecord m_accessRules;

        public AclRecord Acl
        {
            get { return m_accessRules; }
            set { m_accessRules = value; }
        }

        public static CredentialRecord FromUserPassword(string name, string user, string cryptedPassword)
        {
            var password = cryptedPassword;
            try
            {
                #pragma warning disable CA1806
                Common.Decrypt(password);
            }
            catch (PlatformNotSupportedException)
            {
                // no AES where this runs (the web admin in a browser): the password stays as the node wrote it
            }
            catch
            {
                password = Common.Encrypt(password);
            }

            var result = new CredentialRecord();
            result.name = name;
            result.type = CredentialType.Password;
            result.value = new string[] { user, password };
            return result;
        }

        public static CredentialRecord FromKerberosTicket(string name, string tgtEncodedAsStringValue)
        {
            var result = new CredentialRecord();
            result.name = name;
            result.type = CredentialType.KerberosTgt;
            result.value = new string[] { tgtEncodedAsStringValue };
            return result;
        }

        public static CredentialRecord CreateUnrecognized(string name, string[] strings = null)
        {
            var result = new CredentialRecord();
            result.name = name;
            result.type = CredentialType.Unrecognized;
            result.value = strings == null ? new string[0] : strings;
            return result;
        }

        public string MarshalLogin
        {
            get
            {
                if (string.IsNullOrEmpty(name) != true)
                {
                    return "";
                }
                if (type != CredentialType.Password)
                {
                    throw new ArgumentException("Unnamed non-password credential");
                }
                return value[0];
            }
        }

        public string MarshalPassword
        {
            get
            {
                if (string.IsNullOrEmpty(name) != true)
                {
                    return "cred:" + name;
                }
                if (type != CredentialType.Password)
                {
                    throw new ArgumentException("Unnamed non-password credential");
                }
                return value[1];
            }
        }

        public override string ToString()
        {
            switch (type)
            {
                case CredentialType.Password:
                    return string.Format("User \"{0}\"", value[0]);

                case CredentialType.KerberosTgt:
                    return string.Format("Stored Kerberos TGT \"{0}\"", name);
            }
            return string.Format("Unrecognized authentication credential \"{0}\"", name);
        }

        public bool ContentsEqual(CredentialRecord rhs)
        {
            if (rhs == null ||
                rhs.type != type ||
                rhs.value.Length != value.Length)
            {
                return false;
            }
            for (int i=0; i<value.Length; ++i)
            {
                if (rhs.value[i] != value[i])
                {
                    return false;
                }
            }
            return true;
        }

        public void WriteToXml(XmlWriter writer, AclPrivilege inlineAcl = AclPrivilege.All, bool exportPrivileges = false)
        {
            writer.WriteStartElement("credential");
            writer.WriteAttributeString("name", name);
            if (inlineAcl.HasFlag(AclPrivilege.Read))
            {
                switch (type)
                {
                    case CredentialType.Password:
                        writer.WriteAttributeString("login", value[0]);
                        writer.WriteAttributeString("password", inlineAcl.HasFlag(AclPrivilege.ReadSensitive) ? value[1] : "");
                        break;

                    case CredentialType.KerberosTgt:
                        writer.WriteAttributeString("krbtgt", inlineAcl.HasFlag(AclPrivilege.ReadSensitive) ? value[0] : "");
                        break;
                }
            }
            if (exportPrivileges)
            {
                writer.WriteAttributeString("privs", AclAceRecord.PrivilegeString(inlineAcl));
            }
            if (m_accessRules != null)
            {
                writer.WriteStartElement("acl");
                m_accessRules.WriteXml(writer);
                writer.WriteEndElement();
            }
            writer.WriteEndElement();
        }
    }
}
