/*
 * Reads the module's configuration from an XML file under the application base directory into a
 * SyteRelSettings snapshot, and collects every registered IRecipientSource implementation.
 * OnApplicationStart runs these steps in order: store the instance, load settings, then load
 * sources. The static Settings, Sources and GetRecipientSource members depend on that call having
 * run; before it, Sources is null and both lookups throw. SyteRelSettings builds an RSA provider
 * from the broker's public modulus and exponent when the config has them. CryptoService stays null
 * when the key is absent or cannot be loaded. The module also supplies its administration tree
 * node and unique name.
 */
using System;
using System.Text;
using System.IO;
using System.Security.Cryptography;

using StarSuite.Core.Modules;

namespace SyteRel.Core
{
    [Serializable]
    public class SyteRelSettings
    {
        /// <summary>
        /// RSAKeyValue XML layout for FromXmlString, which expects base64 modulus and exponent. The
        /// values are inserted as they are, with no escaping.
        /// </summary>
        private static readonly string RSA_KEY_VALUE_XML = 
            "<RSAKeyValue><Modulus>{0}</Modulus><Exponent>{1}</Exponent></RSAKeyValue>";

        private string m_brokerAddress;
        private string m_defaultFromAddress;
        private string m_defaultFromName;
        private string m_goMailUrl;
        private string m_goMailImageUrl;
        private string m_syteRelFromAddress;
        private string m_mailServer;
        private Encoding m_encoding;
        private string m_brokerIp;

        /// <summary>
        /// Null when no key is configured or the key failed to load, so callers must check
        /// CryptoService before encrypting.
        /// </summary>
        private RSACryptoServiceProvider m_rsa;

        internal SyteRelSettings(string brokerAddress, string defaultFromAddress, string defaultFromName,
            string goMailUrl, string goMailImageUrl, string syteRelFromAddress, string mailServer,
            string encoding, string brokerIp, SettingsData.RSAKeyValueRow rsaKeyValue)
        {
            m_brokerAddress = brokerAddress;
            m_defaultFromAddress = defaultFromAddress;
            m_defaultFromName = defaultFromName;
            m_goMailUrl = goMailUrl;
            m_goMailImageUrl = goMailImageUrl;
            m_syteRelFromAddress = syteRelFromAddress;
            m_mailServer = mailServer;
            // GetEncoding throws for a null or unknown name. The exception escapes the constructor
            // and LoadSettings, so m_settings keeps its earlier value.
            m_encoding = Encoding.GetEncoding(encoding);
            m_brokerIp = brokerIp;

            if (rsaKeyValue != null)
            {
                m_rsa = new RSACryptoServiceProvider();

                try
                {
                    // A malformed modulus or exponent makes FromXmlString throw, which is handled
                    // by the catch below.
                    m_rsa.FromXmlString(String.Format(RSA_KEY_VALUE_XML, rsaKeyValue.Modulus,
                        rsaKeyValue.Exponent));
                }
                catch (Exception e)
                {
                    StarSuite.Core.LogHandler.WriteLogEntry("Cannot load RSA key, encryption disabled. Please "
                        + "check your configuration.\n\n" + e.Message,StarSuite.Core.LogEntryType.Error);
                    // Reset to null so that CryptoService reports encryption as disabled, instead
                    // of handing out the provider with its own generated key pair.
                    this.m_rsa = null;
                }
            }
        }

        public RSACryptoServiceProvider CryptoService
        {
            get { return m_rsa; }
        }

        public string BrokerAddress
        {
            get { return m_brokerAddress; }
        }

        public string BrokerIP
        {
            get { return m_brokerIp; }
        }

        public string SyteRelFromAddress
        {
            get { return m_syteRelFromAddress; }
        }

        public string MailServer
        {
            get { return m_mailServer; }
        }

        public Encoding Encoding
        {
            get { return m_encoding; }
        }

        public string GoMailImageURL
        {
            get { return m_goMailImageUrl; }
        }

        public string DefaultFromAddress
        {
            get { return m_defaultFromAddress; }
        }

        public string GoMailURL
        {
            get { return m_goMailUrl; }
        }

        public string DefaultFromName
        {
            get { return m_defaultFromName; }
        }
    }

    [ModuleDisplayAttribute(true, true)]
    public class SyteRelModule : IModule
    {
        /// <summary>
        /// Static state is shared by all instances. Each OnApplicationStart call replaces it, and
        /// the last call wins.
        /// </summary>
        private static SyteRelModule m_instance;
        private static SyteRelSettings m_settings;
        private static RecipientSourceCollection m_sources;

        #region IModule Members

        /// <summary>
        /// This function is called when an application is starting. It will load
        /// the settings etc.
        /// </summary>
        public void OnApplicationStart(ModuleContext context)
        {
            m_instance = this;
            // Settings load before sources. If LoadSettings throws, LoadSources never runs and
            // Sources stays null.
            this.LoadSettings();
            LoadSources();
        }

        public static SyteRelModule Instance
        {
            get { return m_instance; }
        }

        public static SyteRelSettings Settings
        {
            get { return m_settings; }
        }

        public static RecipientSourceCollection Sources
        {
            get { return m_sources; }
        }

        public void LoadSettings()
        {
            SettingsData data = new SettingsData();
            // Fixed path relative to the application base directory. ReadXml throws if the file is
            // missing or malformed.
            string file = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, @"Torletia\SyteRel\SyteRel.config");

            data.ReadXml(file);
            // With no SyteRel row, the earlier settings are kept, which is null on first start.
            if (data.SyteRel.Rows.Count > 0)
            {
                SettingsData.SyteRelRow settings = (SettingsData.SyteRelRow)data.SyteRel.Rows[0];
                SettingsData.RSAKeyValueRow rsaKeyValue = null;

                // Only the first broker key row and its first RSAKeyValue row are used. A broker
                // key with no RSAKeyValue row makes the [0] index throw.
                if (settings.GetBrokerPublicKeyRows().Length > 0)
                {
                    SettingsData.BrokerPublicKeyRow brokerPublicKey = settings.GetBrokerPublicKeyRows()[0];
                    rsaKeyValue = brokerPublicKey.GetRSAKeyValueRows()[0];

                }

                m_settings = new SyteRelSettings(settings.BrokerAddress, settings.DefaultFromAddress,
                    settings.DefaultFromName, settings.GoMailURL,
                    settings.GoMailImageURL, settings.SyteRelFromAddress, settings.MailServer, settings.Encoding,
                    settings.BrokerIP, rsaKeyValue);
            }
        }

        private static void LoadSources()
        {
            // Each call builds a new collection instead of adding to the old one.
            m_sources = new RecipientSourceCollection();

            object[] instances = StarSuite.Core.Settings.GetInstancesOfBaseType(typeof(IRecipientSource));

            // The foreach casts each returned object to IRecipientSource, so an object that does
            // not implement it throws InvalidCastException.
            foreach (IRecipientSource instance in instances)
                m_sources.Add(instance);
        }

        /// <summary>
        /// This function will get the recipient source by name
        /// </summary>
        public static IRecipientSource GetRecipientSource(string name)
        {
            // Linear scan with ordinal, case-sensitive comparison. With duplicate names the first
            // source added wins. It returns null when nothing matches.
            foreach (IRecipientSource source in m_sources)
            {
                if (source.Name == name)
                    return source;
            }
            return null;
        }

        public static IRecipientSource GetRecipientSource(Guid id)
        {
            // Same scan as the name lookup, matching on ID. The first match is returned.
            foreach (IRecipientSource source in m_sources)
            {
                if (source.ID == id)
                    return source;
            }
            return null;
        }

        #endregion

        #region IModule Members


        public ModuleTreeNode AdministrationNode
        {
            get
            {
                // A new node with an empty child collection is built on every read, and it uses
                // UniqueName as its key.
                return new ModuleTreeNode(
                "SyteRel™", // Title
                "~/Torletia/SyteRel/Menu.ascx", // navigateUrl
                null, // Page NavigationUrl
                "~/Torletia/SyteRel/Images/SmallModuleIcon.gif",
                "~/Torletia/SyteRel/Images/LargeModuleIcon.gif", UniqueName, null, new ModuleTreeNodeCollection());
            }
        }
        #endregion

        #region IModule Members


        public string UniqueName
        {
            // Constant identifier that is also passed into the administration node.
            get { return "syterel"; }
        }

        #endregion

    }
}
