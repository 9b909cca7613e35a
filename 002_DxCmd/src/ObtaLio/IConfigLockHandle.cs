using System;
using System.Xml;

namespace ObtaLio
{
    /// <summary>
    /// Being IDisposable, each handle should be disposed once loading or saving is done.
    /// </summary>
    interface IConfigLockHandle : IDisposable
    {
        bool IsEmpty { get; }

        void Load(XmlDocument doc);

        void Save(XmlDocument doc);

        // Directly save content as file. Use this with caution!
        void Save(byte[] data);

        XmlWriter StartWriting();

        event XmlConfigWriterHandle.XmlSavedDelegate XmlSaved;
    }
}
