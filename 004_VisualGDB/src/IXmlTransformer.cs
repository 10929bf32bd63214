/*
 * Disposable contract that builds one XML element within a given document.
 */
using System;
using System.Xml;

public interface IXmlTransformer : IDisposable
{
	XmlElement BuildXmlElement(XmlDocument document);
}
