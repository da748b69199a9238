/*
 * Holds a native XML document handle that PemXmlCtx methods create and later pass back to the
 * library.
 */
namespace PemHeartCSharp;

using System;

/// <summary>
/// Dokument XML
/// </summary>
public class PemXmlDoc
{
    private IntPtr xmlDocPtr;

    internal IntPtr XmlDocPtr
    {
        get { return xmlDocPtr; }
    }
    internal PemXmlDoc(IntPtr ptr)
    {
        this.xmlDocPtr = ptr;
    }
}
