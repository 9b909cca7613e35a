/*
 * Manages a named file share on a virtual host. The share is built from a NAME=PATH resource name
 * plus slash-style options such as /grant:account,RIGHT, /users:N, /remark:text and /cache:mode.
 * SetOptions and LoadConfig fill the share fields and grant list, and SaveConfig writes them back
 * as attributes and a grants element; UpdateShareConfig chains it with the base config update for
 * update-share. OpenFriendlyShare and RevertFriendlyShare drive net.exe share with those fields.
 * Start, StartFileShare on an active node, remove-share and OnNodeAdded call ThrowNotSupported,
 * which raises a ResourceException naming this host.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Sockets;
using System.IO;
using System.Xml;
using AccessControl;
using App.Caching;
using Server;
using System.Text;
using System;

namespace VhostManagement {
    /// <summary>
    /// Provides management of File Shares.
    /// </summary>
    public class FileShareResource : ServiceBase {
        #region Members
        /// <summary>
        /// Share directory, from the PATH part of NAME=PATH or from the path attribute.
        /// </summary>
        string path = string.Empty;
        /// <summary>
        /// Raw option strings as last passed to SetOptions; UpdateFriendlyConfig turns them into
        /// net.exe arguments.
        /// </summary>
        List<string> permissions = new List<string>();
        string comment = string.Empty;
        /// <summary>
        /// When false, maxNumUsers (a string taken from /users:N) caps concurrent users; true
        /// stands for /unlimited.
        /// </summary>
        bool bAllowMaximumUsers = true;
        string maxNumUsers = "0";
        string sCacheSetting = "manual";
        /// <summary>
        /// True only when the everyone grant is everyone,FULL; LoadConfig turns a true value back
        /// into that grant.
        /// </summary>
        bool bWritable = false;
        /// <summary>
        /// Cleared at the start of UpdateShare and reported by IsShareUpdated.
        /// </summary>
        bool bShareUpdated = false;
        /// <summary>
        /// Entries of the form "account,RIGHT" with the right upper-cased, kept free of duplicates.
        /// </summary>
        List<string> grants = new List<string>();
        #endregion

        #region Constructors & Initializers
        /// <summary>
        /// Constructs and initializes a <see cref="FileShareResource"/> with the ‘VFS’ ID,
        /// ‘fileshare’ type and a dependency on <see cref="ResourceType.vFileShare"/>.
        /// </summary>
        public FileShareResource()
            : base("VFS", "fileshare", ResourceType.vFileShare, true, false) {
            serviceType = "share";
        }

        #endregion

        #region Properties [1]

        public override string GetName() => base.GetName();

        public override void SetName(string name) {
            base.SetName(name);
            // The remark defaults to the share name until a /remark option or comment attribute
            // replaces it.
            comment = name;
        }

        private string shareId => base.GetName();

        public string GetSharePath() {
            return path;
        }

        public void SetSharePath(string sharePath) {
            path = sharePath;
        }

        public List<string> GetOptions() {
            return permissions;
        }

        public void SetOptions(List<string> options) {
            permissions = options;
            // Any /grant option replaces the whole grant list and the writable flag; option sets
            // without /grant leave existing grants untouched.
            if (options.Any(o => o.ToLower().StartsWith("/grant"))) {
                grants.Clear();
                bWritable = false;
            }
            foreach (string option in options) {
                if (option.ToLower().StartsWith("/unlimited")) {
                    bAllowMaximumUsers = true;
                } else if (option.ToLower().StartsWith("/users")) {
                    bAllowMaximumUsers = false;
                    // Takes the text between the first and second ':', so /users:10 gives "10"; an
                    // option with no ':' throws IndexOutOfRangeException.
                    maxNumUsers = option.Split(':')[1];
                } else if (option.ToLower().StartsWith("/remark")) {
                    comment = option.Split(':')[1];
                } else if (option.ToLower().StartsWith("/cache")) {
                    sCacheSetting = option.Split(':')[1];
                } else if (option.ToLower().StartsWith("/grant")) {
                    // "/grant:staff,read" becomes "staff,READ". A grant without a comma throws,
                    // since bits[1] must exist.
                    string grant = option.Split(':')[1];
                    string[] bits = grant.Split(',');
                    bits[1] = bits[1].ToUpper();
                    grant = string.Join(",", bits);
                    if (!grants.Contains(grant))
                        grants.Add(grant);
                    // Only a lower-case "everyone" prefix is checked; everyone,FULL sets writable,
                    // and any other everyone right clears it.
                    if (grant.StartsWith("everyone"))
                        bWritable = grant.Equals("everyone,FULL", StringComparison.OrdinalIgnoreCase);
                }
            }
        }

        public bool IsShareUpdated() {
            return bShareUpdated;
        }
        #endregion

        #region Events & Handlers [0]

        protected override void LoadArguments(IList<string> args, IList<byte[]> data) {
            // The name still holds NAME=PATH here: "docs=D:\docs" splits into name and path, and
            // any other count of '=' parts is rejected.
            string[] bits = GetName().Split('=');
            if (bits.Length != 2)
                throw new App.Caching.ResourceException("Invalid share name, use NAME=PATH");
            SetName(bits[0]);
            SetSharePath(bits[1]);
            if (args.Count > 0)
                SetOptions(new List<string>(args));
        }

        /// <summary>
        /// Implements Configuration object function prescribed by Template Pattern in base class
        /// </summary>
        protected override void Start() {
            ThrowNotSupported();

            SetAutoStart(true);
            SetAutoRecover(true);

            if (!AcquireLock("VFS", 0))
                return;
            if (!isPassive) {
                if (path.Length > 2 && !Directory.Exists(path)) {
                    Directory.CreateDirectory(path);
                }
                ApplyShare();

                StartHealthMonitor(null);
            }
        }

        /// <summary>
        /// Implements Configuration object function prescribed by Template Pattern in base class
        /// </summary>
        protected override void LoadConfig(System.Xml.XmlElement xmlApp) {
            base.LoadConfig(xmlApp);
            // Missing attributes keep the current values, but allowmaximum and writable default to
            // false when absent.
            if (xmlApp.HasAttribute("path"))
                path = xmlApp.GetAttribute("path");
            if (xmlApp.HasAttribute("comment"))
                comment = xmlApp.GetAttribute("comment");
            bAllowMaximumUsers = xmlApp.HasAttribute("allowmaximum") && xmlApp.GetAttribute("allowmaximum").Equals("true", System.StringComparison.OrdinalIgnoreCase);
            if (xmlApp.HasAttribute("maximumallowed"))
                maxNumUsers = xmlApp.GetAttribute("maximumallowed");
            if (xmlApp.HasAttribute("cache"))
                sCacheSetting = xmlApp.GetAttribute("cache");
            bWritable = xmlApp.HasAttribute("writable") && xmlApp.GetAttribute("writable").Equals("true", System.StringComparison.OrdinalIgnoreCase);
            // A writable share regains the everyone,FULL grant; grant elements add to the list in
            // memory rather than replace it.
            if (bWritable)
                grants.Add("everyone,FULL");
            XmlNodeList grantsNodes = xmlApp.SelectNodes("grants/grant");
            foreach (XmlNode node in grantsNodes)
                if (!grants.Contains(node.InnerText))
                    grants.Add(node.InnerText);
        }

        protected override void SaveConfig(XmlElement xmlApp) {
            // An element without a name takes the upper-cased share name; an existing name must
            // match case-insensitively, or the save fails.
            if (!xmlApp.HasAttribute("name") || string.IsNullOrEmpty(xmlApp.GetAttribute("name")))
                xmlApp.SetAttribute("name", GetName().ToUpper());
            else if (!xmlApp.GetAttribute("name").Equals(GetName(), StringComparison.OrdinalIgnoreCase))
                throw new System.Exception($"Share name mismatch: controller={GetName()}, config={xmlApp.GetAttribute("name")}");
            if (!string.IsNullOrEmpty(path))
                xmlApp.SetAttribute("path", path);
            xmlApp.SetAttribute("comment", comment);
            xmlApp.SetAttribute("allowmaximum", bAllowMaximumUsers.ToString());
            xmlApp.SetAttribute("maximumallowed", maxNumUsers);
            xmlApp.SetAttribute("cache", sCacheSetting);
            xmlApp.SetAttribute("writable", bWritable.ToString());

            // Update cluster XML with modified grants
            if (grants.Count > 0) {
                // Remove grants node in updated xml model
                foreach (XmlNode node in xmlApp.SelectNodes("grants"))
                    xmlApp.RemoveChild(node);

                // Build updated grants
                var grantsElement = xmlApp.OwnerDocument.CreateElement("grants");
                // Each entry becomes the text of one grant element. Old grants elements were
                // removed just before, so entries aren't doubled; with no grants the XML's grants
                // element stays as it was.
                foreach (var grant in grants) {
                    var grantElement = xmlApp.OwnerDocument.CreateElement("grant");
                    grantElement.InnerText = grant;
                    grantsElement.AppendChild(grantElement);
                }
                // Update the xml model
                xmlApp.AppendChild(grantsElement);
            }
        }

        private void OpenFriendlyShare() {
            // Builds, for example, share docs="D:\docs" "/grant:everyone,FULL" /remark:"docs"
            // /unlimited /cache:manual.
            StringBuilder parameters = new StringBuilder(string.Format("share {0}=\"{1}\"", shareId, path));
            foreach (string perm in grants)
                parameters.AppendFormat(" \"/grant:{0}\"", perm);
            parameters.AppendFormat(" /remark:\"{0}\"", comment);
            if (bAllowMaximumUsers)
                parameters.Append(" /unlimited");
            else
                parameters.AppendFormat(" /users:{0}", maxNumUsers);
            parameters.AppendFormat(" /cache:{0}", sCacheSetting);
            string exe = "net.exe";
            string args = parameters.ToString();
            LogVL(1004, "[{0}] ExternalProcess: exe={1} args={2}", shareId, exe, args);
            int rc = ExecuteProcess(exe, args, -1, null);
            // If we get an error code 2 it may mean that the name already exists in the system
            // try to delete it, and re-create.
            if (rc == 2) {
                var drc = RevertFriendlyShare();
                // If the delete fails, rc stays 2 and the exception below reports it.
                if (drc == 0) {
                    LogVL(1004, "[{0}] ExternalProcess: exe={1} args={2}", shareId, exe, args);
                    rc = ExecuteProcess(exe, args, -1, null);
                }
            }
            if (rc != 0)
                throw new AccessControl.ResourceException("Failed to create file share: net.exe exited with status {0}", rc);
        }

        private void ApplyShare() {
        }

        protected override void Devirtualize() { }

        private int RevertFriendlyShare() {
            string exe = "net.exe";
            // /y answers net.exe's confirmation prompt so the delete doesn't wait for input.
            string args = "share " + string.Format("{0} /delete /y", shareId);
            LogVL(1004, "[{0}] ExternalProcess: exe={1} args={2}", shareId, exe, args);
            return ExecuteProcess(exe, args, -1, null);
        }
        #endregion

        #region Command Line [SI]

        /// <summary>
        /// <para>Update file share</para>
        /// <para>update-share</para>
        /// </summary>
        /// <param name="args">A string array consisting of a virtual host name and a share name,
        /// followed by optional share options.</param>
        [Command("update-share")]
        internal void UpdateShareCommand(IList<string> args) {
            // Needs the vhost and share name; any later arguments become the new option set
            // through SetOptions.
            RequireArguments(args, 2);

            SetVhostName(args[0]);
            SetName(args[1]);

            if (args.Count > 2) {
                List<string> _args = new List<string>();
                for (int i = 2; i < args.Count; i++)
                    _args.Add(args[i]);
                SetOptions(_args);
            }

            UpdateShare();
            IncVersion(GetStatus(), string.Format("UpdateShare completed with status {0}", GetStatus()));
        }

        /// <summary>remove-share VHOST NAME: takes the share out of its vhost; where the vhost is active, reverts the share.</summary>
        [Command("remove-share")]
        internal void RemoveShareCommand(IList<string> args) =>
            RunCommand(args, EditAction.Remove, () => { ThrowNotSupported(); RevertFriendlyShare(); }, "RemoveShare");

        /// <summary>
        /// Resets and configures local FileShare configuration
        /// </summary>
        public void UpdateShare() {
            bShareUpdated = false;

            LogVL(4406, "[{0}] *****Starting update share for [{1}]*****", shareId, shareId);
            // The config is saved before the membership check, so non-member and passive nodes
            // still store the new settings.
            EditConfiguration(EditAction.Edit, new EditCallback(UpdateShareConfig), true);
            if (!isMemberNode) {
                LogVL(4407, "[{0}] Current node does not participate in virtual host.  File share is not updated.", shareId);
                return;
            }

            // On a passive node each grant's account is translated to a SID, which throws
            // IdentityNotMappedException for an unknown account; nothing else is applied there.
            if (isPassive) {
                foreach (var grant in grants) {
                    string[] bits = grant.Split(',');
                    string username = bits[0];

                    // Translate to SID
                    var account = new System.Security.Principal.NTAccount(username);

                    var security = account.Translate(typeof(System.Security.Principal.SecurityIdentifier))
                        as System.Security.Principal.SecurityIdentifier;
                }
                return;
            }

            RefreshShare();
            LogVL(4408, "[{0}] File share update complete", shareId);
        }

        private void UpdateFriendlyConfig() {
            string exe = "net.exe";
            // Option values are re-quoted, for example /remark:my share becomes /remark:"my
            // share".
            string args = string.Format("share {0} {1}", shareId, string.Join(" ", SmbArgumentServices(permissions)));
            LogVL(1004, "[{0}] ExternalProcess: exe={1} args={2}", shareId, exe, args);
            ExecuteProcess(exe, args, -1, null);
        }

        private void RefreshShare() {
        }
        #endregion

        #region Integration [I]
        protected override void StartFileShare() {
            if (!isPassive) {
                ThrowNotSupported();
                if (!TryAcquireLock("VFS"))
                    return;
                if (path.Length > 2 && !Directory.Exists(path)) {
                    Directory.CreateDirectory(path);
                }
                ApplyShare();
                StartHealthMonitor(null);
            }
        }
        protected override void StopShare() { }
        public override void OnDeactivating(bool isCreating) { }
        public override void OnActivated(bool isCreating) { }
        /// <summary>
        /// Raises ResourceException 4414 with the share name and this host name, before the caller
        /// touches the share.
        /// </summary>
        private void ThrowNotSupported() {
            throw new App.Caching.ResourceException(4414, "[{0}] File share is not supported on {1}", shareId, HostUtilities.GetHostName());
        }
        public override void OnNodeAdded(bool isCreating) {
            // Runs only on creation and with the VFS lock. Errors, including the one from
            // ThrowNotSupported, set status 1 through IncVersion.
            if (!isCreating || !AcquireLock("VFS", 0))
                return;
            SetAutoStart(true);
            SetAutoRecover(true);
            try {
                LogVL(4409, "[{0}] Preparing file share on node added to vhost", shareId);
                ThrowNotSupported();
                if (!isPassive) {
                    ApplyShare();
                }
            } catch (System.Exception ex) {
                Log(ex);
                statusCode = 1;
                IncVersion(1, ex.Message);
            } finally {
                LogVL(4410, "[{0}] File share prepared for use on new node", shareId);

            }
        }
        #endregion

        #region HelperFunctions + ALT [h2]

        /// <summary>
        /// Wraps the value of each name:value option in double quotes so net.exe reads spaces as
        /// part of it; options without ':' pass through unchanged.
        /// </summary>
        private List<string> SmbArgumentServices(List<string> oPerms) {
            List<string> ret = new List<string>();

            foreach (string permSpec in oPerms) {
                if (permSpec.Contains(":")) {
                    string[] permData = permSpec.Split(':');
                    ret.Add(string.Format("{0}:\"{1}\"", permData[0], permData[1]));
                } else {
                    ret.Add(permSpec);
                }
            }
            return ret;
        }

        /// <summary>
        /// EditConfiguration callback: writes this object's fields into the element, then applies
        /// the base update.
        /// </summary>
        private void UpdateShareConfig(XmlElement xmlApp) {
            SaveConfig(xmlApp);
            base.UpdateConfig(xmlApp);
        }
        #endregion
    }

}
