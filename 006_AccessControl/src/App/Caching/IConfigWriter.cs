/*
 * Declares a disposable XML configuration writer that loads and saves XmlDocuments or raw bytes,
 * creates an XmlWriter, and registers or removes XmlSavedDelegate handlers.
 */
using System;
using System.Xml;

namespace App.Caching
{
	internal interface IConfigWriter: IDisposable
	{
		void Subscribe( ObtaLio.XmlConfigWriterHandle.XmlSavedDelegate                   read_handler );
		void Unsubscribe( ObtaLio.XmlConfigWriterHandle.XmlSavedDelegate                 read_handler );
		bool IsDisposed();
		void Load( System.Xml.XmlDocument                                 read_xml    );
		void Save( System.Xml.XmlDocument                                 read_xml    );
		void LoadBytes( byte[]                                            read_xml    );
		XmlWriter CreateWriter();
	};
}
