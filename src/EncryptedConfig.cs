/*
 * Holds a titled configuration with a payload, a version, flags, an RSA provider, and key and IV
 * byte arrays, and round-trips them through XML. Changing Payload or Version clears the cached key
 * and IV, and the KeyBytes and IvBytes getters refill them through
 * FileLicenseProvider.PrepareStateKeys when they are null. ReadXml assigns fields directly rather
 * than through the setters. WriteXml reads through the properties, so writing can trigger key
 * preparation.
 */
using System;
using System.Security.Cryptography;

internal class EncryptedConfig
{
	private string title;
	private string payload;
	private int version;
	private bool isEnabled;
	private CryptoSettings protection;
	private bool isLocked;
	private RSACryptoServiceProvider provider;
	/// <summary>
	/// A null key or IV means it has not been prepared yet. The getters fill it on demand.
	/// </summary>
	private byte[] keyBytes;
	private byte[] ivBytes;

	public EncryptedConfig()
	{
		// The starting version equals the lower bound that the Version setter accepts.
		this.version = IntConstants.ywt(7);
		this.isLocked = IntConstants.ywt(2) != 0;
		this.provider = SecurityHelpers.CreateRsaProvider();
	}

	public string Title
	{
		get { return this.title; }
		set { this.title = value; }
	}

	public string Payload
	{
		get { return this.payload; }

		set
		{
			// Setting the same payload again keeps the provider and the cached key and IV.
			if (value != payload)
			{
				payload = value;
				// A new payload gets a fresh RSA provider and forces the key and IV to be prepared
				// again on the next read.
				provider = SecurityHelpers.CreateRsaProvider();
				keyBytes = null;
				ivBytes = null;
			}
		}
	}

	public int Version
	{
		get { return this.version; }

		set
		{
			// The accepted range is inclusive at both ends.
			if (value < IntConstants.ywt(7) || value > IntConstants.ywt(8))
				throw new ArgumentOutOfRangeException(StringTable.ywn(33865), StringTable.ywn(33885));

			if (value != version)
			{
				version = value;
				keyBytes = null;
				ivBytes = null;
			}
		}
	}

	public CryptoSettings Protection
	{
		get { return this.protection; }
		set { this.protection = value; }
	}

	public bool IsEnabled
	{
		get { return this.isEnabled; }
		set { this.isEnabled = value; }
	}

	public bool IsLocked
	{
		get { return this.isLocked; }
		set { this.isLocked = value; }
	}

	public int LockState
	{
		get { return this.isLocked ? IntConstants.ywt(10) : IntConstants.ywt(9); }
	}

	internal RSACryptoServiceProvider Provider
	{
		get { return this.provider; }
	}

	internal byte[] KeyBytes
	{
		get
		{
			// This relies on PrepareStateKeys to assign the field, and returns whatever the field
			// holds after that call.
			if (this.keyBytes is null)
				FileLicenseProvider.PrepareStateKeys(this);

			return this.keyBytes;
		}

		set { this.keyBytes = value; }
	}

	internal byte[] IvBytes
	{
		get
		{
			if (this.ivBytes is null)
				FileLicenseProvider.PrepareStateKeys(this);

			return this.ivBytes;
		}

		set { this.ivBytes = value; }
	}

	public virtual void LoadXml(string xml)
	{
		// The string is parsed as an element fragment. DTDs are prohibited and the resolver is
		// null, so no external resources are fetched.
		System.Xml.XmlTextReader reader = new System.Xml.XmlTextReader(xml, System.Xml.XmlNodeType.Element, null);
		reader.DtdProcessing = System.Xml.DtdProcessing.Prohibit;
		reader.XmlResolver = null;

		try
		{
			this.ReadXml(reader);
		}
		finally
		{
			reader.Close();
		}
	}

	public virtual string ToXml(bool forClient)
	{
		System.Xml.XmlTextWriter? writer = null;
		System.IO.StringWriter output_sw = new System.IO.StringWriter();

		try
		{
			writer = new System.Xml.XmlTextWriter(output_sw);

			this.WriteXml(writer, forClient);
		}
		finally
		{
			// The writer is null if its constructor threw.
			writer?.Close();

			output_sw.Close();
		}

		// StringWriter keeps its buffer after Close, so the text is still returned.
		return output_sw.ToString();
	}

	public virtual void ReadXml(System.Xml.XmlReader reader)
	{
		// The outer element is consumed, then each child is dispatched by name. Order does not
		// matter, and a repeated element overwrites the earlier value.
		reader.ReadStartElement();

		while (reader.IsStartElement())
		{
			string Name = reader.Name;

			if (Name == StringTable.ywn(33910))
			{
				this.title = reader.ReadElementString();
				continue;
			}

			if (Name == StringTable.ywn(33938))
			{
				this.payload = reader.ReadElementString();
				continue;
			}

			if (Name == StringTable.ywn(33930))
			{
				// The key is loaded into the existing provider instead of creating a new one.
				SecurityHelpers.ReadRsaXmlKey(this.provider, reader, StringTable.ywn(33930));
				continue;
			}

			if (Name == StringTable.ywn(33954))
			{
				this.keyBytes = SecurityHelpers.ReadNamedBase64Element(reader, StringTable.ywn(33954));
				continue;
			}

			if (Name == StringTable.ywn(33970))
			{
				this.ivBytes = SecurityHelpers.ReadNamedBase64Element(reader, StringTable.ywn(33970));
				continue;
			}

			if (Name == StringTable.ywn(33950))
			{
				// Invariant culture matches the format that WriteXml uses.
				this.version = int.Parse(reader.ReadElementString(), System.Globalization.CultureInfo.InvariantCulture);
				continue;
			}

			if (Name == StringTable.ywn(33987))
			{
				this.isEnabled = bool.Parse(reader.ReadElementString());
				continue;
			}

			if (Name == StringTable.ywn(34031))
			{
				this.protection = (CryptoSettings)System.Enum.Parse(typeof(CryptoSettings), reader.ReadElementString());
				continue;
			}

			if (Name == StringTable.ywn(34044))
			{
				this.isLocked = bool.Parse(reader.ReadElementString());
				continue;
			}

			// Any unrecognised child stops the read, and its name is formatted into the message.
			string message = StringTable.ywn(34034);

			throw new System.InvalidOperationException(string.Format(message, reader.Name));
		}

		reader.ReadEndElement();
	}

	public virtual void WriteXml(
		System.Xml.XmlWriter writer,
		bool forClient
		)
	{
		writer.WriteStartElement(StringTable.ywn(34087));

		writer.WriteElementString(StringTable.ywn(34138), Title);
		// The payload is written only for the client form. The forClient flag is also passed on to
		// the RSA key writer.
		if (forClient)
		{
			writer.WriteElementString(
				StringTable.ywn(34158), Payload
				);
		}

		SecurityHelpers.WriteRsaXmlKey(
			Provider,
			writer,
			StringTable.ywn(34174), forClient
			);

		writer.WriteElementString(
			StringTable.ywn(34162),
			this.Version.ToString(
				System.Globalization.CultureInfo.InvariantCulture
				)
			);
		// Reading KeyBytes or IvBytes here may run key preparation first.
		writer.WriteElementString(
			StringTable.ywn(34182), Convert.ToBase64String(KeyBytes)
			);
		writer.WriteElementString(
			StringTable.ywn(34198), Convert.ToBase64String(IvBytes)
			);

		// The flag is written only when true. On read, a missing element leaves the field as it
		// was.
		if (IsEnabled)
		{
			writer.WriteElementString(
				StringTable.ywn(34215),
				this.IsEnabled.ToString(
					System.Globalization.CultureInfo.InvariantCulture
					)
				);
		}

		// Protection is written only when it is non-zero.
		if (Protection != 0)
		{
			writer.WriteElementString(StringTable.ywn(34227), Protection.ToString());
		}

		// The flag is written only when false. A locked object writes nothing for it, so reading
		// depends on the existing field value.
		if (!IsLocked)
		{
			writer.WriteElementString(
				StringTable.ywn(34256),
				IsLocked.ToString(
					System.Globalization.CultureInfo.InvariantCulture
					)
				);
		}

		writer.WriteEndElement();
	}
}
