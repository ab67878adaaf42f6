using System.Security.Cryptography;
using System.Xml;

/// <summary>
/// Key and data elements of <see cref="ReportSettings"/>' XML: the key as its RSA key XML, data as Base64.
/// </summary>
internal static class CryptoHelper
{
    /// <summary>
    /// Creates a new RSA key.
    /// </summary>
    public static RSACryptoServiceProvider CreateKeyProvider()
    {
        return new RSACryptoServiceProvider();
    }

    /// <summary>
    /// Loads the key held in the element into the given provider.
    /// </summary>
    public static void ReadKey(RSACryptoServiceProvider keyProvider, XmlReader reader, string elementName)
    {
        reader.ReadStartElement(elementName);
        keyProvider.FromXmlString(reader.ReadOuterXml());
        reader.ReadEndElement();
    }

    public static byte[] ReadData(XmlReader reader, string elementName)
    {
        return Convert.FromBase64String(reader.ReadElementString(elementName));
    }

    /// <summary>
    /// Writes the key into the element, with its private part only when asked.
    /// </summary>
    public static void WriteKey(RSACryptoServiceProvider keyProvider, XmlWriter writer, string elementName, bool includePrivate)
    {
        writer.WriteStartElement(elementName);
        writer.WriteRaw(keyProvider.ToXmlString(includePrivate));
        writer.WriteEndElement();
    }
}
