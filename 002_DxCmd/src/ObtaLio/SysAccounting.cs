/*
 * Holds one sample of resource usage (CPU percent, memory, disk and network counters) as a value
 * type, with field-by-field arithmetic and comparison. Sums and differences come either from Add
 * and Subtract, which change the value in place, or from the + and - operators, which build a new
 * value. Dividing by an integer scales every field at once. The Covers methods compare a capacity
 * against a demand field by field, optionally adding a third sample to the demand or removing one
 * from it first.
 */
using Newtonsoft.Json.Linq;
using System;


namespace ObtaLio
{
    public struct SysAccounting
    {
        public double PercentCPU;
        public UInt32 VirtualKB;
        public UInt32 ResidentSetKB;
        public UInt32 IOPerSecKB;
        public UInt32 PageFaultPerSec;
        public UInt32 NetTcpConnections;
        public UInt64 NetTcpPerSecBytes;

        /// <summary>
        /// PageFaultPerSec and NetTcpConnections have no parameter and start at zero.
        /// </summary>
        public SysAccounting(double CPU, UInt32 VKB, UInt32 RSKB, UInt32 IOPS, UInt64 TcpKBps)
        {
            PercentCPU = CPU;
            VirtualKB = VKB;
            ResidentSetKB = RSKB;
            IOPerSecKB = IOPS;
            PageFaultPerSec = 0;
            NetTcpConnections = 0;
            NetTcpPerSecBytes = TcpKBps;
        }

        /// <summary>
        /// Each resource name boxes a different field type: double for "processor", UInt32 for
        /// "memory" and "disk", UInt64 for "network", and Int32 zero for any other name. Results
        /// are therefore comparable only with results for the same name.
        /// </summary>
        public IComparable SelectResource(string resourcetype)
        {
            switch (resourcetype)
            {
                case "processor":
                    return PercentCPU;
                case "memory":
                    return ResidentSetKB;
                case "disk":
                    return IOPerSecKB;
                case "network":
                    return NetTcpPerSecBytes;
                default:
                    return 0;
            }
        }

        /// <summary>
        /// Changes this instance in place. On a struct copy, such as a value read from a
        /// collection, only the copy is changed.
        /// </summary>
        public void Add(SysAccounting a)
        {
            IOPerSecKB += a.IOPerSecKB;
            PercentCPU += a.PercentCPU;
            ResidentSetKB += a.ResidentSetKB;
            VirtualKB += a.VirtualKB;
            PageFaultPerSec += a.PageFaultPerSec;
            NetTcpConnections += a.NetTcpConnections;
            NetTcpPerSecBytes += a.NetTcpPerSecBytes;
        }

        /// <summary>
        /// The in-place counterpart of the - operator, with the same copy rule as Add.
        /// </summary>
        public void Subtract(SysAccounting a)
        {
            IOPerSecKB -= a.IOPerSecKB;
            PercentCPU -= a.PercentCPU;
            ResidentSetKB -= a.ResidentSetKB;
            VirtualKB -= a.VirtualKB;
            PageFaultPerSec -= a.PageFaultPerSec;
            NetTcpConnections -= a.NetTcpConnections;
            NetTcpPerSecBytes -= a.NetTcpPerSecBytes;
        }

        /// <summary>
        /// Starts from a default instance, so every field is set explicitly from the two operands.
        /// </summary>
        public static SysAccounting operator+ (SysAccounting a, SysAccounting b)
        {
            SysAccounting c = new SysAccounting();
            c.IOPerSecKB = a.IOPerSecKB + b.IOPerSecKB;
            c.PercentCPU = a.PercentCPU + b.PercentCPU;
            c.ResidentSetKB = a.ResidentSetKB + b.ResidentSetKB;
            c.VirtualKB = a.VirtualKB + b.VirtualKB;
            c.PageFaultPerSec = a.PageFaultPerSec + b.PageFaultPerSec;
            c.NetTcpConnections = a.NetTcpConnections + b.NetTcpConnections;
            c.NetTcpPerSecBytes = a.NetTcpPerSecBytes + b.NetTcpPerSecBytes;
            return c;
        }

        public static SysAccounting operator- (SysAccounting a, SysAccounting b)
        {
            SysAccounting c = new SysAccounting();
            c.IOPerSecKB = a.IOPerSecKB - b.IOPerSecKB;
            c.PercentCPU = a.PercentCPU - b.PercentCPU;
            c.ResidentSetKB = a.ResidentSetKB - b.ResidentSetKB;
            c.VirtualKB = a.VirtualKB - b.VirtualKB;
            c.PageFaultPerSec = a.PageFaultPerSec - b.PageFaultPerSec;
            c.NetTcpConnections = a.NetTcpConnections - b.NetTcpConnections;
            c.NetTcpPerSecBytes = a.NetTcpPerSecBytes - b.NetTcpPerSecBytes;
            return c;
        }

        /// <summary>
        /// Unsigned fields use integer division and truncate, while PercentCPU keeps its fraction.
        /// For example, IOPerSecKB 10 / 4 gives 2, but PercentCPU 10.0 / 4 gives 2.5. A b of zero
        /// throws DivideByZeroException on the integer fields.
        /// </summary>
        public static SysAccounting operator/ (SysAccounting a, int b)
        {
            SysAccounting c = new SysAccounting();
            c.IOPerSecKB = (UInt32)(a.IOPerSecKB / b);
            c.PercentCPU = a.PercentCPU / b;
            c.ResidentSetKB = (UInt32)(a.ResidentSetKB / b);
            c.VirtualKB = (UInt32)(a.VirtualKB / b);
            c.PageFaultPerSec = (UInt32)(a.PageFaultPerSec / b);
            c.NetTcpConnections = (UInt32)(a.NetTcpConnections / b);
            c.NetTcpPerSecBytes = a.NetTcpPerSecBytes / (ulong)b;
            return c;
        }

        /// <summary>
        /// True only when every listed field of a is at least the matching field of b. A single
        /// smaller field makes the result false.
        /// </summary>
        public static bool Covers(SysAccounting a, SysAccounting b)
        {
            return (a.IOPerSecKB >= b.IOPerSecKB &&
                    a.PercentCPU >= b.PercentCPU &&
                    a.ResidentSetKB >= b.ResidentSetKB &&
                    a.VirtualKB >= b.VirtualKB &&
                    a.NetTcpConnections >= b.NetTcpConnections &&
                    a.NetTcpPerSecBytes >= b.NetTcpPerSecBytes);
        }

        /// <summary>
        /// Tests whether a can hold b plus incl. For example, with a.PercentCPU 100, b 60 and incl
        /// 30, the check is 100 &gt;= 90, which is true for that field.
        /// </summary>
        public static bool CoversIncluding(SysAccounting a, SysAccounting b, SysAccounting incl)
        {
            return (a.IOPerSecKB >= b.IOPerSecKB + incl.IOPerSecKB &&
                    a.PercentCPU >= b.PercentCPU + incl.PercentCPU &&
                    a.ResidentSetKB >= b.ResidentSetKB + incl.ResidentSetKB &&
                    a.VirtualKB >= b.VirtualKB + incl.VirtualKB &&
                    a.NetTcpConnections >= b.NetTcpConnections + incl.NetTcpConnections&&
                    a.NetTcpPerSecBytes >= b.NetTcpPerSecBytes + incl.NetTcpPerSecBytes);
        }

        /// <summary>
        /// Instance form of the static check, with this as the capacity.
        /// </summary>
        public bool Covers(SysAccounting b)
        {
            return Covers(this, b);
        }

        public bool CoversIncluding(SysAccounting b, SysAccounting incl)
        {
            return CoversIncluding(this, b, incl);
        }
        /// <summary>
        /// Tests whether this covers b after excl is removed from it. For example, PercentCPU 50
        /// against b 70 with excl 30 checks 50 &gt;= 40.
        /// </summary>
        public bool CoversExcluding(SysAccounting b, SysAccounting excl)
        {
            return (IOPerSecKB >= b.IOPerSecKB - excl.IOPerSecKB &&
                    PercentCPU >= b.PercentCPU - excl.PercentCPU &&
                    ResidentSetKB >= b.ResidentSetKB - excl.ResidentSetKB &&
                    VirtualKB >= b.VirtualKB - excl.VirtualKB &&
                    NetTcpConnections >= b.NetTcpConnections - excl.NetTcpConnections &&
                    NetTcpPerSecBytes >= b.NetTcpPerSecBytes - excl.NetTcpPerSecBytes);
        }

    }
}
