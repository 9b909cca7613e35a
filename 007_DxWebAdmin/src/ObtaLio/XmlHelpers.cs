// Small helpers the web admin's pages call: the XmlDocument view of an XElement, and the console log.
using System;
using System.Xml;
using System.Xml.Linq;

namespace ObtaLio
{
    public static class XmlHelpers
    {
        public static XmlElement GetXmlElement(this XElement element)
        {
            var doc = new XmlDocument();
            doc.LoadXml(element.ToString());
            return doc.DocumentElement;
        }

        public static XmlNode GetXmlNode(this XElement element)
        {
            return element.GetXmlElement();
        }
    }

    public static class AdminLog
    {
        public static void Log(string format, params object[] args)
        {
            Console.WriteLine(format, args);
        }
    }
}
