/*
 * Holds the Tidsbanken connection settings and the manager that hands out the sync handlers.
 * TidsbankenSyncConnectionInfo is read from the ConnectionInfo XML string when a sync starts. The
 * password and API key are stored in that XML as 3DES-encrypted bytes and kept in memory as plain
 * text. TidsbankenSyncManager maps each supported RegistryTypes value to a handler that reads
 * SyncConnectionInfo, Connection and MSLog from it.
 */
using System.Collections.Generic;
using System.Text;
using System.Xml.Serialization;
using Fennotor.Common.Utils.MSLog;
using Fennotor.Interop.UniV3.UserConnections;
using Fennotor.Common.Utils;
using Fennotor.Sync.Tidsbanken;


namespace Fennotor.Sync.Tidsbanken
{   
    [XmlType("ConnectionInfo")]
    public class TidsbankenSyncConnectionInfo
    {
        /// <summary>
        /// These plain-text values are used in code. XmlIgnore keeps them out of the XML, where the
        /// encrypted byte properties below take over their element names.
        /// </summary>
        [XmlIgnore][XmlElement] public string UserPassword { get; set; } = string.Empty;
        [XmlIgnore][XmlElement] public string APIKey { get; set; } = string.Empty;
        
        [XmlElement] public string ApiURL { get; set; }
        [XmlElement] public string UserName { get; set; }

        [XmlElement("UserPassword")]
        public byte[] EncryptedPasswordBytes
        {
            // Each time the serializer reads this property, the current plain text is encrypted
            // with the shared KEY and IV. XmlSerializer writes the resulting bytes as base64.
            get { return CryptoUtils.Encrypt3DES(Encoding.UTF8.GetBytes(UserPassword), KEY, IV); }
            set
            {
                // Bytes that fail to decrypt leave an empty password instead of stopping the load.
                try
                {
                    var bytes = CryptoUtils.Decrypt3DES(value, KEY, IV);
                    UserPassword = Encoding.UTF8.GetString(bytes);
                }
                catch (System.Security.Cryptography.CryptographicException)
                {
                    UserPassword = "";
                }
            }
        }

        [XmlElement("APIKey")]
        public byte[] EncryptedKeyPasswordBytes
        {
            // The API key uses the same scheme. The handlers send it with every POST.
            get { return CryptoUtils.Encrypt3DES(Encoding.UTF8.GetBytes(APIKey), KEY, IV); }
            set
            {
                try
                {
                    var bytes = CryptoUtils.Decrypt3DES(value, KEY, IV);
                    APIKey = Encoding.UTF8.GetString(bytes);
                }
                catch (System.Security.Cryptography.CryptographicException)
                {
                    APIKey = "";
                }
            }
        }

        [XmlElement] public bool ActivateImport { get; set; }
        [XmlElement] public string ImportAktiviteterToField { get; set; }
        [XmlElement] public bool ActivateFakturaRecalculate { get; set; }
        [XmlElement] public bool ActivateOrderPublishing { get; set; }
        [XmlElement] public bool LonnsartAsTimeart { get; set; }
        [XmlElement] public bool UploadProjectResponsable { get; set; }
        [XmlElement] public bool UploadProjectDepartment { get; set; }
        [XmlElement] public bool UploadEmployeeDepartment { get; set; }
        [XmlElement] public List<int> ActiveEmployeeOnTidsbankenList { get; set; }
        [XmlElement] public bool DeactivateOrdersSynchronization { get; set; }
        /// <summary>
        /// Defaults to true, so XML without this element keeps employee status export on. The bool
        /// flags above default to false.
        /// </summary>
        [XmlElement] public bool ExportEmployeeStatus { get; set; } = true;
        
        // Replace with the deployment's key material.
        internal static byte[] KEY = new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08, 0x09, 0x0a, 0x0b, 0x0c, 0x0d, 0x0e, 0x0f, 0x10, 0x11, 0x12, 0x13, 0x14, 0x15, 0x16, 0x17, 0x18 };
        /// <summary>
        /// KEY (24 bytes) and IV (8 bytes) serve both encrypted properties. Values written under
        /// other key material will not decrypt correctly, and a CryptographicException then leaves
        /// the value empty.
        /// </summary>
        internal static byte[] IV = new byte[] { 0x01, 0x02, 0x03, 0x04, 0x05, 0x06, 0x07, 0x08 };
    }

    public class TidsbankenSyncManager : SyncManager
    {
        /// <summary>
        /// Null until SyncStarting runs. Every handler dereferences it in DoSync.
        /// </summary>
        public TidsbankenSyncConnectionInfo SyncConnectionInfo { get; protected set; }

        public TidsbankenSyncManager()
        {

        }

        public TidsbankenSyncManager(ISyncSettingProvider syncSettingProvider, IUniClientConnection connection, string connectionInfo) : base(syncSettingProvider, connection, connectionInfo)
        {
            Connection      = connection;
            ConnectionInfo  = connectionInfo;
        }

        public override int[] GetSupportedSyncHandlerTypes()
        {
            // Lists six of the seven RegistryTypes values; SyncHourTypes is left out.
            return new int[] { (int)RegistryTypes.SyncSetup, (int)RegistryTypes.SyncEmployees, (int)RegistryTypes.SyncProjects, (int)RegistryTypes.SyncOrders, (int)RegistryTypes.SyncHour, (int)RegistryTypes.SyncImport};
        }

        public override ISyncHandler GetSyncRegisterHandler(int type)
        {
            switch (type)
            {

                case (int)RegistryTypes.SyncProjects:
                    return new TidsbankenProjectSyncHandler(this);
                case (int)RegistryTypes.SyncOrders:
                    return new TidsbankenOrderSyncHandler(this);
                case (int)RegistryTypes.SyncEmployees:
                    return new TidsbankenEmployeeSyncHandler(this);
                case (int)RegistryTypes.SyncHour:
                    return new TidsbankenHourSyncHandler(this);
                case (int)RegistryTypes.SyncImport:
                    return new TidsbankenImportSyncHandler(this);
                case (int)RegistryTypes.SyncSetup:
                    return new SetupSyncHandler(this);
                default:
                    // Any other value, such as SyncHourTypes (3), ends here and throws
                    // SyncHandlerTypeNotSupportedException.
                    throw new SyncHandlerTypeNotSupportedException();
            }
        }

        protected override bool SyncStarting()
        {
            // The settings are re-read from the XML on each start, so changes take effect on the
            // next run. Deserializing goes through the encrypted setters above, which restore the
            // password and API key.
            SyncConnectionInfo = SerializeUtils.FromXmlString<TidsbankenSyncConnectionInfo>(ConnectionInfo);
            return true;
        }

        public void InitLogObject()
        {
            // Handlers write their errors through MSLog, which this creates over the same
            // connection.
            MSLog = new MSLog(Connection, 1700, "1.0");
        }


    }
}
