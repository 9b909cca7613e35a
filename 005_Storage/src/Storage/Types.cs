using System;
using System.Xml;

namespace Storage
{
    /// <summary>
    /// A default NameValuePair has both Key and Value null.
    /// </summary>
    public struct NameValuePair
    {
        public string Key;
        public string Value;
    }

    /// <summary>
    /// A default ClusterEntry has IsValid false and Descriptors null, so readers must allow for a
    /// null array.
    /// </summary>
    public struct ClusterEntry
    {
        public bool IsValid;
        public InquiryData[] Descriptors;
    }

    internal interface ILogger
    {
        void LogEvent(int id, LogEventId eventId, string format, params object[] args);
        void LogMessage(string format, params object[] args);
        void LogEntry(int id, string format, params object[] args);
        void LogWarning(int id, string format, params object[] args);
        void LogException(Exception exception);
        void LogDebug(int id, string format, params object[] args);
    }

    internal interface IDiskMetadata : IDisposable
    {
        void SetRecord(Storage2.XmlFile.SavedHandler handler);
        void RemoveRecord(Storage2.XmlFile.SavedHandler handler);
        bool IsEmpty();
        void LoadXml(XmlDocument document);
        void SaveXml(XmlDocument document);
        void Overwrite(byte[] data);
        XmlWriter CreateXmlWriter();
    }
}
