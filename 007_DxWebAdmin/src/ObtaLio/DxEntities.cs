// The web admin's records of cluster objects, filled by DxCluster from the node's XML answers.
using System;
using System.Collections.Generic;

namespace ObtaLio
{
    public class DxEntity
    {
        public string Name, Description, ID, IPadders, OS, Port, VHostName, Version;
        public DxStatus Status;
        public DxType Type;
        public bool AppCoord, ClusterCoord, StorCoord;
        public List<string> Mounts = new List<string>(), Volumes = new List<string>();
        public object Tag;
    }

    public class DxVhost : DxEntity
    {
        public Dictionary<string, DxAG> AGS = new Dictionary<string, DxAG>();
        public Dictionary<string, DxEntity> Diskgroups = new Dictionary<string, DxEntity>(), Docker = new Dictionary<string, DxEntity>(),
            FileShares = new Dictionary<string, DxEntity>(), Instances = new Dictionary<string, DxEntity>(), Services = new Dictionary<string, DxEntity>(),
            vHostNodes = new Dictionary<string, DxEntity>(), vTunnels = new Dictionary<string, DxEntity>();
        public bool autoFailback;
        public string ilbport;
        public int priority;
    }

    public class DxAG : DxEntity
    {
        public List<string> AgsParams = new List<string>();
        public string ilbport;
        public bool Tunnel;
    }

    public class DxDCK : DxEntity { public string DockerImage; }

    public class DxFileShare : DxEntity { public string Path; }

    public class DxDisk : DxEntity { }

    public class DxTun : DxEntity { public string GroupName, DestinationAddress, DestinationGateway, OriginAddress; }

    public class DxSourceFilter : DxEntity { public AddressFilter Filter; }

    public class DxClient
    {
        public string Name, Description, Password, SessionCount;
        public List<string> Groups = new List<string>(), Tunnels = new List<string>();
    }

    public class DxClientGroup
    {
        public string Name, Description;
        public List<string> Members = new List<string>(), Tunnels = new List<string>();
    }

    public class DxCred
    {
        public string Name, Description, Login, Password, CredType;
        public byte[] Krbtgt;
    }

    public class DxNameIP { }

    public class FindResult
    {
        public string name, Vhost;
        public DxCluster server;
        public DxEntity node;
    }

    public class InstanceInfo
    {
        public string vhost, instancename, tcpport, datapath, logpath, description, login, password;
        public bool overwritetarget;
    }

    public class allocData
    {
        public string Processor, ProcessorEmail, ProcessorScript, ProcessorID, Memory, MemoryEmail, MemoryScript, MemoryID,
            Disk, DiskEmail, DiskScript, DiskID, Network, NetworkEmail, NetworkScript, NetworkID, TotalMemory, Type;
        public allocData ShallowCopy() { return (allocData)MemberwiseClone(); }
    }

    public class PolicyGrid
    {
        public string Countername, Description, Email, Objectname, Script, Threshold;
        public int Priority;
        public bool Enabled;
    }

    public class PolicyInfo { }

    public class PerfInfo
    {
        public double CPU, CpuLow, CpuHigh, IO, IoLow, IoHigh, Memory, MemoryLow, MemoryHigh, Network, NetworkLow, NetworkHigh;
    }

    public class ParamInfo
    {
        public string name, value;
        public bool encrypted;
    }

    public class DockerInfo
    {
        public string DockerName, VhostName;
        public List<ParamInfo> ParamInfos = new List<ParamInfo>();
        // add-docker's NAME|VALUE|ENCRYPTED entries, the value URL-encoded as dxvhost reads each field (as dxcli sends them)
        public List<string> Params => ParamInfos.Select(p => p.name + "|" + System.Net.WebUtility.UrlEncode(p.value) + "|" + p.encrypted).ToList();
    }

    public class scripItem
    {
        public string Name, FileName;
        public ScriptItem Script;
    }

    public class DxComAlertInfo
    {
        public string alert, host, component, info;
        public int severity;
        public DateTime timestamp;
    }
}
