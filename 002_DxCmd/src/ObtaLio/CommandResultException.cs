using System;
using System.Collections.Generic;
using System.Linq;

namespace ObtaLio
{
    public class CommandResultException : Exception
    {
        private readonly DxComMessage result = null;

        public DxComMessage GetResult()
        {
            return result;
        }

        public CommandResultException(string format, params object[] args) : base(string.Format(format, args))
        {
            result = new DxComMessage(DxComMessageType.Response);
            result.Status = 1;
            result.Params.Add(string.Format(format, args));
            result.IsFinal = true;
        }

        public CommandResultException(int code, params string[] args) : base(args.Length != 0 ? args[0] : "CommandResultException")
        {
            result = new DxComMessage(DxComMessageType.Response);
            result.Status = code;
            result.Params.AddRange(args);
            result.IsFinal = true;
        }

        public CommandResultException(DxComMessage response) : base(response.Params.Count > 0 ? response.Params[0] : "CommandResultException")
        {
            result = response;
        }

        protected CommandResultException(Dictionary<string, DxComMessage> results, string message = null)
        {
            Dictionary<string, List<string>> failures = new Dictionary<string, List<string>>();
            
            int failedCount = 0;

            foreach (KeyValuePair<string, DxComMessage> entry in results)
            {
                DxComMessage memberResult = entry.Value;

                if (memberResult != null && memberResult.Status != 0 && memberResult.Params.Count > 0)
                {
                    List<string> members;

                    if (!failures.TryGetValue(memberResult.Params[0], out members))
                    {
                        members = new List<string>();
                        failures.Add(memberResult.Params[0], members);
                    }

                    members.Add(entry.Key);
                    failedCount++;
                }
            }

            if (failures.Count > 0)
            {
                KeyValuePair<string, List<string>> mostCommon;

                mostCommon = default(KeyValuePair<string, List<string>>);

                string text;

                if (failures.Count == 1) mostCommon = failures.First();
                else
                {
                    foreach (KeyValuePair<string, List<string>> candidate in failures)
                        if (mostCommon.Value == null || candidate.Value.Count > mostCommon.Value.Count) mostCommon = candidate;
                }

                text = mostCommon.Key;

                if (mostCommon.Value.Count < results.Count) text = string.Format("{0}: {1}", string.Join(", ", mostCommon.Value), text);

                if (failures.Count > 1 && failedCount < results.Count) text = string.Format("Failed on {0}/{1} members: {2}", failedCount, results.Count, text);

                if (!string.IsNullOrEmpty(message)) message = string.Format("{0}: {1}", message, text);
                else message = text;
            }

            if (string.IsNullOrEmpty(message)) message = "Command failed";

            result = new DxComMessage(DxComMessageType.Response);
            result.Status = 1;
            result.Params.Add(message);
            result.IsFinal = true;
        }
    }
}
