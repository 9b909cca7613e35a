/*
 * Runs a dialog that gathers settings for a new Docker container on the host named by VHostName
 * and sends them to the server as an add-docker command. On startup it fills the default container
 * ports, requests the host's image list, and builds the OS-dependent data paths. The radio
 * handlers change the type or OS and recompute the container port and data path from those tables.
 * AddDockerCmd validates the form, turns it into an ordered list of name/value parameters,
 * encrypts password settings, sends the request and closes the dialog on success.
 */
using ObtaLio;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Xml.Schema;

namespace DxWebAdmin.Shared
{
    public partial class DlgAddDocker : ComponentBase
    {
        /// <summary>
        /// One user-entered extra parameter row; AddDockerCmd copies its name, value and encrypt
        /// flag unchanged into a ParamInfo, after the generated parameters.
        /// </summary>
        internal class dataelement
        {
            [Obfuscation(Feature = "renaming", Exclude = true)]
            public int Id { get; set; }
            [Obfuscation(Feature = "renaming", Exclude = true)]
            public string value { get; set; }
            [Obfuscation(Feature = "renaming", Exclude = true)]
            public string name { get; set; }
            [Obfuscation(Feature = "renaming", Exclude = true)]
            public Boolean encrypt { get; set; }
        }

        [Obfuscation(Feature = "renaming", Exclude = true)]
        [Parameter] public string VHostName { get; set; }

        /// <summary>
        /// Selected container type, compared as a plain string against the keys of _ports and
        /// _hostpaths; the default "Custom" skips the port, password and EULA requirements.
        /// </summary>
        private string dockerType = "Custom";
        /// <summary>
        /// Either "Linux" or another value treated as Windows by OSChanged; it is sent lowercased
        /// as the -os parameter.
        /// </summary>
        private string OsType = "Linux";
        private string DockerName = "";
        private string DockerImage = "";
        private string HostPort = "";
        private string HostContainerPort = "";
        private string DataPath = "";
        private string DataContainerPath = "";
        private string Password = "";
        /// <summary>
        /// Starts hidden; OpenImage flips it on each call.
        /// </summary>
        private Boolean HideImages = true;
        private Boolean AcceptEULA = false;

        /// <summary>
        /// Default container port per type, filled once in OnInitialized; "Custom" maps to 0.
        /// </summary>
        private Dictionary<string, int> _ports = new Dictionary<string, int>();
        private Dictionary<string, string> _passwordlabels = new Dictionary<string, string>();
        /// <summary>
        /// Default in-container data path per type for the current OS; OSChanged rebuilds it, and
        /// on Windows it has no "Postgress" entry.
        /// </summary>
        private Dictionary<string, string> _hostpaths = new Dictionary<string, string>();
        private List<dataelement> datamodel = new List<dataelement>();
        private GridData Contents = new GridData();
        private GridData SubContents = new GridData();
        private GridData ContentsImage = new GridData();
        private GridData SubContentsImage = new GridData();
        private Dictionary<string, DIClass> DockerImages = new Dictionary<string, DIClass>();
        private DIClass selectedDocker; // the image picked from the list, run by its ID; a typed image is run by name

        /// <summary>
        /// Set for the whole of AddDockerCmd and cleared in its finally block, so it also resets on
        /// every early validation return.
        /// </summary>
        private Boolean dockerActive = false;

        private dataelement selectedelement;
        private GridRow SelectedRow;
        private GridRow SelectedRowImage;

        /// <summary>
        /// _ports is filled before OSChanged runs, and GetDockerImages is not awaited, so the image
        /// list arrives after initialization has finished.
        /// </summary>
        protected override void OnInitialized()
        {
            base.OnInitialized();
            _ports.Clear();
            _ports.Add("MSSQL", 1433);
            _ports.Add("MySQL", 3306);
            _ports.Add("MongoDB", 27017);
            _ports.Add("Postgress", 5432);
            _ports.Add("Custom", 0);
            GetDockerImages();
            OSChanged();
        }

        /// <summary>
        /// Get all the docker images for Dropdown
        /// </summary>
        private async void GetDockerImages()
        {
            DIClass di;
            try
            {
                DockerImages.Clear();
                DxComMessage request = new DxComMessage();
                request.Action = "vhost-get-docker-images";
                request.Params.Add(VHostName);
                DxComMessage response = await App.Serv.ExecuteCommandAsync(request);
                if (response.Status == RPCCode.OK)
                {
                    System.Xml.XmlDocument XmlDoc = new System.Xml.XmlDocument();
                    XmlDoc.LoadXml(response.Params[0]);
                    foreach (System.Xml.XmlElement node in XmlDoc.DocumentElement.GetElementsByTagName("docker"))
                    {
                        di = new DIClass();
                        // Keeps the 12 characters starting at index 7; an id shorter than 19
                        // characters throws, which the catch below logs, leaving only the images
                        // read before it.
                        di.ID = node.GetAttribute("id").Substring(7, 12);
                        di.Name = node.GetAttribute("name");
                        di.Tag = node.GetAttribute("tag");
                        di.Created = node.GetAttribute("created");
                        // The key joins ID, name and tag, e.g. ID plus " nginx:latest"; a repeated
                        // key overwrites the earlier entry instead of throwing.
                        DockerImages[di.ID + " " + di.Name + ":" + di.Tag] = di;
                    }
                }
            }
            catch (Exception ex)
            {
                App.WriteError(ex);
            }
        }
        /// <summary>
        /// Process and add a Docker
        /// </summary>
        private async void AddDockerCmd()
        {
            // Set before validation so the busy state also covers the alert paths; the finally
            // block clears it.
            dockerActive = true;
            try
            {
                if (DockerName == "")
                {
                    App.ShowAlert("Docker Name cannot be empty.");
                    return;
                }
                if (DockerImage == "")
                {
                    App.ShowAlert("Docker Image cannot be empty.");
                    return;
                }
                // Only the Custom type may omit the host port, because it is the only type for
                // which no -p parameter is built.
                if (String.IsNullOrEmpty(HostPort) && !dockerType.Equals("Custom"))
                {
                    App.ShowAlert("Host Port cannot be empty.");
                    return;
                }
                if (dockerType == "MSSQL" || dockerType == "MySQL" || dockerType == "Postgress")
                {
                    // The empty check is kept alongside the regex; an empty string fails the regex
                    // anyway because it needs at least 8 characters.
                    if (Password.Equals("") || (!PasswordStrengthCheck(Password)))
                    {
                        App.ShowAlert("Password must meet complexity requirement: at least 8 characters, uppercase, lowercase, alphanumerical and/or non-alphanumerical.");
                        return;
                    }
                }

                // The EULA box is required only for MSSQL; the check after this keeps the
                // ACCEPT_EULA parameter guarded as well.
                if (dockerType == "MSSQL" && !AcceptEULA)
                {
                    App.ShowAlert("Accept EULA should be checked to continue.");
                    return;
                }
                try
                {
                    // Parameters are appended in a fixed order: environment settings, -p, -h, -v,
                    // the user's extra rows, -image, and finally -os.
                    DockerInfo di = new DockerInfo();
                    di.DockerName = DockerName;
                    di.VhostName = VHostName;
                    List<ParamInfo> paras = new List<ParamInfo>();

                    if (dockerType == "MSSQL")
                    {
                        if (AcceptEULA)
                        {
                            paras.Add(new ParamInfo
                            {
                                name = "-e",
                                value = "ACCEPT_EULA=Y",
                                encrypted = false
                            });
                        }

                        // Password settings are encrypted through App.Encrypt before being placed
                        // in the list and flagged encrypted = true; ACCEPT_EULA stays plain.
                        paras.Add(new ParamInfo
                        {
                            name = "-e",
                            value = await App.Encrypt(String.Format("SA_PASSWORD={0}", Password)),
                            encrypted = true
                        });
                    }
                    else if (dockerType == "MySQL")
                    {
                        paras.Add(new ParamInfo
                        {
                            name = "-e",
                            value = await App.Encrypt(String.Format("MYSQL_ROOT_PASSWORD={0}", Password)),
                            encrypted = true
                        });
                    }
                    else if (dockerType == "Postgress")
                    {
                        paras.Add(new ParamInfo
                        {
                            name = "-e",
                            value = await App.Encrypt(String.Format("POSTGRES_PASSWORD={0}", Password)),
                            encrypted = true
                        });
                    }

                    if (dockerType != "Custom")
                    {
                        // Maps host to container port, e.g. HostPort "14330" with
                        // HostContainerPort "1433" gives "14330:1433".
                        paras.Add(new ParamInfo
                        {
                            name = "-p",
                            value = String.Format("{0}:{1}", HostPort, HostContainerPort),
                            encrypted = false
                        });
                    }

                    paras.Add(new ParamInfo
                    {
                        name = "-h",
                        value = VHostName,
                        encrypted = false
                    });
                    // The volume is added only when a host data path is given; the mapping depends
                    // on whether the type has a known container path for the current OS.
                    if (!String.IsNullOrEmpty(DataPath))
                    {
                        if (_hostpaths.ContainsKey(dockerType))
                        {
                            // A known type uses the default container path, e.g. DataPath
                            // "/srv/db" for MySQL on Linux gives "/srv/db:/var/lib/mysql".
                            paras.Add(new ParamInfo
                            {
                                name = "-v",
                                value = String.Format("{0}:{1}", DataPath, _hostpaths[dockerType]),
                                encrypted = false
                            });
                        }
                        else if (OsType == "Linux")
                        {
                            // On Linux only Custom reaches here, since every other type has a
                            // _hostpaths entry, and the host path is sent without a container
                            // part.
                            paras.Add(new ParamInfo
                            {
                                name = "-v",
                                value = DataPath,
                                encrypted = false
                            });
                        }
                        else
                        {
                            // Windows types without a _hostpaths entry (Custom and Postgress) pair
                            // the host path with whatever DataContainerPath holds.
                            paras.Add(new ParamInfo
                            {
                                name = "-v",
                                value = String.Format("{0}:{1}", DataPath, DataContainerPath),
                                encrypted = false
                            });
                        }
                    }
                    // Extra rows go after the generated parameters, so they appear later in the
                    // list than -p, -h and -v.
                    foreach (var data in datamodel)
                    {
                        paras.Add(new ParamInfo
                        {
                            name = data.name,
                            value = data.value,
                            encrypted = data.encrypt
                        });
                    }

                    if (selectedDocker!=null)
                    {
                        // Use Image@ID
                        // https://docs.docker.com/engine/reference/commandline/run/
                        // the docker run command first creates a writeable container layer 
                        // over the specified image, and then starts it using the specified command. 
                        // That is, docker run is equivalent to the API /containers/create then /containers/(id)/start
                        paras.Add(new ParamInfo
                        {
                            name = "-image",
                            value = String.Format("{0}@{1}", DockerImage, selectedDocker.ID),
                            encrypted = false
                        });

                    }
                    else
                    {
                        paras.Add(new ParamInfo
                        {
                            name = "-image",
                            value = DockerImage,
                            encrypted = false
                        });
                    }

                    // Lowercased so the default "Linux" is sent as "linux".
                    paras.Add(new ParamInfo
                    {
                        name = "-os",
                        value = OsType.ToLower(),
                        encrypted = false
                    });
                    di.ParamInfos = paras;
                    var request = new DxComMessage();
                    request.Action = "add-docker";
                    // The request carries the host name and container name first, then the entries
                    // of di.Params when there are any.
                    request.Params.Add(di.VhostName);
                    request.Params.Add(di.DockerName);
                    if (di.Params.Count > 0)
                    {
                        request.Params.AddRange(di.Params);
                    }
                    DxComMessage response = await App.Serv.ExecuteCommandAsync(request);
                    // On failure the dialog stays open with its values so the user can retry.
                    if (response.Status != RPCCode.OK)
                    {
                        App.ShowAlert("Failed to add docker.");
                        return;
                    }
                    HideModal();
                }
                catch (Exception ex)
                {
                    // An exception while building or sending is logged and the dialog stays open;
                    // the outer handler covers the validation part.
                    App.WriteError(ex);
                }
            }
            catch (Exception ex)
            {
                App.WriteError(ex);
            }
            finally
            {
                dockerActive = false;
            }
        }

        /// <summary>
        /// Checks password strength
        /// Must contain at least 8 characters and contain 3 of the following: upper case (A-Z), lower case (a-z), number (0-9) and special character (e.g. !@#$%^&*)
        /// </summary>
        /// <param name="test"></param>
        /// <returns></returns>
        public static bool PasswordStrengthCheck(string test)
        {
            try
            {
                // Requires at least 8 characters of any kind and at least three of lowercase,
                // uppercase, digit and non-word character; "Abcdefg1" passes with three classes,
                // "abcdefg1" fails with two, and an underscore does not count as a non-word
                // character.
                return System.Text.RegularExpressions.Regex.IsMatch(test, @"^(((?=.*[a-z])(?=.*[A-Z])(?=.*[\d]))|((?=.*[a-z])(?=.*[A-Z])(?=.*[\W]))|((?=.*[a-z])(?=.*[\d])(?=.*[\W]))|((?=.*[A-Z])(?=.*[\d])(?=.*[\W]))).{8,}$");
            }
            catch (Exception ex)
            {
                // A null input makes IsMatch throw, so it is logged and reported as a weak
                // password.
                App.WriteError(ex);
                return false;
            }
        }
        private void HideModal()
        {
            // The dialog is removed by passing its own runtime type.
            App.RemoveComponent(this.GetType());
        }
        internal void DockerTypeRadio(ChangeEventArgs args)
        {
            // args.Value must be non-null, since ToString is called on it directly.
            dockerType = args.Value.ToString();
            DockerTypeChanged();
        }

        /// <summary>
        /// Leaves HostPort untouched and resets only the container-side values; e.g. MySQL on Linux
        /// gives HostContainerPort "3306" and DataContainerPath "/var/lib/mysql", and Custom gives
        /// "0" and "".
        /// </summary>
        internal void DockerTypeChanged()
        {
            DataContainerPath = "";
            // A value not in _ports leaves the previous HostContainerPort in place.
            if (_ports.ContainsKey(dockerType))
            {
                HostContainerPort = _ports[dockerType].ToString();
            }
            if (_hostpaths.ContainsKey(dockerType))
            {
                DataContainerPath = _hostpaths[dockerType];
            }
            StateHasChanged();
        }
        internal void OSRadio(ChangeEventArgs args)
        {
            OsType = args.Value.ToString();
            OSChanged();
        }

        /// <summary>
        /// Rebuilds the path table first, then reapplies the current type, so switching OS while
        /// MongoDB is selected moves DataContainerPath from "/data/db" to @"C:\data\db";
        /// HostContainerPort is not changed.
        /// </summary>
        internal void OSChanged()
        {
            _hostpaths.Clear();
            DataContainerPath = "";
            // The comparison is exact and case-sensitive, so any value other than "Linux" gets the
            // Windows paths.
            if (OsType.Equals("Linux"))
            {
                _hostpaths.Add("MSSQL", "/var/opt/mssql");
                _hostpaths.Add("MySQL", "/var/lib/mysql");
                _hostpaths.Add("MongoDB", "/data/db");
                _hostpaths.Add("Postgress", "/var/lib/postgresql/data");
            }
            else
            {
                _hostpaths.Add("MSSQL", @"C:\temp");
                _hostpaths.Add("MongoDB", @"C:\data\db");
                _hostpaths.Add("MySQL", @"C:\mysql\data");
            }
            if (_hostpaths.ContainsKey(dockerType))
            {
                DataContainerPath = _hostpaths[dockerType];
            }
            StateHasChanged();
        }

        internal void OpenImage()
        {
            // Each call flips the flag and requests a re-render so the image section shows or
            // hides.
            HideImages = !HideImages;
            StateHasChanged();
        }
        private void OnRowRemoved(dataelement model)
        {
            try
            {
                // dataelement does not override Equals, so the match is by reference and only that
                // exact row object is removed.
                if (datamodel.Contains(model))
                    datamodel.Remove(model);
            }
            catch (Exception ex)
            {
                App.WriteError(ex, "Error in OnRowRemoved DlgAddDocker");
            }
        }
        /// <summary>
        /// One image from the host's list: the 12-character ID cut in GetDockerImages and the name,
        /// tag and created attributes as read from the response.
        /// </summary>
        public class DIClass
        {
            [Obfuscation(Feature = "renaming", Exclude = true)]
            public string ID = "";
            [Obfuscation(Feature = "renaming", Exclude = true)]
            public string Name = "";
            [Obfuscation(Feature = "renaming", Exclude = true)]
            public string Tag = "";
            [Obfuscation(Feature = "renaming", Exclude = true)]
            public string Created = "";
        }
    }
}
