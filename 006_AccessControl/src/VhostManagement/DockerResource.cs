/*
 * Runs one Docker container as a virtual-host resource. Its docker run options are kept as
 * URL-encoded "key|value|encrypted" strings, loaded from the param elements of its XML
 * configuration, and ParseOptions pulls published ports and volume host paths out of them. Start,
 * StartDocker and SetDockerImage share one sequence under the DCK lock: stop the health monitor,
 * stop and remove any old container, map the first wildcard-bound port, create and relabel volume
 * directories, launch with docker run, then restart monitoring. Devirtualize and StopDocker stop
 * the container and unmap the port. In Start, StartDocker, SetDockerImage and OnNodeAdded,
 * failures are logged and recorded as a status code through IncVersion rather than rethrown.
 */
using AccessControl;
using App.Caching;
using Logging;
using Server;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Xml;

namespace VhostManagement {
    public class DockerResource : ServiceBase {
        #region Members & Properties

        /// <summary>
        /// Host name joined to the resource name by SetName with the platform path separator; it is
        /// used only in log messages.
        /// </summary>
        private string instancePath = null;
        /// <summary>
        /// Image reference from the config's image attribute or from a set-docker-image override. A
        /// leading part before '@' is dropped by RunContainer and ImageExists.
        /// </summary>
        private string localImage = null;
        private string os;
        /// <summary>
        /// Each entry is "urlencoded-key|urlencoded-value|flag". The flag is optional, and only
        /// "true" (any case) makes readers decrypt the value before use.
        /// </summary>
        private List<string> dockerOptions = new List<string>();
        /// <summary>
        /// Published ports parsed from -p/--publish options, each pairing the host endpoint with
        /// the lower-cased protocol; only the first entry drives port mapping.
        /// </summary>
        private List<Tuple<System.Net.IPEndPoint, string>> dockerPorts = new List<Tuple<System.Net.IPEndPoint, string>>();
        /// <summary>
        /// Host-side paths of -v/--volume options (text before the first ':'), created and
        /// relabelled by PrepareVolumes.
        /// </summary>
        private List<string> dockerVolumes = new List<string>();
        /// <summary>
        /// Image named by SetImageOverride; UpdateImageConfig copies it into the config and into
        /// localImage.
        /// </summary>
        private string newImage = null;
        /// <summary>
        /// Seconds waited after docker run before checking the container; LoadSettings replaces it
        /// from the timeout.docker setting.
        /// </summary>
        private int virtualization_docker_startstopwaitsecs = 5; // default startup wait in seconds.
        #endregion

        #region Constructors & Initializers
        public DockerResource()
            : base("DCK", "docker", ResourceType.vDocker, true, false) {
        }
        #endregion

        #region Properties [1]

        public override string GetName() => base.GetName();

        /// <summary>
        /// instancePath is recomputed on every rename, so log lines follow the current name.
        /// </summary>
        public override void SetName(string name) {
            base.SetName(name);
            instancePath = Path.Combine(HostUtilities.GetHostName(), GetName());
        }

        /// <summary>
        /// The resource name doubles as the container name given to docker run, stop, rm, logs and
        /// inspect.
        /// </summary>
        private string ContainerName => base.GetName();

        /// <summary>
        /// Replaces the option list without calling ParseOptions, so dockerPorts and dockerVolumes
        /// keep what the last LoadConfig parsed.
        /// </summary>
        public void SetParameters(List<string> parameters) {
            dockerOptions = parameters;
        }

        public void SetImageOverride(string image) {
            newImage = image;
        }
        #endregion

        #region Events & Handlers [0]

        /// <summary>
        /// Every command argument is taken as one option entry already in the pipe-separated form.
        /// </summary>
        protected override void LoadArguments(IList<string> args, IList<byte[]> data) {
            SetParameters(new List<string>(args));
        }

        public void Initialize() => InitializeResource();

        /// <summary>
        /// Implements Configuration object function prescribed by Template Pattern in base class
        /// </summary>
        protected override void Start() {
            // If the DCK lock can't be taken, Start returns without touching the container.
            if (!AcquireLock("DCK", 0))
                return;
            try {
                LogV("Removing app from health monitor", 15, 300);
                StopHealthMonitor(null);

                Log2("*****Starting Docker virtualization for [" + instancePath + "]*****");

                // Any existing container of this name is stopped and removed first, because docker
                // run refuses a name that is already in use.
                StopContainer();

                // A passive node only clears its container; only a node that is not passive
                // launches one.
                if (!isPassive) {
                    RegisterPort();
                    PrepareVolumes();
                    LogV("Starting virtualized instance", 60, 0);
                    RunContainer();
                    // The lock is released before the wait so other operations aren't held off
                    // during the sleep; the finally block calls ReleaseLock again.
                    ReleaseLock();

                    // We need to sleep here for a few seconds to see if container doesn't exit right-away
                    System.Threading.Thread.Sleep(virtualization_docker_startstopwaitsecs * 1000);

                    // A container whose process exits during the wait fails the start, and its
                    // full docker logs become the exception text.
                    if (!IsContainerRunning())
                        throw new AccessControl.ResourceException("Docker container exited: {0}", GetContainerLogs(-1));

                    LogV("Starting health monitor", 15, 300);
                    StartHealthMonitor(null);
                }
            } catch (System.Exception ex) {
                Log(ex);
                // Status 99 marks the instance down, and IncVersion records it together with the
                // exception message.
                statusCode = 99;
                Log2("An error has occurred during virtualization. Docker instance will be marked as down.");
                IncVersion(99, ex.Message);
            } finally {
                ReleaseLock();
                if (!isPassive)
                    Log2("[" + instancePath + "] Virtualization completed.");
            }
        }

        public void StartResource() => StartInstance();

        /// <summary>
        /// Implements Configuration object function prescribed by Template Pattern in base class
        /// </summary>
        protected override void Devirtualize() {
            // Passive nodes have no container or port mapping to remove.
            if (isPassive)
                return;
            Log2("*****Starting Docker devirtualization for [" + instancePath + "]*****");
            LogV("Removing docker instance from health monitor", 15, 300);
            StopHealthMonitor(null);

            // The status becomes the exit code of the last docker command that ran in
            // StopContainer, or -1 if an exception came before any.
            statusCode = StopContainer();
            UnregisterPort();
        }

        /// <summary>
        /// Implements Configuration object function prescribed by Template Pattern in base class
        /// </summary>
        /// <param name="args"></param>
        [Command("set-docker-image")]
        internal void SetDockerImageCommand(IList<string> args) {
            // Needs at least three arguments: vhost name, container name and the new image.
            RequireArguments(args, 3);

            SetVhostName(args[0]);
            SetName(args[1]);
            SetImageOverride(args[2]);  // third token is a new target image name
            SetDockerImage();
            // Records whatever status SetDockerImage left, for example 22 after a failure.
            IncVersion(GetStatus(), string.Format("SetDockerImage completed with status {0}", GetStatus()));
        }

        /// <summary>
        /// Implements Configuration object function prescribed by Template Pattern in base class
        /// </summary>
        public void SetDockerImage() {
            try {
                LogV("Updating DxVhost file", 15, 300);
                // The image change is written to config and localImage first, so nodes that return
                // early below still carry the new image.
                EditConfiguration(EditAction.Edit, new EditCallback(UpdateImageConfig), true);
                LogVL(4624, "[{0}] *****Starting Docker Set Image for [{1}] *****", ContainerName, instancePath);

                // Non-member nodes stop here after the config edit; the finally block still runs
                // and logs completion.
                if (!isMemberNode) {
                    ReleaseLock();
                    LogVL(4602, "[{0}] This node does not participate in the virtual host. No additional work needed.", ContainerName);

                    return;
                }
                // Only a node that wins the DCK lock recreates the container.
                if (!AcquireLock("DCK", 0))
                    return;

                Log2("*****Starting Docker Set Image for [" + instancePath + "]*****");
                LogV("Stopping health monitor", 15, 300);
                StopHealthMonitor(null);
                StopContainer();

                if (!isPassive) {
                    RegisterPort();
                    PrepareVolumes();
                    LogV("Starting docker instance", 60, 0);
                    RunContainer();
                    ReleaseLock();

                    // We need to sleep here for a few seconds to see if container doesn't exit right-away
                    System.Threading.Thread.Sleep(virtualization_docker_startstopwaitsecs * 1000);

                    if (!IsContainerRunning())
                        throw new AccessControl.ResourceException("Docker container exited: {0}", GetContainerLogs(-1));

                    LogV("Starting health monitor", 15, 300);
                    StartHealthMonitor(null);
                }
            } catch (System.Exception e) {
                Log(e);
                // Status 22 marks a failed image change, distinct from the 99 that Start uses.
                statusCode = 22;
                Log2("An error has occurred during set image.");
                IncVersion(22, e.Message);
            } finally {
                ReleaseLock();
                LogVL(4625, "[{0}] [{1}] Set docker image completed.", ContainerName, instancePath);
                if (!isPassive)
                    Log2("[" + instancePath + "] Set docker image completed.");
            }
        }

        /// <summary>
        /// Each docker command wraps its action in RunCommand with the config edit to apply;
        /// remove-docker uses EditAction.Remove with Devirtualize.
        /// </summary>
        [Command("start-docker")]
        internal void StartDockerCommand(IList<string> args) => RunCommand(args, EditAction.Edit, StartDocker, "StartDocker");

        [Command("stop-docker")]
        internal void StopDockerCommand(IList<string> args) => RunCommand(args, EditAction.Edit, StopDocker, "StopDocker");

        [Command("remove-docker")]
        internal void RemoveDockerCommand(IList<string> args) => RunCommand(args, EditAction.Remove, Devirtualize, "RemoveDocker");

        public void Reactivate() => ReactivateInstance();

        /// <summary>
        /// Implements Configuration object function prescribed by Template Pattern in base class
        /// </summary>
        protected override void StartDocker() {
            // Passive nodes return before any lock is taken.
            if (isPassive)
                return;
            // If TryAcquireLock fails, nothing is stopped or started.
            if (!TryAcquireLock("DCK"))
                return;
            // Set only after docker run returns, so monitoring restarts for a launched container
            // even when WaitForStartup then throws.
            bool health_running = false;

            try {
                Log2("*****StartDocker for [" + instancePath + "]*****");
                LogV("Stopping health monitor", 15, 300);
                StopHealthMonitor(null);

                StopContainer();
                RegisterPort();
                PrepareVolumes();

                PrepareStart();
                LogV("Starting service", 60, 300);
                RunContainer();

                health_running = true;
                WaitForStartup();
            } catch (System.Exception e) {
                // Status 98 records a failed StartDocker; the exception is logged and not
                // rethrown.
                statusCode = 98;
                Log(e);
                IncVersion(98, e.Message);
            }
            // A failure to start the health monitor is only logged and leaves the status code as
            // it was.
            if (health_running)
                try {
                    LogV("Starting health monitor", 15, 300);
                    StartHealthMonitor(null);
                } catch (System.Exception hcfeh) { Log(hcfeh); }

            // The catch above swallows errors from the start steps, so this release is reached
            // after them.
            ReleaseLock();
            var msg = $"StartDocker {displayName} - {ContainerName} completed.";
            Log2(msg);
        }

        public void BeginStart() => StartAll();

        /// <summary>
        /// Implements Configuration object function prescribed by Template Pattern in base class
        /// </summary>
        protected override void StopDocker() {
            if (isPassive)
                return;
            Log2("*****StopDocker for [" + instancePath + "]*****");
            LogV("Removing docker instance from health monitor", 15, 300);
            StopHealthMonitor(null);

            PrepareStop();

            LogV("Stopping docker instance", 15, 300);
            StopContainer();
            // The port mapping is removed only after the container has been stopped and removed.
            UnregisterPort();
            CompleteStop();
        }

        public void StopResource() => StopInstance();

        /// <summary>
        /// Implements Configuration object function prescribed by Template Pattern in base class
        /// </summary>
        /// <param name="isCreating"></param>
        public override void OnDeactivating(bool isCreating) {
            // Monitoring is paused on deactivation only when isCreating is true; OnActivated
            // restarts it under the same condition.
            if (isCreating)
                StopHealthMonitor(null);
        }

        /// <summary>
        /// Implements Configuration object function prescribed by Template Pattern in base class
        /// </summary>
        /// <param name="isCreating"></param>
        public override void OnActivated(bool isCreating) {
            if (isCreating)
                StartHealthMonitor(null);

        }

        /// <summary>
        /// Implements Configuration object function prescribed by Template Pattern in base class
        /// </summary>
        /// <param name="isCreating"></param>
        public override void OnNodeAdded(bool isCreating) {
            // Runs only on creation and only when the DCK lock is available.
            if (!isCreating || !AcquireLock("DCK", 0))
                return;
            try {
                LogV("Connecting to Service Control Manager", 15, 300);
                var dockerDeamonControl = new SystemdUnit("docker", false);
                LogVL(4619, "[{0}] *****Starting Docker Preparation for [{1}]*****", ContainerName, instancePath);
                // Node preparation only checks that the configured image is already present
                // locally; a missing image sets status 1.
                VerifyImage();
            } catch (System.Exception e) {
                Log(e);
                statusCode = 1;
                IncVersion(1, e.Message);
            } finally {
                ReleaseLock();
                LogVL(4620, "[{0}] [{1}] Preparation completed.", ContainerName, instancePath);
            }
        }

        private void VerifyImage() {
            // Also throws when docker images itself fails, since ImageExists then reports false.
            if (!ImageExists(localImage))
                throw new System.Exception(string.Format("Docker image {0} does not exist.", localImage));
        }


        // Inserts port / volume mapping into respective lists
        private void ParseOptions() {
            // Both lists are rebuilt from scratch on every parse.
            dockerVolumes.Clear();
            dockerPorts.Clear();
            // We can have multiple port and volume entries in Docker, need to parse each
            foreach (string opt in dockerOptions) {

                // An entry needs at least a key and a value; anything shorter is ignored.
                string[] kv = opt.Split('|');
                if (kv.Length < 2)
                    continue;
                string key = WebUtility.UrlDecode(kv[0]);
                string value = WebUtility.UrlDecode(kv[1]);
                if (kv.Length > 2 && kv[2].Equals("true", StringComparison.OrdinalIgnoreCase)) {
                    try {
                        // A value that fails to decrypt is used as stored.
                        value = ObtaLio.Common.Decrypt(value);
                    } catch { }
                }

                switch (key) {
                    case "-p":
                    case "--publish":
                        // -p 8000:8080 or -p 127.0.0.1:8000:8080 or -p 8001:8001/udp
                        string sPort = value;
                        string sType = "tcp";
                        string[] bits = value.Split('/');

                        if (bits.Length > 2) {
                            continue;
                        }

                        if (bits.Length > 1) {
                            sType = bits[1].ToLower();
                            sPort = bits[0];
                        }

                        // The last ':' separates the host part from the container port. x < 1
                        // covers both no colon (-1) and a leading colon (0), such as "8080" or
                        // ":8080".
                        var x = sPort.LastIndexOf(':');

                        if (x < 1) {
                            // no port specified
                            continue;
                        }

                        string sEp = sPort.Substring(0, x);
                        string dockerPort = sPort.Substring(x + 1);
                        int port;

                        // The container port is parsed only to validate it; port is then reused
                        // for the host port.
                        if (!HostUtilities.TryParseInt(dockerPort, out port)) {
                            // invalid container port specified
                            continue;
                        }

                        if (HostUtilities.TryParseInt(sEp, out port))
                            // only port is specified
                            dockerPorts.Add(new Tuple<IPEndPoint, string>(new IPEndPoint(IPAddress.Any, port), sType));
                        else
                            // endpoint and port are specified
                            if (ObtaLio.Common.TryParseIPEndPoint(sEp, out IPEndPoint ep, 0) && ep.Port != 0)
                            dockerPorts.Add(new Tuple<IPEndPoint, string>(ep, sType));

                        break;
                    case "-v":
                    case "--volume":
                        // Keeps only the host path: "/data/app:/var/lib/app" yields "/data/app".
                        dockerVolumes.Add(value.Split(':')[0]);

                        break;
                }
            }
        }

        /// <summary>
        /// Implements Configuration object function prescribed by Template Pattern in base class
        /// </summary>
        /// <param name="xmlApp"></param>
        protected override void LoadConfig(System.Xml.XmlElement xmlApp) {
            base.LoadConfig(xmlApp);
            // Options are rebuilt only from param elements, so entries that came from command
            // arguments are discarded.
            dockerOptions.Clear();
            this.localImage = xmlApp.GetAttribute("image");

            os = xmlApp.GetAttribute("os");


            XmlNodeList options = xmlApp.SelectNodes("param");
            foreach (System.Xml.XmlElement appParam in options) {
                string name = appParam.GetAttribute("name");
                string value = appParam.GetAttribute("value");

                // A param with an empty name is skipped.
                if (string.IsNullOrEmpty(name) || value == null)
                    continue;

                // Name and value are URL-encoded so a '|' inside them survives the split. The
                // encrypted attribute, empty when absent, becomes the flag.
                dockerOptions.Add(string.Join("|", WebUtility.UrlEncode(name), WebUtility.UrlEncode(value), appParam.GetAttribute("encrypted")));
            }
            // Re-parse the docker options
            ParseOptions();
        }

        /// <summary>
        /// Implements Configuration object function prescribed by Template Pattern in base class
        /// </summary>
        protected override void LoadSettings() {
            base.LoadSettings();
            string stimeout;
            // A setting that isn't an integer leaves the wait at 0, since int.TryParse writes 0 on
            // failure.
            if (TryGetSetting("timeout.docker", out stimeout))
                int.TryParse(stimeout, out virtualization_docker_startstopwaitsecs);
        }

        /// <summary>
        /// Writes current object state to xml node
        /// </summary>
        /// <param name="xmlApp"></param>
        protected override void SaveConfig(XmlElement xmlApp) {
            // The container name is saved upper-cased.
            xmlApp.SetAttribute("name", ContainerName.ToUpper());
            xmlApp.SetAttribute("status", statusText != null ? statusText : "");
            // Each option is written separately. An option that throws, such as a malformed entry
            // or a clashing --name, is left out of the saved XML without error.
            foreach (string nextOption in dockerOptions) {
                try {
                    string[] kv = nextOption.Split('|');
                    if (kv.Length < 2)
                        throw new AccessControl.ResourceException("Invalid parameters");

                    string key = WebUtility.UrlDecode(kv[0]);
                    string value = WebUtility.UrlDecode(kv[1]);
                    string encrypted = "false";
                    string decrypted = value;

                    // decrypted is used only for the image and os attributes and the error text.
                    // Param elements keep the stored value and its flag, so reloading with
                    // LoadConfig gives back the same entry.
                    if (kv.Length > 2) {
                        encrypted = kv[2];
                        if (kv[2].Equals("true", StringComparison.OrdinalIgnoreCase))
                            decrypted = ObtaLio.Common.Decrypt(value);
                    }
                    switch (key) {
                        // -image and -os options are saved as attributes of the element, not as
                        // param children.
                        case "-image":
                            // Save image param as "image" attribute:

                            xmlApp.SetAttribute("image", decrypted);
                            break;
                        case "-os":

                            xmlApp.SetAttribute("os", decrypted);
                            break;
                        case "--name":
                            // Compares the stored value, not the decrypted one, case-sensitively
                            // against the upper-cased container name.
                            if (value != ContainerName.ToUpper())
                                throw new AccessControl.ResourceException(
                                    "Container name is {0}, conflicting --name {1} parameter is not allowed",
                                    ContainerName.ToUpper(), decrypted);
                            break;
                        default:
                            // Save param/value pair as "param" element:
                            var xmlParam = xmlApp.OwnerDocument.CreateElement("param");
                            xmlParam.SetAttribute("name", key);
                            xmlParam.SetAttribute("value", value);
                            xmlParam.SetAttribute("encrypted", encrypted);
                            xmlApp.AppendChild(xmlParam);
                            break;
                    }
                } catch { }
            }
        }

        /// <summary>
        /// Runs container using docker run command
        /// </summary>
        private void RunContainer() {
            Log2("Run docker:" + ContainerName);
            string docker = "docker";
            var args = new List<string>();

            // Builds for example "run --name web -p 8000:8080 -d nginx:latest". Options keep their
            // stored order, with key and value as separate tokens and empty ones skipped.
            args.Add("run");

            args.Add("--name");
            args.Add(ContainerName);

            foreach (string nextOption in dockerOptions) {
                string[] kv = nextOption.Split('|');
                if (kv.Length < 2)
                    continue;

                string key = WebUtility.UrlDecode(kv[0]);
                string value = WebUtility.UrlDecode(kv[1]);
                if (kv.Length > 2 && kv[2].Equals("true", StringComparison.OrdinalIgnoreCase)) {
                    try {
                        value = ObtaLio.Common.Decrypt(value);
                    } catch { }
                }
                if (!string.IsNullOrEmpty(key))
                    args.Add(key);

                if (!string.IsNullOrEmpty(value))
                    args.Add(value);
            }

            args.Add("-d");

            // If the image includes a private registry name, detaching it from the image tag
            var images = this.localImage.Split('@');

            if (images.Length > 1)
                // drop the registry name for docker run command.
                args.Add(images[1]);
            else
                args.Add(images[0]);

            LogFormat("docker args: {0}", string.Join(" ", args));
            RunProcess(docker, string.Join(" ", args), -1, null);
        }
        private int StopContainer() {
            Log2("Stop docker:" + ContainerName);
            // Stays -1 if a docker call throws before returning a code.
            int rc = -1;
            try {
                // The log is captured first because rm -f deletes the container and its logs with
                // it.
                SaveContainerLog();
                string docker = "docker";
                string args = string.Format("stop {0}", ContainerName);
                rc = ExecuteProcess(docker, args, -1, null);

                // remove the container
                args = string.Format("rm -f {0}", ContainerName);
                rc = ExecuteProcess(docker, args, -1, null);
            } catch (System.Exception ex) {
                Log(ex);
            }
            return rc;
        }
        /// <summary>
        /// A positive lineBreakLength truncates the combined stdout and stderr to that many
        /// characters; -1, as passed by Start and SetDockerImage, keeps all of it.
        /// </summary>
        private string GetContainerLogs(int lineBreakLength = -1) {
            var output = new StringBuilder();
            HostUtilities.OutputHandler outputProcessor = line => output.AppendLine(line);
            string docker = "docker";
            string args = "logs " + ContainerName;
            HostUtilities.RunExternal(docker, args, 30000, outputProcessor, outputProcessor, null, null);
            if (lineBreakLength > 0 && output.Length > lineBreakLength)
                output.Length = lineBreakLength;
            return output.ToString();
        }

        // Saves the container log next to the program log
        private void SaveContainerLog() {
            var lines = new List<string>();
            Log2("Save docker:" + ContainerName + " log");
            HostUtilities.OutputHandler outputProcessor = line => lines.Add(line);
            HostUtilities.AddOutputHandler(outputProcessor);
            try {
                // Named docker_, then the container, then a yyyyMMddHHmmss local timestamp, with a
                // .log extension, in the directory of the program log.
                string logFile = Path.Combine(Path.GetDirectoryName(HostUtilities.LogPath), string.Format("docker_{0}_{1}.log", ContainerName, DateTime.Now.ToString("yyyyMMddHHmmss")));
                string docker = "docker";
                string args = "logs " + ContainerName;
                LogFormat("Docker " + args);
                HostUtilities.RunExternal(docker, args, 30000, outputProcessor, null, null, null);
                // Nothing is written when docker logs returned no lines; each line is also copied
                // into the program log.
                if (lines.Count > 0) {
                    using (var writer = new StreamWriter(logFile, false)) {
                        foreach (string line in lines) {
                            LogFormat(line);
                            writer.WriteLine(line);
                        }
                        writer.Flush();
                    }
                }
            } catch (System.Exception) {
            } finally {
                HostUtilities.RemoveOutputHandler(outputProcessor);
            }
        }


        // Checks if docker container is actually running
        private bool IsContainerRunning() {
            Log2("Inspect docker:" + ContainerName);
            bool bRunning = false;
            try {
                var states = new List<string>();

                string docker = "docker";
                // docker inspect prints true or false for State.Running, and the output is
                // lower-cased before matching.
                string args = "inspect --format \"{{.State.Running}}\" " + ContainerName;
                LogFormat("Docker " + args);
                HostUtilities.OutputHandler outputProcessor = line => states.Add(line.ToLower());
                int rc = HostUtilities.RunExternal(docker, args, 30000, outputProcessor, null, null, null);
                // A non-zero exit, for example for a container that doesn't exist, is logged and
                // reported as not running.
                if (rc != 0)
                    throw new System.Exception(string.Format("Docker inspect failed with status {0}", rc));

                bRunning = states.Contains("true");
            } catch (System.Exception ex) {
                Log(ex);
            }
            return bRunning;
        }

        // Checks if the docker image is present
        private bool ImageExists(string image) {
            Log2("Get docker:" + ContainerName + " image");
            bool bFound = false;
            try {
                var imageIds = new List<string>();

                string docker = "docker";
                // Each output line, such as "abc123 nginx nginx:latest", is split on spaces, so
                // the image matches by ID, bare repository or repository:tag.
                string args = "images --format \"{{.ID}} {{.Repository}} {{.Repository}}:{{.Tag}}\"";
                HostUtilities.OutputHandler outputProcessor = line => imageIds.AddRange(line.Split(' '));
                int rc = HostUtilities.RunExternal(docker, args, 30000, outputProcessor, null, null, null);
                if (rc != 0)
                    throw new System.Exception(string.Format("Docker images failed with status {0}", rc));

                // If the image includes a private registry name, detaching it from the image tag
                var images = image.Split('@');

                // drop the registry name for docker run command.
                var img = (images.Length > 1 ? images[1] : images[0]).Replace("\'", "");

                // The registry part and single quotes are removed before matching, so
                // "'reg@nginx:latest'" is looked up as "nginx:latest".
                bFound = imageIds.Contains(img);
            } catch (System.Exception ex) {
                Log(ex);
            }
            return bFound;
        }

        private void RegisterPort() {
            // Only the first published port is mapped, and only when it had no host address
            // (IPAddress.Any); ports bound to an explicit address get no mapping.
            if (dockerPorts.Count > 0 && dockerPorts[0].Item1.Address.Equals(IPAddress.Any))
                MapPort(true, dockerPorts[0].Item1.Port, ContainerName);
        }

        private void UnregisterPort() {
            if (dockerPorts.Count > 0 && dockerPorts[0].Item1.Address.Equals(IPAddress.Any))
                MapPort(false, dockerPorts[0].Item1.Port, ContainerName);
        }

        private void CreateVolumeDirectory(string VDirPath) {
            var path = VDirPath.Split('/');
            // Only absolute paths are handled: "/data/app".Split('/') gives "", "data", "app",
            // while a path without a leading '/' returns here.
            if (path.Length < 2 || path[0].Length > 0)
                return;
            string curDir = "";
            // Intermediate directories are created root-owned with mode 701, which gives the owner
            // full access and others traverse only. For /srv/vol/app these are /srv and /srv/vol;
            // existing ones are left as they are.
            for (int i = 1; i < path.Length - 1; i++) {
                var dir = path[i];

                curDir = string.Format("{0}/{1}", curDir, dir);
                if (!Directory.Exists(curDir)) {
                    Directory.CreateDirectory(curDir);
                    HostUtilities.SetOwner(curDir, 0, 0);
                    HostUtilities.SetMode(curDir, (int)(Convert.ToInt32("701", 8)));
                }

            }
            if (!Directory.Exists(VDirPath))
                Directory.CreateDirectory(VDirPath);

            var files = Directory.EnumerateFileSystemEntries(VDirPath);

            // Only an empty final directory becomes root-owned with mode 777; one that already has
            // content keeps its owner and mode.
            if (!files.Any()) {
                HostUtilities.SetOwner(VDirPath, 0, 0);
                HostUtilities.SetMode(VDirPath, (int)(Convert.ToInt32("777", 8)));
            }

        }

        private void PrepareVolumes() {
            // Duplicate paths are prepared once, and a failure on one volume is ignored so the
            // others and the container start still proceed.
            foreach (var line in dockerVolumes.Distinct()) {
                try {
                    CreateVolumeDirectory(line);
                    string chcon = "chcon";
                    // chcon -Rt applies the SELinux type svirt_sandbox_file_t recursively, which
                    // lets containers use the directory.
                    string args = string.Format("-Rt svirt_sandbox_file_t {0}", line.Replace("\'", ""));



                    ExecuteProcess(chcon, args, -1, null);
                } catch (System.Exception) { }
            }
        }

        /// <summary>
        /// Implements Configuration object function prescribed by Template Pattern in base class
        /// </summary>
        /// <param name="xmlApp"></param>
        private void UpdateImageConfig(XmlElement xmlApp) {
            // EditConfiguration callback used by SetDockerImage; localImage changes only when the
            // config edit actually runs it.
            base.UpdateConfig(xmlApp);
            xmlApp.SetAttribute("image", newImage);
            localImage = newImage;
        }

        #endregion
    }
}
