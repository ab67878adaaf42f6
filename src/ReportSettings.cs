/*
 * Holds one named setting (description, rank, enabled and active flags, kind, an RSA key provider
 * and two byte blocks) and converts it to and from XML. The two byte blocks are cached: when null
 * they are filled through SettingsLoader.LoadDataBlocks, and a real change to Description or Rank
 * clears them so the next read refills them. A Description change also replaces the key provider.
 * ReadXml assigns fields by element name and rejects unknown elements, while WriteXmlContent
 * writes a fixed sequence, leaving out the description unless includePrivate is set and leaving
 * out flags that hold their usual values.
 */
using System;
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Xml;
internal class ReportSettings
{
    private string name;

    private string description;

    private int rank;

    private bool isEnabled;

    private SettingKind kind;

    private bool isActive;

    /// <summary>
    /// Created in the constructor and replaced whenever Description changes; ReadXml loads key data
    /// into the existing instance rather than creating one.
    /// </summary>
    private RSACryptoServiceProvider keyProvider;

    /// <summary>
    /// Null means not yet computed or invalidated; the properties below refill it on demand.
    /// </summary>
    private byte[] primaryData;

    private byte[] secondaryData;

    public string Name
    {
        get
        {
            return name;
        }
        set
        {
            name = value;
        }
    }

    public string Description
    {
        get
        {
            return description;
        }
        set
        {
            // Assigning the same description does nothing, so the key and cached blocks survive a
            // no-op set.
            if (value != description)
            {
                description = value;
                keyProvider = CryptoHelper.CreateKeyProvider();
                primaryData = null;
                secondaryData = null;
            }
        }
    }

    public int Rank
    {
        get
        {
            return rank;
        }
        set
        {
            // The range is inclusive at both ends, so either bound is accepted; anything outside
            // throws before any state changes.
            if (value < IntConstants.yew(7) || value > IntConstants.yew(8))
            {
                throw new ArgumentOutOfRangeException(StringConstants.yeq(17001), StringConstants.yeq(17021));
            }

            // Only a different value clears the cached blocks, which are refilled on the next read
            // of PrimaryData or SecondaryData.
            if (value != rank)
            {
                secondaryData = null;
                primaryData = null;
                rank = value;
            }
        }
    }

    public SettingKind Kind
    {
        get
        {
            return kind;
        }
        set
        {
            kind = value;
        }
    }

    public bool IsEnabled
    {
        get
        {
            return isEnabled;
        }
        set
        {
            isEnabled = value;
        }
    }

    public bool IsActive
    {
        get
        {
            return isActive;
        }
        set
        {
            isActive = value;
        }
    }

    public int StatusCode
    {
        get
        {
            // The result depends only on isActive; no other field is consulted.
            if (!isActive)
            {
                return IntConstants.yew(9);
            }

            return IntConstants.yew(10);
        }
    }

    internal RSACryptoServiceProvider KeyProvider
    {
        get
        {
            return keyProvider;
        }
    }

    internal byte[] PrimaryData
    {
        get
        {
            // A null block is filled on first read by SettingsLoader.LoadDataBlocks, which is also what
            // happens after a Description or Rank change.
            if (primaryData == null)
            {
                SettingsLoader.LoadDataBlocks(this);
            }

            return primaryData;
        }
        set
        {
            primaryData = value;
        }
    }

    internal byte[] SecondaryData
    {
        get
        {
            // This block is cleared together with PrimaryData by the Description and Rank setters,
            // so both are refilled through the same loader call.
            if (secondaryData == null)
            {
                SettingsLoader.LoadDataBlocks(this);
            }

            return secondaryData;
        }
        set
        {
            secondaryData = value;
        }
    }

    public virtual void LoadFromXmlString(string xml)
    {
        // Parses the string as an element fragment with DTD processing prohibited, then reads it
        // through ReadXml.
        XmlTextReader xmlReader = new XmlTextReader(xml, XmlNodeType.Element, null);
        xmlReader.DtdProcessing = DtdProcessing.Prohibit;
        ReadXml(xmlReader);
        xmlReader.Close();
    }

    public virtual string SaveToXmlString(bool includePrivate)
    {
        StringWriter stringWriter = new StringWriter();
        XmlTextWriter xmlTextWriter = new XmlTextWriter(stringWriter);
        WriteXmlContent(xmlTextWriter, includePrivate);
        // The XML writer is closed before the StringWriter is read so that any buffered output
        // reaches the string.
        xmlTextWriter.Close();
        string text = stringWriter.ToString();
        stringWriter.Close();
        return text;
    }

    public virtual void ReadXml(XmlReader reader)
    {
        // Expects a wrapper element whose children are read in any order until a non-start node,
        // then consumes its end tag.
        reader.ReadStartElement();
        while (reader.IsStartElement())
        {
            string elementName = reader.Name;
            if (elementName == StringConstants.yeq(16945))
            {
                // Fields are assigned directly here, so the Rank range check and the cache
                // clearing and key replacement done by the setters do not run while reading.
                name = reader.ReadElementString();
            }
            else if (elementName == StringConstants.yeq(17321))
            {
                description = reader.ReadElementString();
            }
            else if (elementName == StringConstants.yeq(17390))
            {
                CryptoHelper.ReadKey(keyProvider, reader, StringConstants.yeq(17390));
            }
            else if (elementName == StringConstants.yeq(17337))
            {
                primaryData = CryptoHelper.ReadData(reader, StringConstants.yeq(17337));
            }
            else if (elementName == StringConstants.yeq(17289))
            {
                secondaryData = CryptoHelper.ReadData(reader, StringConstants.yeq(17289));
            }
            else if (elementName == StringConstants.yeq(17365))
            {
                rank = int.Parse(reader.ReadElementString(), CultureInfo.InvariantCulture);
            }
            else if (elementName == StringConstants.yeq(17306))
            {
                isEnabled = bool.Parse(reader.ReadElementString());
            }
            else if (elementName == StringConstants.yeq(17254))
            {
                kind = (SettingKind)Enum.Parse(typeof(SettingKind), reader.ReadElementString());
            }
            else if (elementName == StringConstants.yeq(17195))
            {
                isActive = bool.Parse(reader.ReadElementString());
            }
            else
            {
                string text = StringConstants.yeq(17209);
                throw new InvalidOperationException(string.Format(text, reader.Name));
            }
        }

        reader.ReadEndElement();
    }

    public virtual void WriteXmlContent(XmlWriter writer, bool includePrivate)
    {
        writer.WriteStartElement(StringConstants.yeq(17584));
        writer.WriteElementString(StringConstants.yeq(17563), Name);
        if (includePrivate)
        {
            writer.WriteElementString(StringConstants.yeq(17519), Description);
        }

        // The includePrivate flag is passed on so CryptoHelper decides how much key material to
        // write.
        CryptoHelper.WriteKey(KeyProvider, writer, StringConstants.yeq(17535), includePrivate);
        // Reading PrimaryData and SecondaryData through their properties may call
        // SettingsLoader.LoadDataBlocks first, so saving can trigger that computation.
        writer.WriteElementString(StringConstants.yeq(17523), Convert.ToBase64String(PrimaryData));
        writer.WriteElementString(StringConstants.yeq(17475), Convert.ToBase64String(SecondaryData));
        writer.WriteElementString(StringConstants.yeq(17452), Rank.ToString(CultureInfo.InvariantCulture));
        // IsEnabled is written only when true, Kind only when not the enum default, and IsActive
        // only when false; on reading, a missing element leaves the field at whatever value it
        // already had.
        if (IsEnabled)
        {
            writer.WriteElementString(StringConstants.yeq(17440), IsEnabled.ToString(CultureInfo.InvariantCulture));
        }

        if (Kind != default(SettingKind))
        {
            writer.WriteElementString(StringConstants.yeq(17868), Kind.ToString());
        }

        if (!IsActive)
        {
            writer.WriteElementString(StringConstants.yeq(17763), IsActive.ToString(CultureInfo.InvariantCulture));
        }

        writer.WriteEndElement();
    }

    public ReportSettings()
    {
        // Starts rank at the lower bound accepted by the Rank setter and creates a fresh key
        // provider, so the data blocks can be computed before any property is set.
        rank = IntConstants.yew(7);
        isActive = IntConstants.yew(2) != 0;
        keyProvider = CryptoHelper.CreateKeyProvider();
    }
}
