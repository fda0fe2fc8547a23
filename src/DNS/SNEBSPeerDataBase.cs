using System;
using System.Collections.Generic;
using Alvotor.Logging;
using Alvotor.Utilities.Extensions;

namespace EltaTo.SNEBS.DNS
{
    /// <summary>
    /// 
    /// Provides basic database operations on a repository of SNEBSPeer.
    /// 
    /// </summary>
    public class SNEBSPeerDatabase : ILookup
    {
        #region Internal fields
        /// <summary>
        /// The repository of SNEBSPeer.
        /// </summary>
        private Dictionary<string, SNEBSPeer> _records = new Dictionary<string, SNEBSPeer>();
        /// <summary>
        /// The repository of historical SNEBSPeer.
        /// </summary>
        private Dictionary<string, SNEBSPeer> _historicalRecords = new Dictionary<string, SNEBSPeer>();
        #endregion

        #region Events
        /// <summary>
        /// JoinDelegate delegate event
        /// </summary>
        protected JoinDelegate _onJoin;
        /// <summary>
        /// JoinDelegate event
        /// </summary>
        public event JoinDelegate OnJoin
        {
            // Add and remove go through _eventLocker so that notifiers can take a consistent
            // snapshot of the delegate.
            add
            {
                lock (_eventLocker)
                {
                    _onJoin += value;
                }
            }
            remove
            {
                lock (_eventLocker)
                {
                    // Removing null clears every subscriber of this event at once.
                    if (value == null) { _onJoin = null; } else { _onJoin -= value; }
                }
            }
        }
        /// <summary>
        /// Invokes declared 'OnJoin' event
        /// </summary>
        /// <param name="record">SNEBS Peer</param>
        protected virtual void NotifyOnJoin(SNEBSPeer record)
        {
            JoinDelegate handler;
            // The handler is copied under the lock and invoked outside it, so subscribers may
            // unsubscribe during the call without deadlocking.
            lock (_eventLocker) { handler = _onJoin; }
            if (handler != null)
            {
                // Subscribers receive a copy, so changes they make do not reach the stored record.
                handler(new SNEBSPeer(record));
            }
        }
        /// <summary>
        /// UpdateDelegate delegate event
        /// </summary>
        protected UpdateDelegate _onUpdate;
        /// <summary>
        /// UpdateDelegate event
        /// </summary>
        public event UpdateDelegate OnUpdate
        {
            add
            {
                lock (_eventLocker)
                {
                    _onUpdate += value;
                }
            }
            remove
            {
                lock (_eventLocker)
                {
                    if (value == null) { _onUpdate = null; } else { _onUpdate -= value; }
                }
            }
        }
        /// <summary>
        /// Notifies when an existing DNSRecord changed its attributes in a significant way.
        /// </summary>
        /// <param name="record">DNS Record</param>
        protected virtual void NotifyOnUpdate(SNEBSPeer record)
        {
            UpdateDelegate handler;
            lock (_eventLocker) { handler = _onUpdate; }
            if (handler != null)
            {
                handler(new SNEBSPeer(record));
            }
        }

        /// <summary>
        /// Triggers when a DNS peer leaves
        /// </summary>
        protected LeaveDelegate _onLeave;
        /// <summary>
        /// LeaveDelegate event
        /// </summary>
        public event LeaveDelegate OnLeave
        {
            add
            {
                lock (_eventLocker)
                {
                    _onLeave += value;
                }
            }
            remove
            {
                lock (_eventLocker)
                {
                    if (value == null) { _onLeave = null; } else { _onLeave -= value; }
                }
            }
        }
        /// <summary>
        /// Notifies when an existing DNSRecord is deleted.
        /// </summary>
        /// <param name="record">DNS Record</param>
        protected virtual void NotifyOnLeave(SNEBSPeer record)
        {
            LeaveDelegate handler;
            lock (_eventLocker) { handler = _onLeave; }
            if (handler != null)
            {
                handler(new SNEBSPeer(record));
            }
        }
        #endregion


        #region ILog
        /// <summary>
        /// LogMessageSource source of log messages.
        /// </summary>
        private LogMessageSource _logSource = new LogMessageSource("SNEBS", "DNS Database");
        /// <summary>
        /// Gets or sets the source of log messages.
        /// </summary>
        /// <value>The log source.</value>
        public LogMessageSource LogSource
        {
            get { return _logSource; }
            set { _logSource = value; }
        }

        /// <summary>
        /// LogLevel of filtering used to determine if a message should be logged or not.
        /// </summary>
        public LogLevel _logFilter = LogLevel.WARNING;
        /// <summary>
        /// Gets or sets the log filter which defines at which level messages may be logged. 
        /// </summary>
        /// <value>The LogFilter</value>
        public LogLevel LogFilter
        {
            get { return _logFilter; }
            set { _logFilter = value; }
        }

        /// <summary>
        /// Logs a message via the logger.
        /// </summary>
        /// <param name="message">The message to log.</param>
        /// <param name="level">The log level of the message.</param>
        protected void Log(string message, LogLevel level = LogLevel.Status3)
        {
            // Messages below the filter level are dropped. The default Status3 level only gets
            // logged if it ranks at or above the WARNING filter.
            if (level < _logFilter) return;

            Logger.GetInstance().Log(new LogMessage(_logSource, message, level));
        }
        #endregion

        /// <summary>
        /// Mutex access to event handlers
        /// </summary>
        protected object _eventLocker = new object();

        /// <summary>
        /// The maximum time allowed between a 1st advertisement and a 2nd advertisement requiring us to update the record database.
        /// 
        /// This prevents us from updating a record that is different but has been there for a long time, and as such is valid.
        /// </summary>
        private static int DELAY_UPDATEDNSRECORD = 9000;

        /// <summary>
        /// Adds a SNEBSPeer to the repository.
        /// </summary>
        /// <param name="record">SNEBSPeer</param>
        /// <returns>True if a new record was added or an existing record was updated.</returns>
        public bool AddUpdate(SNEBSPeer record)
        {
            // Null or invalid records are ignored, raise no event and return false.
            if (record == null) return false;
            if (record.IsValid() == false) return false;
            
            // Add/update record

            bool modifiedJoin = true;
            bool modifiedUpdate = false;

			lock (_records)
			{
				SNEBSPeer foundRecord = null;

				// Records are keyed on record.Key. Two announcements with the same key go through
				// the update path instead of being added twice.
				if (_records.TryGetValue(record.Key, out foundRecord)==true)
				{
					modifiedJoin = false;

					if (SNEBSPeer.IsDifferent(record, foundRecord) == true)
					{
						string extraText = "";

						// A stored record whose last activity is older than the delay is replaced
						// by any differing announcement, even one that differs only in IP address.
						if (foundRecord.LastActivity.AddMilliseconds(DELAY_UPDATEDNSRECORD) < DateTime.Now)
						{
							// *WE HAVE TO DELETE THE OLD RECORD*
							// NB: It doesn't really matter at what time we had a least one advertisement, the latest we should use to delete an old record.
							// 
							_records.Remove(foundRecord.Key);

							// A copy is stored so that the caller's instance does not alias the
							// table entry.
							record = new SNEBSPeer(record);
							_records.Add(record.Key, record);
							modifiedUpdate = true;
							extraText = "(Record is old)";
						}
						else if (SNEBSPeer.IsDifferent_OnlyIPAddress(record, foundRecord) == false)
						{
							_records.Remove(foundRecord.Key);

							record = new SNEBSPeer(record);
							_records.Add(record.Key, record);
							modifiedUpdate = true;
							extraText = "(Record has changes other than IP Address)";
						}

						if (modifiedUpdate == true)
						{
							Log("Updated record : " + record + extraText);
						}
						else
						{
							Log("Record NOT updated : " + record);
						}
					}
					else
					{
						// An identical announcement only moves LastActivity forward. That
						// timestamp is what FindOldPeers relies on.
						foundRecord.LastActivity = DateTime.Now;
						Log("Refreshed record : " + record);
					}
				}
				else
				{
					// A brand-new record is stored as the caller's own instance, without a copy.
					_records.Add(record.Key, record);
					Log("Added record : " + record);
				}
			}

			// Add/update historical record
            lock(_historicalRecords)
			{
				SNEBSPeer foundRecord = null;
			
				if (_historicalRecords.TryGetValue(record.Key, out foundRecord)==true)
				{
					// History is replaced on any difference, so it always holds the latest
					// announcement seen, even one that was not applied to _records.
					if (SNEBSPeer.IsDifferent(record, foundRecord) == true)
					{
						_historicalRecords.Remove(foundRecord.Key);

						record = new SNEBSPeer(record);
						_historicalRecords.Add(record.Key, record);
					}
				}
				else
				{
					_historicalRecords.Add(record.Key, record);
				}
			}

            // Notify
            if (modifiedJoin == true)
            {
                NotifyOnJoin(record);
            }
            else
            {
                NotifyOnUpdate(record);
            }

            return modifiedJoin || modifiedUpdate;
        }
        
        /// <summary>
        /// Deletes a SNEBSPeer from the repository.
        /// </summary>
        /// <param name="record">SNEBSPeer</param>
        public void Delete(SNEBSPeer record)
        {
            if (record == null) return;

            // Remove from records
            SNEBSPeer foundRecord = null;

			lock(_records)
			{
				// TryGetValue captures the record before removal so the leave event carries the
				// peer's details.
				_records.TryGetValue(record.Key, out foundRecord);
				_records.Remove(record.Key);
			}
            // Notify if removed
            if (foundRecord != null)
            {
                // Nothing is logged or raised when the key was not present.
                Log("Removed record : " + foundRecord.Key);
                NotifyOnLeave(foundRecord);
            }
        }

		/// <summary>
		/// Removes all SNEBSPeer from the repository.
		/// </summary>
		public void Clear()
		{
			// Remove from records
            lock (_records)
            {
                // OnLeave handlers run while _records is locked, so a handler that calls back into
                // this database from another thread will block.
                foreach (string key in _records.Keys)
                {
                    SNEBSPeer foundRecord = null;
                    if (_records.TryGetValue(key, out foundRecord) == true)
                    {
                        NotifyOnLeave(foundRecord);
                       
                    }
                }
                _records.Clear();
            }
            Log("Removed all records");
        }

        /// <summary>
        /// Find a SNEBSPeer instance based on its serial number.
        /// 
        /// The record returned is a guaranteed FIRST match only.
        /// </summary>
        /// <param name="swSerialNo">Software serial number.</param>
        /// <returns>SNEBSPeer</returns>
        public SNEBSPeer FindPeer(string swSerialNo)
        {
            if (string.IsNullOrEmpty(swSerialNo)) return null;

            lock (_records)
            {
                foreach (string key in _records.Keys)
                {
                    SNEBSPeer record;

                    if (_records.TryGetValue(key, out record))
                    {
                        // Returns the first match in dictionary enumeration order, which is not
                        // defined.
                        if (record.IsSwSerialNoSameAs(swSerialNo))
                        {
                            return new SNEBSPeer(record);
                        }
                    }
                }
            }

            return null;
        }

        /// <summary>
        /// Find a SNEBSPeer instance based on its serial number and service id.
        /// 
        /// As there can be only one SvcID per software serial number, this only returns one record.
        /// </summary>
        /// <param name="swSerialNo">Software serial number.</param>
        /// <param name="svcID">Service ID.</param>
        /// <returns>SNEBSPeer</returns>
        public SNEBSPeer FindPeer(string swSerialNo, string svcID)
        {
            string key;

            try
            {
                // If CreateKey throws on the given arguments, the method returns null instead of
                // propagating.
                key = SNEBSPeerCore.CreateKey(swSerialNo, svcID);
            }
            catch(Exception)
            {
                return null;
            }

            lock (_records)
            {
                SNEBSPeer record;

                if (_records.TryGetValue(key, out record))
                {
                    return new SNEBSPeer(record);
                }
                return null;
            }
        }

        /// <summary>
        /// Find a set of SNEBSPeer instances based on the service id.
        /// </summary>
        /// <param name="svcID">Service ID.</param>
        /// <returns>List of SNEBSPeer</returns>
        public List<SNEBSPeer> FindPeers(string svcID)
        {
            // A null or empty ID returns null, while no matches returns an empty list.
            if (string.IsNullOrEmpty(svcID)) return null;

            List<SNEBSPeer> records = new List<SNEBSPeer>();

            lock (_records)
            {
                foreach (string key in _records.Keys)
                {
                    SNEBSPeer record;

                    if (_records.TryGetValue(key, out record))
                    {
                        if (record.IsSvcIDSameAs(svcID))
                        {
                            records.Add(new SNEBSPeer(record));
                        }
                    }
                }
            }

            return records;
        }

        /// <summary>
        /// Lists all SNEBSPeer from the database.
        /// </summary>
        /// <returns>List of SNEBSPeer</returns>
        public List<SNEBSPeer> ListAllPeers()
        {
            lock (_records)
            {
                List<SNEBSPeer> records = new List<SNEBSPeer>();

                foreach (SNEBSPeer record in _records.Values)
                {
                    records.Add(new SNEBSPeer(record));
                }
                return records;
            }
        }

        /// <summary>
        /// 
        /// Find a list of records that were updated specified time ago.
        /// 
        /// You can use it to prune inactive records.
        /// </summary>
        public List<SNEBSPeer> FindOldPeers(TimeSpan lastActivityOlderThan)
        {
            List<SNEBSPeer> peers = new List<SNEBSPeer>();

            lock (_records)
            {
                foreach (string key in _records.Keys)
                {
                    SNEBSPeer record;

                    if (_records.TryGetValue(key, out record))
                    {
                        // A record is "old" when its LastActivity plus the span is earlier than
                        // now. For example, with 30 s, a peer last seen 31 s ago is returned.
                        if (record.LastActivity.AddSeconds(lastActivityOlderThan.TotalSeconds) < DateTime.Now)
                        {
                            peers.Add(new SNEBSPeer(record));
                        }
                    }
                }
            }


            return peers;
        }

        /// <summary>
        /// Find a NiceName instance based on its serial number and service id.
        /// 
        /// As there can be only one SvcID per software serial number, this only
        /// returns one result.
        /// </summary>
        /// <param name="swSerialNo">Software serial number.</param>
        /// <param name="svcID">Service ID.</param>
        /// <returns>NiceName</returns>
        public string FindNiceName(string swSerialNo, string svcID)
        {
            string key;

            try
            {
                key = SNEBSPeerCore.CreateKey(swSerialNo, svcID);
            }
            catch (Exception)
            {
                // Returns an empty string, never null, both when the key cannot be built and when
                // the peer is unknown.
                return "";
            }

            lock (_historicalRecords)
            {
                SNEBSPeer record;

                // The lookup uses the history table, so renamed peers report their latest nice
                // name even after removal.
                if (_historicalRecords.TryGetValue(key, out record))
                {
                    return record.NiceName;
                }
                return "";
            }
        }
    }
}
