/*
 * Holds the state of one dashboard tile that shows a single performance metric for a named node,
 * and sizes and persists that tile. init sets the title and total for the metric type and
 * subscribes UpdatePerfMetrics to the server connection's performance event. Close resets the
 * display fields and unsubscribes, so each init needs a matching Close. Each event builds a node
 * key from the message, and when it matches NodeName the tile copies the current, low and high
 * values from App.ServerConn.Perfs, then derives a percentage and a green, orange or red color.
 * ParseData and GetDataString convert the tile's server, node, size label and metric type to and
 * from a pipe-separated string.
 */
using System;
using DxWebAdmin;
using System.Drawing;

namespace ObtaLio
{
    public class DashDetails
    {
        /// <summary>
        /// This is the pixel spacing that GetDashboardSize adds between grid units. It is static,
        /// so changing it affects every tile.
        /// </summary>
        public static int padding = 10;
        /// <summary>
        /// The size labels are listed in width order, and a label's index plus one gives its width
        /// in 200-pixel units.
        /// </summary>
        public static readonly string[] NodeTypes = new string[] { "Small (1x1)", "Regular (2x1)", "Large (3x1)", "Xlarge (4x1)" };
        public string _NodeName;
        public string _ServerName;
        public string _NodeType;
        public NodeInfoType _type;
        public Size _size;
        public int nPercent;
        public double fCurrent;
        public double fHigh;
        public double fLow;

        public string Title = "";
        public string Total = "";
        public string Current = "";
        public string Low = "";
        public string High = "";
        public Color PropColor = Color.Green;
        public double fTotal = 100;

        public DashDetails()
        {
            _NodeName = "";
            _ServerName = "";
            _NodeType = "";
            _type = NodeInfoType.undefined;
        }

        public void Close()
        {
            _NodeName = "";
            Title = "";
            Total = "";
            Current = "";
            Low = "";
            High = "";
            nPercent = 0;
            PropColor = Color.Green;
            App.ServerConn.RaiseOnUpdateMainPerf -= UpdatePerfMetrics;
        }

        public void init()
        {
            switch (_type)
            {
                case NodeInfoType.PercentageD:
                    Title = "Processor [%]";
                    break;
                case NodeInfoType.MemoryD:
                    Title = "Memory Usage [MB]";
                    break;
                case NodeInfoType.IOD:
                    Title = "Disk I/O [KB/s]";
                    break;
                case NodeInfoType.NetworkD:
                    Title = "Network [KB/s]";
                    break;
            }
            // Each call adds one more subscription, and Close removes only one.
            App.ServerConn.RaiseOnUpdateMainPerf += UpdatePerfMetrics;
            // Only the processor metric has a fixed total. Memory takes its total from later
            // updates.
            if (_type == NodeInfoType.PercentageD)
                Total = "100";
            else
                Total = "N/A";
        }

        internal void UpdatePerfMetrics(DxAdminConnection srv, DxComMessage xmsg, string perf)
        {
            string null_str = string.Empty;
            string key;
            string sTotal = null_str;
            sTotal = null_str;
            try
            {
                /*          0 as SERVER
                            1 as NODE_TYPE
                            2 as NODE_NAME
                            3 as CURRENT
                            4 as LOW
                            5 as HIGH
                            6 as SERVER_ID
                            7 as VHOST_ID
                            8 as NODE_ID 
                            [9] as TOTAL_MEMORY */
                string sNodeType = xmsg.Params[1];
                // The positions follow the layout listed above. If there are too few parameters,
                // the exception goes to the outer catch, which only logs it.
                string sNodeName = xmsg.Params[2];
                string sCurValue = xmsg.Params[3];
                string sLow = xmsg.Params[4];
                string sHigh = xmsg.Params[5];
                string sServer = xmsg.Params[0];
                string serverId = xmsg.Params[6];
                string vhostId = xmsg.Params[7];
                string sNodeId = xmsg.Params[8];

                // For a SYS node the total is the message's last parameter; otherwise the
                // connection supplies it for the server.
                if (sNodeName == "SYS")
                    sTotal = xmsg.Params[xmsg.Params.Count - 1];
                else
                    sTotal = App.ServerConn.GetNodeTotalMemory(sServer);
                // Names are rewritten into the same form as NodeName. SYS uses the server name,
                // and SQL and SVC get ActiveNode and a backslash as a prefix, so type SQL with
                // node db1 under ActiveNode srv1 gives the key SQL:srv1\db1.
                if (sNodeType == "SYS")
                    sNodeName = sServer;
                if (sNodeType == "SQL")
                    sNodeName = this.ActiveNode + "\\" + sNodeName;
                if (sNodeType == "SVC")
                    sNodeName = this.ActiveNode + "\\" + sNodeName;
                key = sNodeType + ":" + sNodeName;

                // Events for other nodes are ignored, so each tile updates only for its own node.
                if (sNodeName == NodeName)
                {
                    PerfInfo info = App.ServerConn.Perfs[key];
                    switch (_type)
                    {
                        case NodeInfoType.MemoryD:
                            Total = sTotal;
                            // An empty total falls back to 100. A non-numeric total throws and is
                            // logged by the outer catch, and fields already set by this update
                            // keep their new values.
                            fTotal = string.IsNullOrEmpty(Total) ? 100 : Convert.ToDouble(Total);
                            Current = info.Memory.ToString();
                            Low = info.MemoryLow.ToString();
                            High = info.MemoryHigh.ToString();
                            fCurrent = info.Memory;
                            fLow = info.MemoryLow;
                            fHigh = info.MemoryHigh;
                            nPercent = (string.IsNullOrEmpty(Total) || fTotal == 0) ? 0 : Convert.ToInt32(fCurrent / fTotal * 100);
                            break;
                        case NodeInfoType.IOD:
                            Total = "N/A";
                            fTotal = 100;
                            Current = info.IO.ToString();
                            Low = info.IoLow.ToString();
                            High = info.IoHigh.ToString();
                            fCurrent = info.IO;
                            fLow = info.IoLow;
                            fHigh = info.IoHigh;
                            break;
                        case NodeInfoType.PercentageD:
                            Total = "100";
                            fTotal = 100;
                            Current = info.CPU.ToString();
                            Low = info.CpuLow.ToString();
                            High = info.CpuHigh.ToString();
                            fCurrent = info.CPU;
                            fLow = info.CpuLow;
                            fHigh = info.CpuHigh;
                            break;
                        case NodeInfoType.NetworkD:
                            Total = "N/A";
                            fTotal = 100;
                            Current = info.Network.ToString();
                            fCurrent = info.Network;
                            Low = info.NetworkLow.ToString();
                            fLow = info.NetworkLow;
                            High = info.NetworkHigh.ToString();
                            fHigh = info.NetworkHigh;
                            break;
                        default:
                            break;
                    }
                    try
                    {
                        // Metrics without a fixed total are scaled against their recorded high.
                        // For example, current 45 with high 60 gives 75 percent, which is orange.
                        // A zero or empty high gives 0.
                        if (Total.Equals("N/A"))
                        {
                            nPercent = (string.IsNullOrEmpty(High) || fHigh == 0) ? 0 : Convert.ToInt32(fCurrent / fHigh * 100);
                            // Values below 30 are green, values above 80 are red, and 30 through
                            // 80 are orange.
                            if (nPercent < 30)
                                PropColor = Color.Green;
                            else if (nPercent > 80)
                                PropColor = Color.Red;
                            else
                                PropColor = Color.Orange;
                        }
                        else
                        {
                            // Example: memory 2048 of total 8192 gives 25, shown green.
                            // Convert.ToInt32 rounds to the nearest whole number, with ties going
                            // to even.
                            nPercent = (string.IsNullOrEmpty(Total) || fTotal == 0) ? 0 : Convert.ToInt32(fCurrent / fTotal * 100);
                            if (nPercent < 30)
                                PropColor = Color.Green;
                            else if (nPercent > 80)
                                PropColor = Color.Red;
                            else
                                PropColor = Color.Orange;
                        }
                    }
                    catch (Exception ex)
                    {
                        // On a conversion failure the percentage is reset to 0, while the color
                        // keeps its earlier value.
                        App.WriteError(ex);
                        nPercent = 0;
                    }
                }
            }
            catch (Exception ex)
            {
                App.WriteError(ex);
            }
        }

        #region accessors
        public string NodeName
        {
            get { return _NodeName; }
            set { _NodeName = value; }
        }

        public string ServerName
        {
            get { return _ServerName; }
            set { _ServerName = value; }
        }

        public string NodeType
        {
            get { return _NodeType; }
            set
            {
                // The alternative window labels map to the matching NodeTypes entry; any other
                // text is stored as given.
                switch (value)
                {
                    case "Standard Window (1x1)":
                        _NodeType = NodeTypes[0];
                        break;
                    case "Modest Window (2x1)":
                        _NodeType = NodeTypes[1];
                        break;
                    case "Medium Window (3x1)":
                        _NodeType = NodeTypes[2];
                        break;
                    case "Large Window (4x1)":
                        _NodeType = NodeTypes[3];
                        break;
                    default:
                        _NodeType = value;
                        break;
                }
                // Every set recomputes the tile size, so DashboardSize always follows NodeType.
                _size = GetDashboardSize(_NodeType);
            }
        }

        public string VhostName { get; set; }
        public string ActiveNode { get; set; }

        public Size DashboardSize
        {
            get { return _size; }
        }

        public NodeInfoType type
        {
            get { return _type; }
            set { _type = value; }
        }
        #endregion

        public void ParseData(string parseString)
        {
            // Expects server|node|size label|metric number, for example srv1|SYS|Regular (2x1)|1.
            // Fewer than four fields or a non-integer number throws to the caller.
            string[] splitstring = parseString.Split('|');
            int i = 0;
            _ServerName = splitstring[i++];
            _NodeName = splitstring[i++];
            // Assigning through the property maps the label and updates the size.
            NodeType = splitstring[i++];
            int val = Convert.ToInt32(splitstring[i++]);
            // The cast does no range check, so any integer is accepted as a NodeInfoType.
            _type = (NodeInfoType)val;
        }

        public string GetDataString()
        {
            int val = (int)_type;
            return string.Format("{0}|{1}|{2}|{3}", _ServerName, _NodeName, _NodeType, val);
        }

        public static Size GetDashboardSize(string nodeType)
        {
            int x_size = 200;
            // IndexOf returns -1 for an unknown label, which makes index 0, so the special names
            // below are tried instead.
            int index = Array.IndexOf(NodeTypes, nodeType) + 1;
            if (index > 0)
            {
                x_size = index * x_size;
            }
            else
            {
                switch (nodeType)
                {
                    case "Volume":
                        x_size = 2 * x_size;
                        break;
                    case "Perfs":
                        return new Size(4 * padding + 600, 300);
                }
            }
            // Adds padding for each 100 pixels of width beyond 200. Regular (2x1) gives 400 + 2 *
            // 10 = 420 by 150, Small gives 200, and Perfs is fixed at 640 by 300.
            return new Size(x_size + (x_size / 100 - 2) * padding, 150);
        }
    }
}
