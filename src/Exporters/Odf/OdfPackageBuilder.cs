using System.IO.Compression;
using System.Text;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml;

namespace AlroMex.Exporters.Odf;

/// <summary>
/// Constructor interno de paquetes ODF (.odt) sin dependencias externas.
/// Responsable exclusivamente de empaquetar el ZIP con la estructura correcta
/// y el orden obligatorio: mimetype STORE primero (sin compresion).
/// </summary>
/// <remarks>
/// <para><b>Estructura del ODF:</b></para>
/// <code>
/// mimetype           (STORE, sin comprimir - OBLIGATORIO PRIMERO)
/// META-INF/manifest.xml
/// content.xml
/// styles.xml
/// meta.xml
/// settings.xml
/// Pictures/...        (binarios de imagenes)
/// </code>
/// </remarks>
internal class OdfPackageBuilder
{
    private const string NsOffice   = "urn:oasis:names:tc:opendocument:xmlns:office:1.0";
    private const string NsManifest = "urn:oasis:names:tc:opendocument:xmlns:manifest:1.0";
    private const string NsDc       = "http://purl.org/dc/elements/1.1/";
    private const string NsMeta     = "urn:oasis:names:tc:opendocument:xmlns:meta:1.0";
    private const string NsConfig   = "urn:oasis:names:tc:opendocument:xmlns:config:1.0";
    private const string NsXLink    = "http://www.w3.org/1999/xlink";

    private readonly string _mimeType;
    private string? _title;
    private string? _author;
    private string? _contentXml;
    private string? _stylesXml;
    private readonly List<(string entryPath, byte[] data, string mimeType)> _images = [];

    /// <param name="mimeType">Tipo MIME del documento (ej: "application/vnd.oasis.opendocument.text").</param>
    public OdfPackageBuilder(string mimeType)
    {
        _mimeType = mimeType ?? throw new ArgumentNullException(nameof(mimeType));
    }

    /// <summary>Establece el titulo del documento para el meta.xml.</summary>
    public OdfPackageBuilder SetTitle(string? title)
    {
        _title = title;
        return this;
    }

    /// <summary>Establece el autor/creador del documento para el meta.xml.</summary>
    public OdfPackageBuilder SetAuthor(string? author)
    {
        _author = author;
        return this;
    }

    /// <summary>
    /// Establece el XML del content.xml manualmente.
    /// </summary>
    /// <param name="contentXml">XML completo y valido del content.xml.</param>
    public OdfPackageBuilder SetContentXml(string contentXml)
    {
        _contentXml = contentXml ?? throw new ArgumentNullException(nameof(contentXml));
        return this;
    }

    /// <summary>
    /// Establece el XML del styles.xml manualmente.
    /// </summary>
    /// <param name="stylesXml">XML completo y valido del styles.xml.</param>
    public OdfPackageBuilder SetStylesXml(string stylesXml)
    {
        _stylesXml = stylesXml ?? throw new ArgumentNullException(nameof(stylesXml));
        return this;
    }

    // -----------------------------------------------------------------------
    // Imagenes incrustadas
    // -----------------------------------------------------------------------

    /// <summary>
    /// Anade una imagen incrustada al paquete ODF.
    /// La imagen se almacena en Pictures/ dentro del ZIP y se registra en el manifest.
    /// Usar para cabeceras con logo sin depender de rutas de sistema de archivos.
    /// </summary>
    /// <param name="entryPath">Ruta dentro del ZIP, ej: "Pictures/header.png"</param>
    /// <param name="data">Bytes binarios de la imagen</param>
    /// <param name="mimeType">Tipo MIME de la imagen, ej: "image/png"</param>
    public OdfPackageBuilder AddImage(string entryPath, byte[] data, string mimeType)
    {
        // Entries are neither checked nor deduplicated; the same path added twice produces two ZIP
        // entries and two manifest entries.
        _images.Add((entryPath, data, mimeType));
        return this;
    }

    // -----------------------------------------------------------------------
    // Construccion del ZIP
    // -----------------------------------------------------------------------

    /// <summary>
    /// Construye y devuelve el archivo .odt como MemoryStream.
    /// </summary>
    /// <returns>
    /// MemoryStream con el paquete ODF completo y valido,
    /// posicion reseteada a 0 lista para lectura.
    /// </returns>
    /// <exception cref="InvalidOperationException">
    /// Si content.xml o styles.xml no han sido establecidos.
    /// </exception>
    public MemoryStream Build()
    {
        // Both XML parts are checked before any stream is created, so a missing part throws
        // without leaving a half-written archive behind.
        if (_contentXml == null)
            throw new InvalidOperationException("content.xml no ha sido establecido. Use SetContentXml().");
        if (_stylesXml == null)
            throw new InvalidOperationException("styles.xml no ha sido establecido. Use SetStylesXml().");

        var ms = new MemoryStream();

        // The archive writes into ms but leaves it open, so the caller gets a live stream;
        // disposing the archive before rewinding is what flushes the central directory, so
        // Position must be reset only after this block closes.
        using (var archive = new ZipArchive(ms, ZipArchiveMode.Create, leaveOpen: true))
        {
            // REGLA CRITICA ODF: mimetype debe ser la PRIMERA entrada, STORE (sin compresion)
            AddEntry(archive, "mimetype", _mimeType,
                compressionLevel: CompressionLevel.NoCompression);

            // Resto de entradas con compresion normal DEFLATE
            AddEntry(archive, "META-INF/manifest.xml", BuildManifestXml());
            AddEntry(archive, "content.xml",           _contentXml);
            AddEntry(archive, "styles.xml",            _stylesXml);
            AddEntry(archive, "meta.xml",              BuildMetaXml());
            AddEntry(archive, "settings.xml",          BuildSettingsXml());

            // Imagenes binarias (Pictures/...) incrustadas en el paquete
            foreach (var (entryPath, data, _) in _images)
            {
                // The third tuple item is ignored here because the image MIME type is only needed
                // in the manifest, not in the ZIP entry itself.
                AddBinaryEntry(archive, entryPath, data);
            }
        }

        // Rewinding lets the caller read or copy the package straight away; without it a read
        // would start at the end and return nothing.
        ms.Position = 0;
        return ms;
    }

    // -----------------------------------------------------------------------
    // Helpers de construccion del ZIP
    // -----------------------------------------------------------------------

    private static void AddEntry(
        ZipArchive archive,
        string entryName,
        string content,
        CompressionLevel compressionLevel = CompressionLevel.Optimal)
    {
        var entry  = archive.CreateEntry(entryName, compressionLevel);
        using var s = entry.Open();
        // The encoder is built without a byte order mark so the mimetype entry holds exactly the
        // MIME string, and XML parts do not start with stray bytes before the declaration.
        var bytes  = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false).GetBytes(content);
        s.Write(bytes, 0, bytes.Length);
    }

    /// <summary>
    /// Anade una entrada binaria (imagen, etc.) al paquete ODF.
    /// </summary>
    private static void AddBinaryEntry(ZipArchive archive, string entryName, byte[] data)
    {
        var entry  = archive.CreateEntry(entryName, CompressionLevel.Optimal);
        using var s = entry.Open();
        s.Write(data, 0, data.Length);
    }

    // -----------------------------------------------------------------------
    // META/manifest.xml
    // -----------------------------------------------------------------------

    private string BuildManifestXml()
    {
        using var ms     = new MemoryStream();
        using var writer = new StreamWriter(ms, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

        var settings = new XmlWriterSettings
        {
            Indent                   = true,
            Encoding                 = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
            OmitXmlDeclaration       = false,
        };

        using var xw = XmlWriter.Create(writer, settings);
        xw.WriteStartDocument();
        xw.WriteStartElement("manifest", "manifest", NsManifest);
        // Declaring the manifest prefix explicitly keeps the namespace on the root element even if
        // the writer would otherwise place it elsewhere.
        xw.WriteAttributeString("xmlns", "manifest", null, NsManifest);
        xw.WriteAttributeString("manifest", "version", NsManifest, "1.2");

        // The "/" entry describes the package as a whole and must carry the same MIME type written
        // to the mimetype entry.
        WriteManifestEntry(xw, "/", _mimeType);
        WriteManifestEntry(xw, "content.xml", "text/xml");
        WriteManifestEntry(xw, "styles.xml", "text/xml");
        WriteManifestEntry(xw, "meta.xml", "text/xml");
        WriteManifestEntry(xw, "settings.xml", "text/xml");

        // Anadir entradas de imagenes al manifest (obligatorio para ODF)
        foreach (var (entryPath, _, mimeType) in _images)
        {
            WriteManifestEntry(xw, entryPath, mimeType);
        }

        xw.WriteEndElement();
        xw.WriteEndDocument();
        xw.Flush();

        writer.Flush();
        // The bytes were written without a BOM, so decoding them yields the XML text with no
        // leading marker before it is re-encoded by AddEntry.
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    private static void WriteManifestEntry(XmlWriter writer, string fullPath, string mediaType)
    {
        writer.WriteStartElement("manifest", "file-entry", NsManifest);
        writer.WriteAttributeString("manifest", "media-type", NsManifest, mediaType);
        writer.WriteAttributeString("manifest", "full-path", NsManifest, fullPath);
        writer.WriteEndElement();
    }

    // -----------------------------------------------------------------------
    // meta.xml
    // -----------------------------------------------------------------------

    private string BuildMetaXml()
    {
        using var ms     = new MemoryStream();
        using var writer = new StreamWriter(ms, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

        var settings = new XmlWriterSettings
        {
            Indent             = true,
            Encoding           = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
            OmitXmlDeclaration = false,
        };

        using var xw = XmlWriter.Create(writer, settings);
        xw.WriteStartDocument();
        xw.WriteStartElement("office", "document-meta", NsOffice);
        xw.WriteAttributeString("xmlns", "office", null, NsOffice);
        xw.WriteAttributeString("xmlns", "dc", null, NsDc);
        xw.WriteAttributeString("xmlns", "meta", null, NsMeta);
        xw.WriteAttributeString("xmlns", "xlink", null, NsXLink);
        xw.WriteAttributeString("office", "version", NsOffice, "1.2");

        xw.WriteStartElement("office", "meta", NsOffice);

        // Null and empty title are both treated as absent and produce no dc:title element.
        if (!string.IsNullOrEmpty(_title))
        {
            xw.WriteStartElement("dc", "title", NsDc);
            xw.WriteString(_title);
            xw.WriteEndElement();
        }

        // The author is written twice, as initial creator and as last creator, since this package
        // is created and saved in one step.
        if (!string.IsNullOrEmpty(_author))
        {
            xw.WriteStartElement("meta", "initial-creator", NsMeta);
            xw.WriteString(_author);
            xw.WriteEndElement();

            xw.WriteStartElement("dc", "creator", NsDc);
            xw.WriteString(_author);
            xw.WriteEndElement();
        }

        // One UTC timestamp is taken once and reused, so creation date and last-modified date are
        // always identical; the invariant culture keeps digits and separators stable, e.g. 2-digit
        // month and 24-hour time.
        var now = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture);
        xw.WriteStartElement("meta", "creation-date", NsMeta);
        xw.WriteString(now);
        xw.WriteEndElement();

        xw.WriteStartElement("dc", "date", NsDc);
        xw.WriteString(now);
        xw.WriteEndElement();

        xw.WriteStartElement("meta", "generator", NsMeta);
        xw.WriteString("AlroMex");
        xw.WriteEndElement();

        xw.WriteEndElement(); // office:meta
        xw.WriteEndElement(); // office:document-meta
        xw.WriteEndDocument();
        xw.Flush();

        writer.Flush();
        return Encoding.UTF8.GetString(ms.ToArray());
    }

    // -----------------------------------------------------------------------
    // settings.xml
    // -----------------------------------------------------------------------

    private static string BuildSettingsXml()
    {
        using var ms     = new MemoryStream();
        using var writer = new StreamWriter(ms, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

        var settings = new XmlWriterSettings
        {
            Indent             = true,
            Encoding           = new UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
            OmitXmlDeclaration = false,
        };

        using var xw = XmlWriter.Create(writer, settings);
        xw.WriteStartDocument();
        xw.WriteStartElement("office", "document-settings", NsOffice);
        xw.WriteAttributeString("xmlns", "office", null, NsOffice);
        xw.WriteAttributeString("xmlns", "config", null, NsConfig);
        xw.WriteAttributeString("office", "version", NsOffice, "1.2");

        // Settings are written as an empty office:settings element so the part exists with no view
        // or print configuration.
        xw.WriteStartElement("office", "settings", NsOffice);
        xw.WriteEndElement();

        xw.WriteEndElement();
        xw.WriteEndDocument();
        xw.Flush();

        writer.Flush();
        return Encoding.UTF8.GetString(ms.ToArray());
    }
}
