using System;

namespace EltaTo.SNEBS.DNS
{
    /// <summary>
    /// 
    /// The identity of one service on the bus: software and hardware serial numbers, service
    /// class, service ID and port, IP address, about path, nice name and network distance.
    /// 
    /// A record is identified by its Key, made of the software serial number and the service ID.
    /// 
    /// </summary>
    public class SNEBSPeerCore
    {
        #region Internal fields
        private string _swSerialNo = "";
        private string _hwSerialNo = "";
        private string _svcClass = "";
        private string _svcID = "";
        private int _svcPort = SNEBSConstants.SNEBS_SERVICE_PORT_NONEAVAILABLE;
        private string _ipAddress = "";
        private string _aboutPath = "";
        /// <summary>
        /// Empty until a nice name is set; NiceName then reads as the software serial number.
        /// </summary>
        private string _niceName = "";
        private int _distance = 0;
        #endregion

        #region Public properties
        /// <summary>
        /// Software serial number, kept upper-case.
        /// </summary>
        public string SwSerialNo
        {
            get { return _swSerialNo; }
            set { _swSerialNo = Clean(value).ToUpper(); }
        }

        /// <summary>
        /// Hardware serial number.
        /// </summary>
        public string HwSerialNo
        {
            get { return _hwSerialNo; }
            set { _hwSerialNo = Clean(value); }
        }

        /// <summary>
        /// Service class.
        /// </summary>
        public string SvcClass
        {
            get { return _svcClass; }
            set { _svcClass = Clean(value); }
        }

        /// <summary>
        /// Service ID.
        /// </summary>
        public string SvcID
        {
            get { return _svcID; }
            set { _svcID = Clean(value); }
        }

        /// <summary>
        /// The service port.
        /// </summary>
        public int SvcPort
        {
            get { return _svcPort; }
            set { _svcPort = value; }
        }

        /// <summary>
        /// The IP address the peer was heard from.
        /// </summary>
        public string IPAddress
        {
            get { return _ipAddress; }
            set { _ipAddress = Clean(value); }
        }

        /// <summary>
        /// An optional path to additional information.
        /// </summary>
        public string AboutPath
        {
            get { return _aboutPath; }
            set { _aboutPath = Clean(value); }
        }

        /// <summary>
        /// The user friendly name; the software serial number until a nice name is set.
        /// </summary>
        public string NiceName
        {
            get { return _niceName.Length > 0 ? _niceName : _swSerialNo; }
            set { _niceName = Clean(value); }
        }

        /// <summary>
        /// Network distance to the peer.
        /// </summary>
        public int Distance
        {
            get { return _distance; }
            set { _distance = value; }
        }

        /// <summary>
        /// The key of the record, or "" while it has no software serial number or service ID.
        /// </summary>
        public string Key
        {
            get
            {
                if (_swSerialNo.Length == 0 || _svcID.Length == 0) return "";
                return CreateKey(_swSerialNo, _svcID);
            }
        }
        #endregion

        #region Constructors
        /// <summary>
        /// Creates an empty SNEBSPeerCore.
        /// </summary>
        public SNEBSPeerCore()
        {
        }

        /// <summary>
        /// Creates a new SNEBSPeerCore.
        /// </summary>
        /// <param name="swSerialNo">Software serial number.</param>
        /// <param name="hwSerialNo">Hardware serial number.</param>
        /// <param name="svcClass">Service class.</param>
        /// <param name="svcID">Service ID.</param>
        /// <param name="svcPort">The service port.</param>
        /// <param name="ipAddress">The IP Address of the SNEBS Instance.</param>
        /// <param name="aboutPath">An optional path to deliver additional information.</param>
        /// <param name="niceName">The user friendly name.</param>
        /// <param name="distance">Network distance to the SNEBS enabled device.</param>
        public SNEBSPeerCore(
                string swSerialNo,
                string hwSerialNo,
                string svcClass,
                string svcID,
                int svcPort,
                string ipAddress,
                string aboutPath,
                string niceName,
                int distance)
        {
            SwSerialNo = swSerialNo;
            HwSerialNo = hwSerialNo;
            SvcClass = svcClass;
            SvcID = svcID;
            SvcPort = svcPort;
            IPAddress = ipAddress;
            AboutPath = aboutPath;
            NiceName = niceName;
            Distance = distance;
        }

        /// <summary>
        /// Creates a new SNEBSPeerCore from an existing one.
        /// </summary>
        /// <param name="record">Existing instance.</param>
        public SNEBSPeerCore(SNEBSPeerCore record)
        {
            if (record == null) throw new ArgumentNullException("Record cannot be null.");
            _swSerialNo = record._swSerialNo;
            _hwSerialNo = record._hwSerialNo;
            _svcClass = record._svcClass;
            _svcID = record._svcID;
            _svcPort = record._svcPort;
            _ipAddress = record._ipAddress;
            _aboutPath = record._aboutPath;
            _niceName = record._niceName;
            _distance = record._distance;
        }
        #endregion

        #region Public methods
        /// <summary>
        /// Makes the key of a record: the software serial number and the service ID, upper-case.
        /// </summary>
        /// <param name="swSerialNo">Software serial number.</param>
        /// <param name="svcID">Service ID.</param>
        /// <returns>The key</returns>
        public static string CreateKey(string swSerialNo, string svcID)
        {
            if (string.IsNullOrEmpty(Clean(swSerialNo))) throw new ArgumentException("Software serial number missing.", "swSerialNo");
            if (string.IsNullOrEmpty(Clean(svcID))) throw new ArgumentException("Service ID missing.", "svcID");

            // Not ':', which splits a destination header line.
            return Clean(swSerialNo).ToUpper() + "|" + Clean(svcID).ToUpper();
        }

        /// <summary>
        /// True when the software serial number, service class and service ID are all set.
        /// </summary>
        public bool IsValid()
        {
            return _swSerialNo.Length > 0 && _svcClass.Length > 0 && _svcID.Length > 0;
        }

        /// <summary>
        /// True when the software serial number is the same, trimmed and ignoring case.
        /// </summary>
        public bool IsSwSerialNoSameAs(string swSerialNo)
        {
            return IsSame(_swSerialNo, swSerialNo);
        }

        /// <summary>
        /// True when the hardware serial number is the same, trimmed and ignoring case.
        /// </summary>
        public bool IsHwSerialNoSameAs(string hwSerialNo)
        {
            return IsSame(_hwSerialNo, hwSerialNo);
        }

        /// <summary>
        /// True when the service class is the same, trimmed and ignoring case.
        /// </summary>
        public bool IsSvcClassSameAs(string svcClass)
        {
            return IsSame(_svcClass, svcClass);
        }

        /// <summary>
        /// True when the service ID is the same, trimmed and ignoring case.
        /// </summary>
        public bool IsSvcIDSameAs(string svcID)
        {
            return IsSame(_svcID, svcID);
        }

        /// <summary>
        /// True when the two records have different software serial numbers (ignoring case).
        /// </summary>
        public static bool IsDifferent_SwSerialNo(SNEBSPeerCore recordA, SNEBSPeerCore recordB)
        {
            CheckNotNull(recordA, recordB);
            return !recordA.IsSwSerialNoSameAs(recordB.SwSerialNo);
        }

        /// <summary>
        /// True when the two records have different hardware serial numbers (ignoring case).
        /// </summary>
        public static bool IsDifferent_HwSerialNo(SNEBSPeerCore recordA, SNEBSPeerCore recordB)
        {
            CheckNotNull(recordA, recordB);
            return !recordA.IsHwSerialNoSameAs(recordB.HwSerialNo);
        }

        /// <summary>
        /// True when the two records have different service classes (ignoring case).
        /// </summary>
        public static bool IsDifferent_SvcClass(SNEBSPeerCore recordA, SNEBSPeerCore recordB)
        {
            CheckNotNull(recordA, recordB);
            return !recordA.IsSvcClassSameAs(recordB.SvcClass);
        }

        /// <summary>
        /// True when the two records have different service IDs (ignoring case).
        /// </summary>
        public static bool IsDifferent_SvcID(SNEBSPeerCore recordA, SNEBSPeerCore recordB)
        {
            CheckNotNull(recordA, recordB);
            return !recordA.IsSvcIDSameAs(recordB.SvcID);
        }

        /// <summary>
        /// True when the two records have different service ports.
        /// </summary>
        public static bool IsDifferent_SvcPort(SNEBSPeerCore recordA, SNEBSPeerCore recordB)
        {
            CheckNotNull(recordA, recordB);
            return recordA.SvcPort != recordB.SvcPort;
        }

        /// <summary>
        /// True when the two records have different IP addresses.
        /// </summary>
        public static bool IsDifferent_IPAddress(SNEBSPeerCore recordA, SNEBSPeerCore recordB)
        {
            CheckNotNull(recordA, recordB);
            return recordA.IPAddress != recordB.IPAddress;
        }

        /// <summary>
        /// True when the two records have different about paths.
        /// </summary>
        public static bool IsDifferent_AboutPath(SNEBSPeerCore recordA, SNEBSPeerCore recordB)
        {
            CheckNotNull(recordA, recordB);
            return recordA.AboutPath != recordB.AboutPath;
        }

        /// <summary>
        /// True when the two records have different nice names.
        /// </summary>
        public static bool IsDifferent_NiceName(SNEBSPeerCore recordA, SNEBSPeerCore recordB)
        {
            CheckNotNull(recordA, recordB);
            return recordA.NiceName != recordB.NiceName;
        }

        /// <summary>
        /// True when the two records have different distances.
        /// </summary>
        public static bool IsDifferent_Distance(SNEBSPeerCore recordA, SNEBSPeerCore recordB)
        {
            CheckNotNull(recordA, recordB);
            return recordA.Distance != recordB.Distance;
        }

        /// <summary>
        /// Records are equal when their keys are; a record without a key is equal only to itself.
        /// </summary>
        public override bool Equals(object obj)
        {
            var record = obj as SNEBSPeerCore;
            if (record == null) return false;
            if (ReferenceEquals(this, record)) return true;
            return Key.Length > 0 && Key == record.Key;
        }

        /// <summary>
        /// The hash of the Key.
        /// </summary>
        public override int GetHashCode()
        {
            return Key.GetHashCode();
        }

        /// <summary>
        /// A short summary for log lines: nice name, key, service class, IP address and port.
        /// </summary>
        public override string ToString()
        {
            return "\"" + NiceName + "\" " + Key + " [" + SvcClass + " " + IPAddress + ":" + SvcPort + "]";
        }
        #endregion

        #region Private methods
        private static string Clean(string value)
        {
            return value == null ? "" : value.Trim();
        }

        private static bool IsSame(string value, string other)
        {
            return string.Equals(value, Clean(other), StringComparison.OrdinalIgnoreCase);
        }

        private static void CheckNotNull(SNEBSPeerCore recordA, SNEBSPeerCore recordB)
        {
            if (recordA == null) throw new ArgumentNullException("recordA");
            if (recordB == null) throw new ArgumentNullException("recordB");
        }
        #endregion
    }
}
