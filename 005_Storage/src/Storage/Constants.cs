namespace Storage
{
    /// <summary>
    /// Refresh enumerates only Physical and Virtual.
    /// </summary>
    public enum DeviceSource
    {
        Default = 0,
        Physical = 1,
        Virtual = 2,
        Removable = 3,
        Network = 4,
        Partitioned = 5,
    }

    /// <summary>
    /// Reserved2 and Reserved4 keep every name on its numeric code.
    /// </summary>
    public enum ReservationType
    {
        None = 0,
        WriteExclusive = 1,
        Reserved2 = 2,
        ExclusiveAccess = 3,
        Reserved4 = 4,
        WriteExclusiveRegistrants = 5,
        ExclusiveRegistrants = 6,
    }

    internal enum LogEventId
    {
        Critical = 6,
        Error = 4,
        Information = 3,
        Debug = 8,
        Trace = 9,
    }
}
