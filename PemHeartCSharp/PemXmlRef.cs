namespace PemHeartCSharp;

using System;
/// <summary>
///  odwołanie do dokumentu XML
/// </summary>
public class PemXmlRef
{
    /// <summary>
    /// Handle only; this class never frees it.
    /// </summary>
    private IntPtr xmlRefPtr;

    internal IntPtr XmlRefPtr
    {
        get { return xmlRefPtr; }
    }

    internal PemXmlRef(IntPtr ptr)
    {
        this.xmlRefPtr = ptr;
    }
}
