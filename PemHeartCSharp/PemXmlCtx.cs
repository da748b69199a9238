namespace PemHeartCSharp;

using System;
using System.Runtime.InteropServices;

/// <summary>
/// XML signing context tied to one PemHeart session. phXmlSign uses that session's handle.
/// </summary>
public class PemXmlCtx
{
    IntPtr xmlCtxPtr;
    private PemHeart pemCtx;

    internal IntPtr XmlCtxPtr
    {
        get { return xmlCtxPtr; }
    }

    internal PemXmlCtx(IntPtr ptr, PemHeart pem)
    {
        this.xmlCtxPtr = ptr;
        this.pemCtx = pem;
    }

    /// <summary>
    /// Inicjalizuj kontekst
    /// </summary>
    /// pemCtx - Konteks PEMHeart - context PEMHeart.
    /// <returns>
    /// Kontekst przetwarzania o obiektów XML.
    /// </returns>

    public static PemXmlCtx phXmlCreateCtx(PemHeart pemCtx)
    {
        IntPtr ptr = IntPtr.Zero;
        int status = PemImports.phXmlCreateCtx(out ptr);
        if (status > (int)PemConstants.PemError.PEM_LAST_WARN)
        {
            throw new PemException(status, "phXmlCreateCtx");
        }
        else
            return new PemXmlCtx(ptr, pemCtx);
    }

    /// <summary>
    /// Przetworzenie dokumentu XML.
    /// </summary>
    /// <param name="inMem">inMem - Wektor z danymi wejściowymi.</param>
    /// <param name="inFileName"> inFileName - Nazwa dokumentu XML (np. B-Plik1.xml .
    /// Zawartość pliku będzie umieszczona w odwołaniu w tym potpisanym dokumencie XML.</param>
    /// <param name="docType">docType - Typ dokumentu
    ///
    /// XMLDOC_ENVELOPING - Dokument do przetworzenia zostanie umieszczony w odwołaniu (Reference) w podpisywanym wymagającym przetworzenia dokumencie XML,
    /// XMLDOC_DETACHED   - Dokument podpisywany jest tak jak się go wczytało (bez modyfikacji)
    /// XMLDOC_ENVELOPED  - Funkcja phXmlSign potraktuje ten dokument tak, jakby był dokumentem podpisywanym,
    /// 
    /// <returns>
    /// Wskaźnik na dokument XML
    /// </returns>
    /// 
    /// 

    public PemXmlDoc phXmlLoadDocMem(byte[] inMem, string inFileName, PemConstants.XmlDocType docType)
    {
        IntPtr ptr = IntPtr.Zero;
        int status = 0;
        if (string.IsNullOrEmpty(inFileName))
        {
            // An empty file name is sent as a null pointer rather than an empty string. inMem must
            // be non-null because its Length is read.
            status = PemImports.phXmlLoadDocMem(xmlCtxPtr, inMem, inMem.Length, null, (int) docType, out ptr);
        }
        else
        {
            status = PemImports.phXmlLoadDocMem(xmlCtxPtr, inMem, inMem.Length, inFileName, (int) docType, out ptr);
        }

        if (status > (int)PemConstants.PemError.PEM_LAST_WARN)
        {
            throw new PemException(status, "phXmlLoadDocMem");
        }
        else return new PemXmlDoc(ptr);
    }

    /// <summary>
    /// Przetworzenie dokumentu XML.
    /// </summary>
    /// <param name="inFile">inFile - nazwa pliku</param>
    /// <param name="docType">docType - Typ dokumentu
    ///
    /// XMLDOC_ENVELOPING - Dokument do przetworzenia zostanie umieszczony w odwołaniu (Reference) w podpisywanym wymagającym przetworzenia dokumencie XML,
    /// XMLDOC_DETACHED   - Dokument podpisywany jest tak jak się go wczytało (bez modyfikacji)
    /// XMLDOC_ENVELOPED  - Funkcja phXmlSign potraktuje ten dokument tak, jakby był dokumentem podpisywanym,
    /// 
    /// <returns>
    /// Wskaźnik na dokument XML
    /// </returns>
    /// 
    /// 

    public PemXmlDoc phXmlLoadDocFile(string inFile, PemConstants.XmlDocType docType)
    {
        IntPtr ptr = IntPtr.Zero;
        int status = PemImports.phXmlLoadDocFile(xmlCtxPtr, inFile, (int) docType, out ptr);
        if (status > (int)PemConstants.PemError.PEM_LAST_WARN)
        {
            throw new PemException(status, "phXmlLoadDocFile");
        }
        else return new PemXmlDoc(ptr);
    }

    /// <summary>
    /// Dodanie odwołania do kontekstu dokumentu XML.
    /// </summary>
    /// <param name="doc">doc-       Kontekst dokumentu XML.</param>
    /// <param name="uri">
    /// uri Nazwa zewnętrznego pliku, który zostanie umieszczony 
    /// w atrybucie Content podpisywanego, (otwierającego) dokumentu
    /// XML.
    ///
    /// Wartość daje opcjnalny deskrypotr (tag) atrybut Reference.
    /// Wartości tej przypisywane jest np. nazwa "c:\C-Plik1.bmp"
    /// 
    /// Nazwa zewnętrznego pliku, który zostanie umieszczony w atrybucie Content
    /// podpisywanego otwierającego  dokumentu XML.
    /// </param>
    /// <returns>
    /// Wskaźniki na obiekt  odwołania – Reference object
    /// </returns>

    public PemXmlRef phXmlAddEnvelopingRef(PemXmlDoc doc, string uri)
    {
        IntPtr  reference = IntPtr.Zero;
        int status = PemImports.phXmlAddEnvelopingRef(doc.XmlDocPtr, uri, out reference);
        if (status > (int)PemConstants.PemError.PEM_LAST_WARN)
        {
            throw new PemException(status, "phXmlAddEnvelopingRef");
        }
        return new PemXmlRef(reference);
    }

    /// <summary>
    /// Dodanie odłączonego odwołania w dokumencie XML
    /// </summary>
    /// <param name="doc">Kontekst dokumentu XML.
    /// </param>
    /// <param name="uri">
    /// Wartość daje opcjnalny deskrypotr (tag) atrybut Reference.
    /// Wartości tej przypisywane jest np. nazwa "c:\C-Plik1.bmp
    /// </param>
    /// <returns>
    /// Wskaźnik na obiekt odwołania
    /// </returns>

    public PemXmlRef phXmlAddDetachedRef(PemXmlDoc doc, string uri)
    {
        IntPtr  reference = IntPtr.Zero;
        int status = PemImports.phXmlAddDetachedRef(doc.XmlDocPtr, uri, out reference);
        if (status > (int)PemConstants.PemError.PEM_LAST_WARN)
        {
            throw new PemException(status, "phXmlAddDetachedRef");
        }
        return new PemXmlRef(reference);
    }

    /// <summary>
    /// Dodanie odłączonego odwołania w dokumencie XML
    /// 
    /// </summary>
    /// <param name="doc">Kontekst dokumentu XML.
    /// </param>
    /// <param name="uri">
    /// Wartość daje opcjnalny deskrypotr (tag) atrybut Reference.
    /// Wartości tej przypisywane jest np. nazwa "c:\C-Plik1.bmp
    /// </param>
    /// <returns>
    /// Wskaźnik na obiekt odwołania
    /// </returns>
    public PemXmlRef phXmlAddEnvelopedRef(PemXmlDoc doc, string uri)
    {
        IntPtr  reference = IntPtr.Zero;
        int status = PemImports.phXmlAddEnvelopedRef(doc.XmlDocPtr, uri, out reference);
        if (status > (int)PemConstants.PemError.PEM_LAST_WARN)
        {
            throw new PemException(status, "phXmlAddEnvelopedRef");
        }
        return new PemXmlRef(reference);
    }

    /// <summary>
    /// Podpisuje dokument XML
    /// 
    /// </summary>
    /// <param name="doc">Obiekt XML lub null jesżeli dokumenty dodane są metodą 
    /// phXmlAddEvelopedRef, phXmlAddEnvelopingRef
    /// </param>
    /// <param name="xpointer">Identyfikator podpisywanego węzła w formacie Xpointer (jak w javascript). 
    /// Jeżeli ma wartość NULL każdy uznany za odwołanie węzeł zostanie podpisany. 
    /// </param>
    /// <param name="addTimeStamp">1 Dodaje sygnaturę czasową</param>
    public void phXmlSign(PemXmlDoc doc, string xpointer, int addTimeStamp)
    {
        int status = 0;
        IntPtr ptrDoc = IntPtr.Zero;
        
        // With a null doc, a zero pointer is passed and signing covers the references already
        // added.
        if (doc != null)
        {
            ptrDoc = doc.XmlDocPtr;
        }
        // An empty xpointer is treated the same as null, so every referenced node is signed.
        if (!string.IsNullOrEmpty(xpointer))
        {
            status = PemImports.phXmlSign(pemCtx.PemCtxPtr, xmlCtxPtr, ptrDoc,xpointer, addTimeStamp);
        }
        else
        {
            status = PemImports.phXmlSign(pemCtx.PemCtxPtr, xmlCtxPtr, ptrDoc, null, addTimeStamp);
        }
        if (status > (int)PemConstants.PemError.PEM_LAST_WARN)
        {
            throw new PemException(status, "phXmlSign");
        }
    }

    /// <summary>
    /// Zapisz do pamięci skahrotowany i podpisany dokument XML
    /// 
    /// </summary>
    /// <returns>
    /// Weklkor z dukumentem bajty.
    /// </returns>

    public byte[] phXmlSaveMem()
    {
        IntPtr outMem = IntPtr.Zero;
        int outMemLen = 0;
        int status = PemImports.phXmlSaveMem(xmlCtxPtr, out outMem, out outMemLen);
        if (status > (int)PemConstants.PemError.PEM_LAST_WARN)
        {
            throw new PemException(status, "phXmlSaveMem");
        }
        // The native buffer is copied before it is freed. After pemDeleteBuffer, outMem must not
        // be read.
        byte[] bytes = new byte[outMemLen];
        System.Runtime.InteropServices.Marshal.Copy(outMem, bytes, 0, outMemLen);
        PemUtil.pemDeleteBuffer(outMem, outMemLen);

        return bytes;
    }

    /// <summary>
    /// Zapisz do pliku skahrotowany i podpisany dokument XML
    /// 
    /// </summary>
    /// <param name="outXmlFile">Nazwa wynikowego pliku XML.</param>
    public void phXmlSaveFile(string outXmlFile)
    {
        int status = PemImports.phXmlSaveFile(xmlCtxPtr, outXmlFile);
        if (status > (int)PemConstants.PemError.PEM_LAST_WARN)
        {
            throw new PemException(status, "phXmlSaveFile");
        }
    }

    /// <summary>
    /// Zwalnia (dealokuje) kontekst przetwarzania dokumentów XML
    /// 
    /// </summary>
    public void phXmlFreeCtx()
    {
        if (xmlCtxPtr == IntPtr.Zero)
        {
            return;
        }
        int status = PemImports.phXmlFreeCtx(xmlCtxPtr);
        if (status > (int)PemConstants.PemError.PEM_LAST_WARN)
        {
            throw new PemException(status, "phXmlFreeCtx");
        }
        // Cleared only on success, so a second call after a successful free is a no-op.
        this.xmlCtxPtr = IntPtr.Zero;
    }

}
