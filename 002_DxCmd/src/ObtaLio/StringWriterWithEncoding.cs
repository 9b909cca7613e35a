using System.IO;
using System.Text;

namespace ObtaLio
{
	/// StringWriter that reports UTF-8, so an XmlWriter over it declares encoding="utf-8".
	public class StringWriterWithEncoding : StringWriter
	{
		public override Encoding Encoding { get { return Encoding.UTF8; } }
	}
}
