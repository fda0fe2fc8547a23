using System;

namespace EltaTo.SNEBS.DNS
{
    /// <summary>
    /// 
    /// A DNS peer is defined by a core class SNEBSPeerCore, to which we add the 
    /// "RunningSince" and "LastActivity" parameters, as well as a duplication 
    /// counter through messages id ("MsgSeqNo").
    /// 
    /// </summary>
    public class SNEBSPeer : SNEBSPeerCore
    {
        #region Internal fields
        /// <summary>
        /// The DateTime the peer was started.
        /// </summary>
        private DateTime _runningSince = DateTime.MinValue;

        /// <summary>
        /// The DateTime we had last activity for this peer.
        /// </summary>
        private DateTime _lastActivity = DateTime.Now;

        /// <summary>
        /// The last message sequence number. Used to detect duplicate messages.
        /// </summary>
        private int _msgSeqNo = -1;

        /// <summary>
        /// Counts how often messages are out of sequence (happens sometimes due to UDP packets being delayed, but it doesn't make it irrelevant - e.g. when Stats arrive out of sequence).
        /// </summary>
        private int _countMessagesOutOfSequence;
        #endregion

        #region Public properties
        public DateTime RunningSince
        {
            get
            {
                return _runningSince;
            }
            set
            {
                _runningSince = value;
            }
        }

        public DateTime LastActivity
        {
            get
            {
                return _lastActivity;
            }
            set
            {
                _lastActivity = value;
            }
        }

        public int MsgSeqNo
        {
            get
            {
                return _msgSeqNo;
            }
            set
            {
                // Values below -1 are clamped to -1, so -1 is the lowest stored value.
                if (value < -1)
                {
                    _msgSeqNo = -1;
                }
                else
                {
                    // A number lower than the stored one is a message out of sequence.
                    if (value < _msgSeqNo)
                    {
                        _countMessagesOutOfSequence++;
                    }
                    _msgSeqNo = value;
                }
            }
        }

        /// <summary>
        /// Counts how often messages are out of sequence (happens sometimes due to UDP packets being delayed, but it doesn't make it irrelevant - e.g. when Stats arrive out of sequence).
        /// </summary>
        public int CountMessagesOutOfSequence
        {
            // The counter has no setter: MsgSeqNo's setter counts each number lower than the last.
            get
            {
                return _countMessagesOutOfSequence;
            }
        }
        #endregion

        /// <summary>
        /// Creates a new SNEBSPeer.
        /// </summary>
        public SNEBSPeer()
        {
        }

        /// <summary>
        /// Creates a new SNEBSPeer.
        /// </summary>
        /// <param name="swSerialNo">Software serial number. </param>
        /// <param name="hwSerialNo">Hardware serial number.</param>
        /// <param name="svcClass">Service class.</param>
        /// <param name="svcID">Service ID.</param>
        /// <param name="svcPort">The service port.</param>
        /// <param name="ipAddress">The IP Adress of the SNEBS Instance (forced by message sender itself)</param>
        /// <param name="aboutPath">An optional path to deliver additional information, for instance to retrieve a list of Media database instances for a Media Server host</param>
        /// <param name="niceName">The user friendly name (e.g. if a SNEBS enabled device was renamed).</param>
        /// <param name="distance">Network distance to the SNEBS enabled device.</param>
        /// <param name="runningSince">DateTime the peer was started. This can be used to detect restarting peers.</param>
        public SNEBSPeer(
                string swSerialNo,
                string hwSerialNo,
                string svcClass,
                string svcID,
                int svcPort,
                string ipAddress,
                string aboutPath,
                string niceName,
                int distance,
                DateTime runningSince)
                : base(
                swSerialNo,
                hwSerialNo,
                svcClass,
                svcID,
                svcPort,
                ipAddress,
                aboutPath,
                niceName,
                distance)
        {
            RunningSince = runningSince;
            // LastActivity is reset to now, whatever the caller knew about the peer.
            LastActivity = DateTime.Now;
        }

        /// <summary>
        /// Creates a new SNEBSPeer instance from an existing one.
        /// 
        /// Used to deep copy.
        /// </summary>
        /// <param name="record">Existing instance.</param>
        public SNEBSPeer(SNEBSPeer record)
            : base(record)
        {
            // The copy sets RunningSince and LastActivity here. MsgSeqNo and the out-of-sequence
            // counter are not copied by this constructor, so copies start at -1 and 0.
            if (record == null) throw new ArgumentNullException("Record cannot be null.");
            RunningSince = record.RunningSince;
            // The copy keeps the original's LastActivity, so copies returned by lookups report
            // true age.
            LastActivity = record.LastActivity;
        }

        #region Public methods
        /// <summary>
        /// 
        /// Compares the RunningSince of two SNEBSPeers and returns if they are different.
        /// 
        /// </summary>
        /// <param name="recordA">SNEBSPeer</param>
        /// <param name="recordB">SNEBSPeer</param>
        /// <returns>True if different</returns>
        public static bool IsDifferent_RunningSince(SNEBSPeer recordA, SNEBSPeer recordB)
        {
            if (recordA == null) throw new ArgumentNullException("recordA");
            if (recordB == null) throw new ArgumentNullException("recordB");

            // Compared exactly, so a restart gives a new value even when every other field
            // matches.
            return !recordA.RunningSince.Equals(recordB.RunningSince);
        }

        /// <summary>
        /// 
        /// Compares two SNEBSPeers and returns if they are different.
        /// 
        /// This does not use the last activity as criteria.
        /// </summary>
        /// <param name="recordA">SNEBSPeer</param>
        /// <param name="recordB">SNEBSPeer</param>
        /// <returns>True if different</returns>
        public static bool IsDifferent(SNEBSPeer recordA, SNEBSPeer recordB)
        {
            // Null arguments throw, so callers must check for null first.
            if (recordA == null) throw new ArgumentNullException("recordA");
            if (recordB == null) throw new ArgumentNullException("recordB");

            // Every identity field, IP address, name, distance and start time counts. LastActivity
            // and MsgSeqNo do not.
            if (SNEBSPeerCore.IsDifferent_SwSerialNo(recordA, recordB))
            {
                return true;
            }
            if (SNEBSPeerCore.IsDifferent_HwSerialNo(recordA, recordB))
            {
                return true;
            }
            if (SNEBSPeerCore.IsDifferent_SvcClass(recordA, recordB))
            {
                return true;
            }
            if (SNEBSPeerCore.IsDifferent_SvcID(recordA, recordB))
            {
                return true;
            }
            if (SNEBSPeerCore.IsDifferent_SvcPort(recordA, recordB))
            {
                return true;
            }
            if (SNEBSPeerCore.IsDifferent_IPAddress(recordA, recordB))
            {
                return true;
            }

            if (SNEBSPeerCore.IsDifferent_AboutPath(recordA, recordB))
            {
                return true;
            }

            if (SNEBSPeerCore.IsDifferent_NiceName(recordA, recordB))
            {
                return true;
            }

            if (SNEBSPeerCore.IsDifferent_Distance(recordA, recordB))
            {
                return true;
            }

            if (IsDifferent_RunningSince(recordA, recordB))
            {
                return true;
            }
            return false;
        }

        /// <summary>
        /// 
        /// Compares two SNEBSPeers and returns if they are different.
        /// 
        /// Only compares the IPAddress
        /// </summary>
        /// <param name="recordA">SNEBSPeer</param>
        /// <param name="recordB">SNEBSPeer</param>
        /// <returns>True if different</returns>
        public static bool IsDifferent_OnlyIPAddress(SNEBSPeer recordA, SNEBSPeer recordB)
        {
            if (recordA == null) throw new ArgumentNullException("recordA");
            if (recordB == null) throw new ArgumentNullException("recordB");

            // Returns true only when every other field matches and the IP address alone differs.
            // Any other difference returns false.
            if (SNEBSPeerCore.IsDifferent_SwSerialNo(recordA, recordB))
            {
                return false;
            }
            if (SNEBSPeerCore.IsDifferent_HwSerialNo(recordA, recordB))
            {
                return false;
            }
            if (SNEBSPeerCore.IsDifferent_SvcClass(recordA, recordB))
            {
                return false;
            }
            if (SNEBSPeerCore.IsDifferent_SvcID(recordA, recordB))
            {
                return false;
            }
            if (SNEBSPeerCore.IsDifferent_SvcPort(recordA, recordB))
            {
                return false;
            }

            if (SNEBSPeerCore.IsDifferent_AboutPath(recordA, recordB))
            {
                return false;
            }

            if (SNEBSPeerCore.IsDifferent_NiceName(recordA, recordB))
            {
                return false;
            }

            if (SNEBSPeerCore.IsDifferent_Distance(recordA, recordB))
            {
                return false;
            }

            if (IsDifferent_RunningSince(recordA, recordB))
            {
                return false;
            }
            // The IP address is checked last so that any other difference returns false first.
            if (SNEBSPeerCore.IsDifferent_IPAddress(recordA, recordB))
            {
                return true;
            }

            return false;
        }
        #endregion
    }
}
