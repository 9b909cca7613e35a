using System.Collections.Generic;
using System.Linq;
using System.Net;

namespace App.Caching
{
    /// <summary>
    /// A vhost's virtual IP as &lt;vip&gt; holds it: "a,b,*c", where '*' marks an address that is not bound here.
    /// </summary>
    public class VirtualAddress
    {
        public IPAddress Address;
        public bool Bindable;

        public static List<VirtualAddress> Parse(string text) =>
            (text ?? "").Split(',').Select(s => s.Trim()).Where(s => s.Length > 0 && s != "*")
                .Select(s => new VirtualAddress { Bindable = !s.StartsWith("*"), Address = IPAddress.Parse(s.TrimStart('*')) }).ToList();

        public static string Format(List<VirtualAddress> vips) => vips == null ? "" : string.Join(",", vips.Select(v => (v.Bindable ? "" : "*") + v.Address));

        public override bool Equals(object obj) => obj is VirtualAddress o && o.Address.Equals(Address) && o.Bindable == Bindable;

        public override int GetHashCode() => Address.GetHashCode() ^ Bindable.GetHashCode();
    }

    /// <summary>A failure that stops the command at once; it passes through the handlers' catch-alls.</summary>
    public class FatalException : System.Exception
    {
        public FatalException(string text) : base(text) { }
    }

    public class ResourceException : System.Exception
    {
        public int Code { get; }

        public ResourceException(string text) : base(text) { }

        public ResourceException(int code, string format, params object[] args) : base(args.Length == 0 ? format : string.Format(format, args))
        {
            Code = code;
        }
    }

}

namespace AccessControl
{
    /// <summary>The data a socket connection carries (ISocketConnection.GetInfo/SetInfo).</summary>
    public class ConnectionInfo
    {
    }

    public class ResourceException : System.Exception
    {
        public ResourceException(string format, params object[] args) : base(args.Length == 0 ? format : string.Format(format, args)) { }
    }

    /// <summary>Exception text helpers.</summary>
    public static class ExceptionText
    {
        public static string Describe(System.Exception ex) => ex.InnerException == null ? ex.Message : ex.Message + ": " + ex.InnerException.Message;
    }

    /// <summary>A monotonic point in time (milliseconds); the difference of two is a span.</summary>
    public struct TimePoint
    {
        private long ms;

        public static TimePoint Now() => new TimePoint { ms = System.Environment.TickCount64 };

        public static TimePoint operator +(TimePoint t, int ms) => new TimePoint { ms = t.ms + ms };

        public static bool operator >(TimePoint x, TimePoint y) => x.ms > y.ms;

        public static bool operator <(TimePoint x, TimePoint y) => x.ms < y.ms;

        public static Span operator -(TimePoint x, TimePoint y) => new Span { ms = x.ms - y.ms };

        public struct Span
        {
            internal long ms;

            public int Milliseconds() => (int)System.Math.Max(0, ms);
        }
    }
}
