/*
 * Holds named credentials in a dictionary keyed by the upper-cased name, fills it from XML through
 * either a loaded XmlDocument or a forward-only XmlReader, and resolves them by name or by a
 * "cred:" reference. Both loaders take credential elements that have a name, skip blank or
 * already-stored names so the first one wins, and build a Kerberos-ticket record when krbtgt is
 * non-empty, else a user/password record when login is non-empty, else an unrecognized record. An
 * acl element among the credentials is handed to AclRecord.ParseObjectAcl with the store as its
 * target. The reader path also applies an acl nested inside a credential to that credential.
 * GetCredential prefers an explicit user over a stored reference.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Xml;

namespace ObtaLio
{
    public class CredentialStore
            : PermissionedObject
    {
        /// <summary>
        /// Keys are always name.ToUpper(), so lookups are case-insensitive only because every
        /// reader of this map (HasCredential, GetByName, GetCredential) upper-cases too.
        /// </summary>
        private Dictionary<string, CredentialRecord> m_credentials;

        /// <summary>
        /// Hidden from the debugger's variable view; read and replaced through Acl.
        /// </summary>
        [DebuggerBrowsable(DebuggerBrowsableState.Never)]
        private AclRecord m_accessRules;

        public AclRecord Acl
        {
            get { return m_accessRules; }
            set { m_accessRules = value; }
        }

        /// <summary>
        /// Live view of the dictionary's values in no defined order; adding a credential while
        /// enumerating it throws.
        /// </summary>
        public IEnumerable<CredentialRecord> Values
        {
            get
            {
                return m_credentials.Values;
            }
        }

        public int Count
        {
            get
            {
                return m_credentials.Count;
            }
        }

        public CredentialStore()
        {
            m_credentials = new Dictionary<string, CredentialRecord>();
        }

        /// <summary>
        /// Entries already stored are kept, so a second call merges, and names loaded earlier win
        /// over later duplicates.
        /// </summary>
        public void LoadFromXmlDocument(XmlDocument doc)
        {
            // Load our configuration
            var credentialsElement = doc.DocumentElement.SelectSingleNode("credentials") as XmlElement;
            // SelectSingleNode with a relative path looks only at children of the root element; if
            // no credentials element exists, nothing is loaded and no error is raised.
            if (credentialsElement != null)
            {
                foreach (var child in credentialsElement)
                {
                    var childElement = child as XmlElement;
                    if (childElement == null)
                    {
                        continue;
                    }
                    string name;
                    switch (childElement.Name)
                    {
                        case "acl":
                            AclRecord.ParseObjectAcl(childElement, this);
                            break;

                        // Elements with any other name are ignored, as are non-element nodes such
                        // as comments and text.
                        default:
                            continue;

                        case "credential":
                            // An element without a name is dropped, and the next check also drops
                            // an empty name or one already stored, so "Admin" after "ADMIN" is
                            // ignored.
                            if (childElement.HasAttribute("name") == false)
                            {
                                continue;
                            }
                            if (string.IsNullOrEmpty(name = childElement.GetAttribute("name")) ||
                                m_credentials.ContainsKey(name.ToUpper()))
                            {
                                continue;
                            }
                            // krbtgt takes precedence: a non-empty value yields a Kerberos record,
                            // while an empty one falls through to the login/password check.
                            if (childElement.HasAttribute("krbtgt"))
                            {
                                string krbCredential = childElement.GetAttribute("krbtgt");
                                if (string.IsNullOrEmpty(krbCredential) != true)
                                {
                                    m_credentials.Add(name.ToUpper(), CredentialRecord.FromKerberosTicket(name, krbCredential));
                                    continue;
                                }
                            }
                            // Both attributes must be present, but only login has to be non-empty;
                            // an empty password is passed on as is.
                            if (childElement.HasAttribute("login") &&
                                childElement.HasAttribute("password"))
                            {
                                string loginCredential = childElement.GetAttribute("login");
                                string passwordCredential = childElement.GetAttribute("password");
                                if (string.IsNullOrEmpty(loginCredential) != true)
                                {
                                    m_credentials.Add(name.ToUpper(), CredentialRecord.FromUserPassword(name, loginCredential, passwordCredential));
                                    continue;
                                }
                            }
                            // A named element matching neither form is still stored as
                            // Unrecognized, which reserves the name and makes GetCredential reject
                            // it.
                            m_credentials.Add(name.ToUpper(), CredentialRecord.CreateUnrecognized(name));
                            break;
                    }
                }
            }
        }

        /// <summary>
        /// The reader must sit on the credentials element itself and is left on the node after its
        /// end tag, or after the element when it is empty.
        /// </summary>
        public void Load(XmlReader aReader)
        {
            if (aReader.NodeType != XmlNodeType.Element)
            {
                throw new ArgumentException("XmlReader must be positioned on an element");
            }

            if (aReader.IsEmptyElement == false)
            {
                // The container's depth lets the asserts check that children sit exactly one level
                // down and acl entries inside a credential two levels down.
                var firstAllowed = aReader.Depth;
                aReader.Read();

                while (aReader.NodeType != XmlNodeType.EndElement)
                {
                    Trace.Assert(aReader.Depth == (firstAllowed + 1));
                    if (aReader.NodeType != XmlNodeType.Element)
                    {
                        aReader.Read();
                        continue;
                    }
                    switch (aReader.Name)
                    {
                        case "acl":
                            // continue bypasses the Skip at the bottom of the loop, so after an
                            // acl the reader stays wherever ParseObjectAcl left it.
                            AclRecord.ParseObjectAcl(aReader, this);
                            continue;

                        case "credential":
                            string name = aReader.GetAttribute("name");
                            if (string.IsNullOrEmpty(name))
                            {
                                // break leads to the Skip below, which passes over the whole
                                // rejected element, children included.
                                break;
                            }
                            if (m_credentials.ContainsKey(name.ToUpper()))
                            {
                                break;
                            }
                            CredentialRecord credential = null;
                            // GetAttribute returns null for a missing attribute, so IsNullOrEmpty
                            // treats a missing and an empty krbtgt alike, giving the same
                            // precedence as the XmlDocument path.
                            string credentialText = aReader.GetAttribute("krbtgt");
                            if (string.IsNullOrEmpty(credentialText) == false)
                            {
                                credential = CredentialRecord.FromKerberosTicket(name, credentialText);
                            }
                            if (credential == null)
                            {
                                credentialText = aReader.GetAttribute("login");
                                // Unlike the XmlDocument path, password need not exist; a missing
                                // one reaches FromUserPassword as null.
                                string passwordText = aReader.GetAttribute("password");
                                if (string.IsNullOrEmpty(credentialText) == false)
                                {
                                    credential = CredentialRecord.FromUserPassword(name, credentialText, passwordText);
                                }
                            }
                            if (credential == null)
                            {
                                credential = CredentialRecord.CreateUnrecognized(name);
                            }
                            // The record is stored before its children are read, so any nested acl
                            // is applied to the same object that the dictionary holds.
                            m_credentials.Add(name.ToUpper(), credential);
                            if (aReader.IsEmptyElement == false)
                            {
                                aReader.Read();

                                while (aReader.NodeType != XmlNodeType.EndElement)
                                {
                                    Trace.Assert(aReader.Depth == (firstAllowed + 2));
                                    if (aReader.NodeType != XmlNodeType.Element)
                                    {
                                        aReader.Read();
                                        continue;
                                    }
                                    switch (aReader.Name)
                                    {
                                        case "acl":
                                            // An acl nested in a credential is applied to that
                                            // credential, not to the store.
                                            AclRecord.ParseObjectAcl(aReader, credential);
                                            break;

                                        default:
                                            aReader.Skip();
                                            break;
                                    }
                                }
                            }
                            // Moves past the credential's end tag, or past the element itself when
                            // it is empty.
                            aReader.Read();
                            continue;
                    }
                    aReader.Skip();
                }
            }
            // Consumes the container's end tag, or the empty container element, leaving the reader
            // on whatever follows.
            aReader.Read();
        }

        /// <summary>
        /// Returns false for null or empty names instead of throwing.
        /// </summary>
        public bool HasCredential(string name)
        {
            return (string.IsNullOrEmpty(name) != true) &&
                    m_credentials.ContainsKey(name.ToUpper());
        }

        /// <summary>
        /// Unlike HasCredential, this requires a non-null name, since ToUpper is called on it
        /// directly; an unknown name returns null.
        /// </summary>
        public CredentialRecord GetByName(string name)
        {
            if (m_credentials.TryGetValue(name.ToUpper(), out CredentialRecord result))
            {
                return result;
            }
            return null;
        }

        /// <summary>
        /// A non-empty partUser wins: a fresh unnamed user/password record is built and the store
        /// is never consulted. Otherwise a partPassword of the form "cred:NAME" is looked up as
        /// upper-cased NAME, and anything else returns null.
        /// </summary>
        public CredentialRecord GetCredential(string partUser, string partPassword, bool throwIfNotFound = false)
        {
            if (string.IsNullOrEmpty(partUser) != true)
            {
                return CredentialRecord.FromUserPassword(null, partUser, partPassword);
            }

            if (string.IsNullOrEmpty(partPassword) != true &&
                partPassword.StartsWith("cred:") == true)
            {
                // Substring(5) drops the five-character prefix, e.g. "cred:backup" looks up the
                // key "BACKUP".
                if (m_credentials.TryGetValue(partPassword.Substring(5).ToUpper(), out CredentialRecord result) == false)
                {
                    if (throwIfNotFound == true)
                    {
                        throw new CommandResultException(string.Format("Unable to find stored credential \"{0}\"", partPassword.Substring(5).ToUpper()));
                    }
                    return null;
                }
                // An unrecognized entry counts as unusable: it throws or returns null just like a
                // missing name, depending on throwIfNotFound.
                if (result.type == CredentialType.Unrecognized)
                {
                    if (throwIfNotFound == true)
                    {
                        throw new CommandResultException(string.Format("Stored credential \"{0}\" is of unrecognized type", partPassword.Substring(5).ToUpper()));
                    }
                    return null;
                }
                return result;
            }

            return null;
        }
    }
}
