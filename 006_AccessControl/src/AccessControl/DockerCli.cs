/*
 * Runs the docker command-line tool through HostUtilities.Execute and turns each output line, as
 * it arrives in a callback, into results: image records, a container name-to-ID map, or inspect
 * text with secret values masked. Each public method builds an argument string, collects lines,
 * and throws after the run if the exit status is nonzero. Only InspectContainer uses MaskSecrets,
 * which looks for the keys in SecretVariables.
 */
namespace AccessControl {
    using System;
    using System.Collections.Generic;
    using System.Linq;
    using System.Text.RegularExpressions;

    /// <summary>Docker-CE - Container Engine Community Edition.</summary>
    /// <remarks><see href="https://github.com/moby/moby/blob/master/docs/reference/commandline/cli.md"/>.</remarks>
    internal class DockerCli {
        /// <summary>hide sa password</summary>
        private static string[] SecretVariables = new[] {
            "SA_PASSWORD",
            "MYSQL_ROOT_PASSWORD",
            "POSTGRES_PASSWORD"
        };

        /// <summary>
        /// Program name passed to every Execute call; the command strings below are its arguments.
        /// </summary>
        private const string DockerExecutable = "docker";

        /// <summary>Gets Docker images.</summary>
        /// <returns><see cref="IEnumerable{T}"/> of <see cref="DockerCli.DockerImage"/>.</returns>
        public static IEnumerable<DockerCli.DockerImage> ListImages() {
            List<DockerCli.DockerImage> lines = new List<DockerCli.DockerImage>();

            // The four '|'-separated fields come in the order the lambda reads them: subs[0]
            // repository, subs[1] ID, subs[2] creation time, subs[3] tag.
            string command = @"images --no-trunc --format ""{{.Repository}}|{{.ID}}|{{.CreatedAt}}|{{.Tag}}""";
            int status = HostUtilities.Execute(DockerExecutable, command, 30000,
                line => {
                    // The limit of 4 keeps any further '|' inside the tag field.
                    string[] subs = line.Split(new[] {'|'}, 4);

                    DateTime created_at;
                    string sd = subs[2];
                    // Drops the word after the last space so only date, time and offset reach the
                    // exact parse; in "zz00" an offset such as +0200 reads as hours +02 then a
                    // literal 00.
                    int i = sd.LastIndexOf(' ');
                    if (i > 0) {
                        sd = sd.Substring(0, i);
                    }

                    // Lines whose time fails to parse are skipped without error.
                    if (DateTime.TryParseExact(
                            sd, "yyyy-MM-dd HH:mm:ss zz00", null,
                            System.Globalization.DateTimeStyles.None, out created_at)) {
                        DockerCli.DockerImage image = new DockerCli.DockerImage();
                        image.Repository = subs[0];

                        image.Tag = subs[3];
                        image.Id = subs[1];
                        image.CreatedAt = created_at;
                        lines.Add(image);
                    }
                });
            // Status is checked only after all lines are collected; on failure the partial list is
            // discarded.
            if (0 != status) {
                throw new Exception($"Docker images failed with status {status}");
            }

            return lines;
        }

        /// <summary>Gets Docker running containers.</summary>
        /// <returns><see cref="Dictionary{TKey, TValue}"/> of container NAME to ID.</returns>
        public static Dictionary<string, string> ListContainers() {
            Dictionary<string, string> dict = new Dictionary<string, string>();
            string command = @"ps --no-trunc --format ""{{.ID}} {{.Names}}""";
            int status = HostUtilities.Execute(DockerExecutable, command, 30000,
                line => {
                    // The limit of 2 keeps the whole remainder of the line as the name, spaces
                    // included.
                    string[] subs = line.Split(new[] {' '}, 2);
                    // If a name repeats, the first ID seen is kept.
                    if (!dict.ContainsKey(subs[1])) {
                        dict.Add(subs[1], subs[0]);
                    }
                });
            if (0 != status) throw new Exception($"Docker images failed with status {status}");
            return dict;
        }

        /// <summary>Use the docker inspect command to get information about the container configuration.</summary>
        /// <see href="https://docs.docker.com/engine/reference/commandline/inspect/" />
        /// <param name="containerId">container ID or name.</param>
        /// <returns>The inspect output with secrets masked.</returns>
        public static string InspectContainer(string containerId) {
            // Only letters, digits, '_', '.' and '-' pass, and the empty string also matches.
            if (!Regex.IsMatch(containerId, "^[A-Za-z0-9_.-]*$")) {
                throw new ArgumentException("Invalid container id.", nameof(containerId));
            }

            string command = $"inspect {containerId.ToUpper()}";
            List<string> lines = new List<string>();
            int status = HostUtilities.Execute(
                DockerExecutable,
                command,
                30000,
                line => { lines.Add(MaskSecrets(line)); });
            if (0 != status) throw new Exception($"Docker inspect failed with status {status}");
            // Masked lines are rejoined with the platform newline.
            return string.Join(System.Environment.NewLine, lines);
        }

        /// <summary>Hide password.</summary>
        /// <param name="line">some string.</param>
        /// <returns>The line with the password value masked.</returns>
        private static string MaskSecrets(string line) {
            string s = line;
            // A line with a key but no '=' makes parts[1] throw; the catch returns that line
            // unchanged.
            try {
                // Case-sensitive substring test; everything after the first '=' is replaced, e.g.
                // "SA_PASSWORD=abc", becomes "SA_PASSWORD=******", dropping the trailing comma.
                if (SecretVariables.Any(key => line.Contains(key))) {
                    var parts = line.Split(new[] {'='}, 2);
                    parts[1] = "******\"";
                    s = string.Join('=', parts);
                }
            } catch (Exception) {
                // ignored
            }

            return s;
        }

        /// <summary>Docker image attributes.</summary>
        public class DockerImage {
            /// <summary>Full image name or alias.</summary>
            public string Repository;

            /// <summary>
            /// Taken from the fourth field, after any other '|' characters.
            /// </summary>
            public string Tag;

            /// <summary>Image id.</summary>
            public string Id;

            /// <summary>Physically created.</summary>
            public DateTime CreatedAt;
        }
    }
}
