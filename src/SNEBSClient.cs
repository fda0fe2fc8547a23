/*
 * Announces a local service on a fixed UDP multicast group, keeps a database of the peers heard
 * there, and relays application messages between them. Incoming packets go through
 * OnPacketReceived, which drops malformed, self-sent and repeated messages. It then either handles
 * the join, ping, update and leave control commands or passes the payload on as an application
 * message. A single MultiTimer, started in the constructor, runs the periodic update broadcast,
 * the peer-expiry scan, the network-interface check and the retrying start. It also delivers the
 * join, update, leave and message events as one-shot tasks. The State property, guarded by its own
 * lock, decides which of Start, AlwaysStart and Stop may act. Changing an identity property while
 * the server is active triggers a join, leave or update broadcast.
 */
using System;
using System.Net;
using System.Net.NetworkInformation;
using System.Collections.Generic;

using Alvotor.Logging;
using Alvotor.Utilities;
using Alvotor.Utilities.Machine;
using Alvotor.Utilities.MultiTimer;
using Alvotor.Sockets;
using Alvotor.Sockets.UDP;

using EltaTo.SNEBS.DNS;

namespace EltaTo.SNEBS
{
    /// <summary>
    /// Service discovery and management client
    /// </summary>
    public class SNEBSClient : ITransmission, DNS.ILookup, IDisposable
    {
        #region Private (shared) Constants
        
        /// <summary>
        /// Number of recent sequence numbers kept per peer key in _previousMessages;
        /// IsDuplicateMessage trims each list back to this length, so a sequence number seen more
        /// than 100 messages ago from the same peer is accepted again.
        /// </summary>
        private static int PREVIOUSMESSAGECOUNT = 100;

        #endregion
        
        #region Private Constants

        /// <summary>
        /// Delays in milliseconds that SendUpdate(int) uses as the upper bound of a random wait: a
        /// reply to a join waits 0–2999 ms, a reply to a ping 0–4999 ms, and a local property
        /// change 0–6999 ms.
        /// </summary>
        private const int DELAY_NONE = 0;
        private const int DELAY_ONJOIN = 3000; // in milliseconds
        private const int DELAY_ONPING = 500 * 10; // in milliseconds
        private const int DELAY_ONUPDATE = 500 * 14; // in milliseconds

        /// <summary>
        /// Retrying start: the first attempt runs after 100 ms, and each later attempt follows 1000
        /// ms after the previous one.
        /// </summary>
        private const int TASKDELAY_START_FIRST = 100;
        private const int TASKDELAY_START_SUBSQ = 1000;

        /// <summary>
        /// The periodic update broadcast first fires after 16500 ms and then every 16500 ms; each
        /// firing adds a further random 0–999 ms before the update is actually sent.
        /// </summary>
        private const int TASKDELAY_UPDATE_FIRST = 500 * 33;
        private const int TASKDELAY_UPDATE_SUBSQ = 500 * 33;
        private const int TASKDELAY_UPDATE_RANDOM = 1000;

        /// <summary>
        /// The peer-expiry scan waits 10 s before its first run and then repeats every 5 s.
        /// </summary>
        private const int TASKDELAY_DNSDATABASE_CHECK_FIRST = 10000;
        private const int TASKDELAY_DNSDATABASE_CHECK_SUBSQ = 5 * 1000;

        /// <summary>
        /// The network-interface check runs at once when Start schedules it and then once a minute.
        /// </summary>
        private const int TASKDELAY_NICCHANGE_FIRST = 0;
        private const int TASKDELAY_NICCHANGE_SUBSQ = 60 * 1000;

        #endregion

        #region Private Fields

        /// <summary>
        /// Guards every event delegate field, so adding or removing handlers never races with the
        /// Notify methods copying the delegate.
        /// </summary>
        protected object _eventLocker = new object();

        #endregion
        
        #region Private (helper class) RestartStatistics

        /// <summary>
        /// Carried as the Data of the retrying start task: Count is the number of failed attempts
        /// so far, and Limit is the number allowed, where zero or less means retry without end.
        /// </summary>
        private class RestartStatistics
        {
            public int Limit;
            public int Count;

            public RestartStatistics ()
            {

            }
        }

        #endregion        
        
        #region Public Events

        protected JoinDelegate _onJoin;
        /// <summary>
        /// Removing a null handler clears every subscriber at once instead of doing nothing; the
        /// same rule holds for every event below.
        /// </summary>
        public event JoinDelegate OnJoin
        {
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
                    if (value == null)
                    {
                        _onJoin = null;
                    }
                    else
                    {
                        _onJoin -= value;
                    }
                }
            }
        }

        /// <summary>
        /// Copies the delegate under the lock, then queues a zero-delay, run-once, highest-priority
        /// timer task that calls it. The handler therefore runs from the timer and not inside the
        /// caller. Nothing is queued when there are no subscribers or when either argument is null.
        /// </summary>
        protected virtual void NotifyOnJoin(MultiTimer timer, SNEBSPeer record)
        {
            JoinDelegate handler;
            lock (_eventLocker)
            {
                handler = _onJoin;
            }
            if (handler != null && timer != null && record != null)
            {
                
                Log("Notifying Peer Joined (" + record.ToString() + ")", LogLevel.INFO);
                timer.Add(new MultiTimer.TimerTask(0, 0, MultiTimer.RepeatBehavior.Never,
                    (MultiTimer.TimerTask task) =>
                    {
                        handler(record);
                    }, "Notify Peer Joined", MultiTimer.TaskPriority.Highest, null));
            }
        }

        protected UpdateDelegate _onUpdate;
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
                    if (value == null)
                    {
                        _onUpdate = null;
                    }
                    else
                    {
                        _onUpdate -= value;
                    }
                }
            }
        }

        /// <summary>
        /// Same dispatch as NotifyOnJoin: the delegate is copied under the lock and called from a
        /// one-shot timer task.
        /// </summary>
        protected virtual void NotifyOnUpdate(MultiTimer timer, SNEBSPeer record)
        {
            UpdateDelegate handler;
            lock (_eventLocker)
            {
                handler = _onUpdate;
            }
            if (handler != null && timer != null && record != null)
            {               
                
                Log("Notifying Peer Updated (" + record.ToString() + ")", LogLevel.INFO);
                timer.Add(new MultiTimer.TimerTask(0, 0, MultiTimer.RepeatBehavior.Never,
                    (MultiTimer.TimerTask task) =>
                    {
                        handler(record);
                    }, "Notify Peer Updated", MultiTimer.TaskPriority.Highest, null));
            }
        }

        protected LeaveDelegate _onLeave;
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
                    if (value == null)
                    {
                        _onLeave = null;
                    }
                    else
                    {
                        _onLeave -= value;
                    }
                }
            }
        }

        /// <summary>
        /// Same dispatch as NotifyOnJoin, used when the database reports that a peer has gone.
        /// </summary>
        protected virtual void NotifyOnLeave(MultiTimer timer, SNEBSPeer record)
        {
            LeaveDelegate handler;
            lock (_eventLocker)
            {
                handler = _onLeave;
            }
            if (handler != null && timer != null && record != null)
            {
                Log("Notifying Peer Left (" + record.ToString() + ")", LogLevel.INFO);
                timer.Add(new MultiTimer.TimerTask(0, 0, MultiTimer.RepeatBehavior.Never,
                    (MultiTimer.TimerTask task) =>
                    {
                        handler(record);
                    }, "Notify Peer Left", MultiTimer.TaskPriority.Highest, null));
            }
        }

        protected SNEBSMessageDelegate _onMessage;
        public event SNEBSMessageDelegate OnMessage
        {
            add
            {
                lock (_eventLocker)
                {
                    _onMessage += value;
                }
            }
            remove
            {
                lock (_eventLocker)
                {
                    if (value == null)
                    {
                        _onMessage = null;
                    }
                    else
                    {
                        _onMessage -= value;
                    }
                }
            }
        }

        /// <summary>
        /// Queues application messages accepted by OnPacketReceived to subscribers through a
        /// one-shot timer task, so the receive callback does not wait for handler code.
        /// </summary>
        protected virtual void NotifyOnMessage(MultiTimer timer, SNEBSMessage message)
        {
            SNEBSMessageDelegate handler;
            lock (_eventLocker)
            {
                handler = _onMessage;
            }
            if (handler != null && timer != null && message != null)
            {               
                Log("Notifying Message Received (" + message.ToString() + ")", LogLevel.INFO);
                timer.Add(new MultiTimer.TimerTask(0, 0, MultiTimer.RepeatBehavior.Never,
                    (MultiTimer.TimerTask task) =>
                    {
                        handler(message);
                    }, "Notify Message Received", MultiTimer.TaskPriority.Highest, null));
            }
        }

        public delegate void NetworkChangeDelegate(string[] ipAddresses);
        protected NetworkChangeDelegate _onNetworkChange;
        public event NetworkChangeDelegate OnNetworkChange
        {
            add
            {
                lock (_eventLocker)
                {
                    _onNetworkChange += value;
                }
            }
            remove
            {
                lock (_eventLocker)
                {
                    if (value == null)
                    {
                        _onNetworkChange = null;
                    }
                    else
                    {
                        _onNetworkChange -= value;
                    }
                }
            }
        }

        /// <summary>
        /// Unlike the peer events, this one is called directly on the caller's thread with a fresh
        /// list of local addresses. Its first entry is always the wildcard address.
        /// </summary>
        protected virtual void NotifyOnNetworkChange()
        {
            NetworkChangeDelegate handler;
            lock (_eventLocker)
            {
                handler = _onNetworkChange;
            }
            if (handler != null)
            {
                handler.Invoke(SNEBSClient.GetListenableIPAddresses());
            }
        }

        public delegate void StateChangeDelegate(SNEBSClientState state);
        protected StateChangeDelegate _onStateChange;
        public event StateChangeDelegate OnStateChange
        {
            add
            {
                lock (_eventLocker)
                {
                    _onStateChange += value;
                }
            }
            remove
            {
                lock (_eventLocker)
                {
                    if (value == null)
                    {
                        _onStateChange = null;
                    }
                    else
                    {
                        _onStateChange -= value;
                    }
                }
            }
        }

        /// <summary>
        /// Called directly, not through the timer, so a handler runs inside whichever call changed
        /// State.
        /// </summary>
        protected virtual void NotifyOnStateChange(SNEBSClientState state)
        {
            StateChangeDelegate handler;
            lock (_eventLocker)
            {
                handler = _onStateChange;
            }
            if (handler != null)
            {
                handler.Invoke(state);
            }
        }

        public delegate void NiceNameSynchronizedDelegate(string niceName);
        protected NiceNameSynchronizedDelegate _onNiceNameSynchronized;
        public event NiceNameSynchronizedDelegate OnNiceNameSynchronized
        {
            add
            {
                lock (_eventLocker)
                {
                    _onNiceNameSynchronized += value;
                }
            }
            remove
            {
                lock (_eventLocker)
                {
                    if (value == null)
                    {
                        _onNiceNameSynchronized = null;
                    }
                    else
                    {
                        _onNiceNameSynchronized -= value;
                    }
                }
            }
        }

        /// <summary>
        /// Not raised for a null name; called directly after the nice name has been overwritten
        /// from a peer's update.
        /// </summary>
        protected virtual void NotifyOnNiceNameSynchronized(string niceName)
        {
            NiceNameSynchronizedDelegate handler = null;
            lock (_eventLocker)
            {
                handler = _onNiceNameSynchronized;
            }
            if (handler != null && niceName != null)
            {
                handler.Invoke(niceName);
            }
        }

        #endregion

        #region Logging

        private LogMessageSource _logSource = new LogMessageSource("SNEBS", "Client");
        public LogMessageSource LogSource
        {
            get
            {
                return _logSource;
            }
            set
            {
                _logSource = value;
            }
        }

        public LogLevel _logFilter = LogLevel.WARNING;
        public LogLevel LogFilter
        {
            get
            {
                return _logFilter;
            }
            set
            {
                _logFilter = value;
            }
        }

        /// <summary>
        /// Messages below the filter are dropped here. With the default WARNING filter, all
        /// INFO-level progress lines in this class are discarded unless LogFilter is lowered.
        /// </summary>
        protected void Log(string message, LogLevel level = LogLevel.INFO)
        {
            if (level < _logFilter)
            {
                return;
            }
            Logger.GetInstance().Log(new LogMessage(_logSource, message, level));
        }

        /// <summary>
        /// Passes straight through to the timer's, server's or database's own filter, so each part
        /// can be made more or less talkative without affecting the others.
        /// </summary>
        public LogLevel LogFilterTimer
        {
            get
            {
                return _timer.LogFilter;
            }
            set
            {
                _timer.LogFilter = value;
            }
        }

        public LogLevel LogFilterServer
        {
            get
            {
                return _server.LogFilter;
            }
            set
            {
                _server.LogFilter = value;
            }
        }

        public LogLevel LogFilterDatabase
        {
            get
            {
                return _database.LogFilter;
            }
            set
            {
                _database.LogFilter = value;
            }
        }

        #endregion

        #region Public Properties

        #region Read-only Properties

        /// <summary>
        /// The local peer's own record. Its fields are sent in every outgoing message, and incoming
        /// messages are compared against it to spot our own traffic and messages addressed to us.
        /// </summary>
        private SNEBSPeerCore _mydnsrecord = new SNEBSPeerCore();
        public SNEBSPeerCore DNSRecord
        {
            get
            {
                return _mydnsrecord;
            }
        }

        /// <summary>
        /// Changing the software serial number while active sends a leave under the old identity,
        /// then a join under the new one. Peers can then drop the old entry rather than treating
        /// the new one as an update. Null, empty or unchanged values are ignored.
        /// </summary>
        public string SwSerialNo
        {
            get
            {
                return _mydnsrecord.SwSerialNo;
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    return;
                }

                if (_mydnsrecord.IsSwSerialNoSameAs(value))
                {
                    return;
                }

                bool alreadyRunning = _server.Active;
                if (alreadyRunning)
                {
                    SendLeave();
                }
                _mydnsrecord.SwSerialNo = value;
                if (alreadyRunning)
                {
                    SendJoin();
                }
            }
        }

        /// <summary>
        /// Unlike the other string setters, an empty string is accepted here; only null and
        /// unchanged values are ignored. A change while active is announced with a randomly delayed
        /// update.
        /// </summary>
        public string HwSerialNo
        {
            get
            {
                return _mydnsrecord.HwSerialNo;
            }
            set
            {
                if (value == null)
                {
                    return;
                }

                if (_mydnsrecord.IsHwSerialNoSameAs(value))
                {
                    return;
                }

                _mydnsrecord.HwSerialNo = value;
                if (_server.Active)
                {
                    SendUpdate(DELAY_ONUPDATE);
                }
            }
        }

        public string SvcClass
        {
            get
            {
                return _mydnsrecord.SvcClass;
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    return;
                }

                if (_mydnsrecord.IsSvcClassSameAs(value))
                {
                    return;
                }

                _mydnsrecord.SvcClass = value;
                if (_server.Active)
                {
                    SendUpdate(DELAY_ONUPDATE);
                }
            }
        }

        /// <summary>
        /// A new service ID is announced with an immediate join rather than a delayed update.
        /// </summary>
        public string SvcID
        {
            get
            {
                return _mydnsrecord.SvcID;
            }
            set
            {
                if (string.IsNullOrEmpty(value))
                {
                    return;
                }

                if (_mydnsrecord.IsSvcIDSameAs(value))
                {
                    return;
                }

                _mydnsrecord.SvcID = value;
                if (_server.Active)
                {
                    SendJoin();
                }
            }
        }

        public int SvcPort
        {
            get
            {
                return _mydnsrecord.SvcPort;
            }
            set
            {
                if (_mydnsrecord.SvcPort == value)
                {
                    return;
                }                
                
                _mydnsrecord.SvcPort = value;
                if (_server.Active)
                {
                    SendUpdate(DELAY_ONUPDATE);
                }
            }
        }

        /// <summary>
        /// Address the multicast server binds to. It defaults to the wildcard address and is also
        /// copied into every outgoing message's IP field. Setting it while active restarts the
        /// client: Stop sends a leave and Start rebinds and joins.
        /// </summary>
        private IPAddress _ipaddress = IPAddress.Any;
        public IPAddress IPAddress
        {
            get
            {
                return _ipaddress;
            }
            set
            {
                _ipaddress = value;
                
                if (_server.Active)
                {
                    Stop();
                    Start();
                }
            }
        }

        public string AboutPath
        {
            get
            {
                return _mydnsrecord.AboutPath;
            }
            set
            {
                if (value == null)
                {
                    return;
                }

                // The comparison uses the trimmed input, so a value that differs only by
                // surrounding whitespace counts as unchanged and sends nothing.
                if (_mydnsrecord.AboutPath.Equals(value.Trim()))
                {
                    return;
                }

                _mydnsrecord.AboutPath = value;
                
                if (_server.Active)
                {
                    SendUpdate(DELAY_ONUPDATE);
                }
            }
        }

        public string NiceName
        {
            get
            {
                return _mydnsrecord.NiceName;
            }
            set
            {
                if (value == null)
                {
                    return;
                }

                if (_mydnsrecord.NiceName.Equals(value.Trim()))
                {
                    return;
                }

                _mydnsrecord.NiceName = value;
                
                if (_server.Active)
                {
                    SendUpdate(DELAY_ONUPDATE);
                }
            }
        }

        /// <summary>
        /// When true, an update from a peer with the same software serial number but a different
        /// nice name overwrites the local nice name (see the SNEBSUPDATE branch of
        /// OnPacketReceived).
        /// </summary>
        private bool _synchronizeNiceName = false;
        public bool SynchronizeNiceName
        {
            get
            {
                return _synchronizeNiceName;
            }
            set
            {
                _synchronizeNiceName = value;
            }
        }

        public int Distance
        {
            get
            {
                return _mydnsrecord.Distance;
            }
            set
            {
                if (_mydnsrecord.Distance == value)
                {
                    return;
                }

                _mydnsrecord.Distance = value;
                
                if (_server.Active)
                {
                    SendUpdate(DELAY_ONUPDATE);
                }
            }
        }

        #endregion

        /// <summary>
        /// Set again in the constructor and sent with every message as the sender's start time.
        /// </summary>
        private DateTime _runningSince = DateTime.Now;
        public DateTime RunningSince
        {
            get
            {
                return _runningSince;
            }
        }

        #endregion

        #region Private Fields

        private object _stateLocker = new object();
        /// <summary>
        /// State is read and written under _stateLocker. The setter raises OnStateChange after
        /// leaving the lock and passes a fresh read of State, so a handler can safely read or
        /// change State.
        /// </summary>
        private SNEBSClientState _state = SNEBSClientState.Stopped;
        public SNEBSClientState State
        {
            get
            {
                lock (_stateLocker)
                {
                    return _state;
                }
            }
            private set
            {
                lock (_stateLocker)
                {
                    _state = value;
                }
                NotifyOnStateChange(State);
            }
        }

        /// <summary>
        /// Kept so SendEventMsg can ask the timer to run the interface check at once after a send
        /// fails.
        /// </summary>
        private MultiTimer.TimerTask _taskCheckIP;

        private int lastMsgSeqNo = 0;
        /// <summary>
        /// Yields 1, 2, … 10000 and then 0 before starting over at 1. A value of 0 is ignored by
        /// IsDuplicateMessage on the receiving side, so that one message per cycle is never treated
        /// as a repeat.
        /// </summary>
        private int NextMsgSeqNo()
        {
            lastMsgSeqNo++;
            if (lastMsgSeqNo > 10000)
            {
                lastMsgSeqNo = 0;
            }
            return lastMsgSeqNo;
        }

        #endregion

        #region Public Constructors (& Destructor)

        private SNEBSPeerDatabase _database = new SNEBSPeerDatabase();
        private UdpServerMulticast _server = new UdpServerMulticast();
        private MultiTimer _timer = new MultiTimer(100);
        /// <summary>
        /// Maps a peer key to its most recent message sequence numbers, newest first; used only by
        /// IsDuplicateMessage and RemovePreviousMessages.
        /// </summary>
        private Dictionary<string, List<int>> _previousMessages = new Dictionary<string, List<int>>();

        /// <summary>
        /// svcClass and svcID must not be null, since Trim is called on them; blank values get
        /// generated names instead.
        /// </summary>
        public SNEBSClient(string svcClass, string svcID, int svcPort)
        {
            // SNEBS uses a fixed multi-cast group and port
            _server.Group = "230.26.35.3";
            _server.Port = 5350;

            // set-up the networking's callback event handler 
            _server.OnPacketReceived += OnPacketReceived;

            // set default values
            _runningSince = DateTime.Now;

			// The software serial number is always generated here: a one-letter platform code,
			// with X for any other OS, followed by a random number from 0 to 9998. Because _server
			// is not active yet, these property setters store values without sending anything.
			string platformCode = "X";
			switch (Platform.GetOS())
			{
				case Platform.OS.Windows: platformCode = "W"; break;
				case Platform.OS.Unix:    platformCode = "U"; break;
				case Platform.OS.Mac:     platformCode = "M"; break;
			}
            var rnd = new Random();
			SwSerialNo = platformCode + "Rnd_SwSN-" + rnd.Next(9999).ToString();
			if (string.IsNullOrEmpty(svcClass.Trim()))
			{
				SvcClass = "Rnd_SvcClass-" + rnd.Next(9999).ToString();
			}
			else
			{
				SvcClass = svcClass;
			}
			if (string.IsNullOrEmpty(svcID.Trim()))
			{
				SvcID = "Rnd_SvcID-" + rnd.Next(9999).ToString();
			}
			else
			{
				SvcID = svcID;
			}
			SvcPort = svcPort;

            // The timer runs from construction until Dispose, so notifications and the retrying
            // start task work even before the client is running.
            _timer.Start();
        }

        #endregion

        #region Public (IDisposable interface implementation) Methods

        /// <summary>
        /// Stops the client, which sends a leave if it is running, before stopping the timer that
        /// carries its tasks.
        /// </summary>
        public void Dispose()
        {
            Stop();
            _timer.Stop();
        }

        #endregion

        #region Public (DNS.ILookup interface implementation) Methods

        /// <summary>
        /// These lookups read the peer database directly and do not depend on whether the client is
        /// running.
        /// </summary>
        public SNEBSPeer FindPeer(string swSerialNo)
        {
            return _database.FindPeer(swSerialNo);
        }

        public SNEBSPeer FindPeer(string swSerialNo, string svcID)
        {
            return _database.FindPeer(swSerialNo, svcID);
        }

        public List<SNEBSPeer> FindPeers(string svcID)
        {
            return _database.FindPeers(svcID);
        }

        public List<SNEBSPeer> ListAllPeers()
        {
            return _database.ListAllPeers();
        }

        public string FindNiceName(string swSerialNo, string svcID)
        {
            return _database.FindNiceName(swSerialNo, svcID);
        }

        #endregion

        #region Public Control Methods

        /// <summary>
        /// Called only from Start (while Stopped) and from the retrying start task. The record is
        /// checked before the socket is opened, and the server must be listening before the join
        /// goes out, because SendEventMsg sends nothing while the server is inactive.
        /// </summary>
        private void InternalStart()
        {
            Log("Starting...", LogLevel.INFO);

            try
            {
                if (!_mydnsrecord.IsValid())
                {
                    throw new Exception("SNEBS client DNS record invalid.");
                }
                
                _server.IPAddress = _ipaddress;
                _server.Listen();

                SendJoin();

                // The timer is cleared before the three repeating tasks are added, so they are not
                // queued on top of tasks left from an earlier run.
                _timer.Clear();
                _timer.Add(NewTask_SendUpdate());
                _timer.Add(_taskCheckIP = NewTask_ScanLocalNICs()); 
                _timer.Add(NewTask_ScanDNSDatabase());

                // Database events are routed through the Notify methods, so subscribers receive
                // them from timer tasks.
                _database.OnJoin += (SNEBSPeer record) =>
                {
                    NotifyOnJoin(_timer, record);
                };
                _database.OnUpdate += (SNEBSPeer record) =>
                {
                    NotifyOnUpdate(_timer, record);
                };
                _database.OnLeave += (SNEBSPeer record) =>
                {
                    NotifyOnLeave(_timer, record);
                };

                // all started
                State = SNEBSClientState.Running;
                Log("Started.", LogLevel.INFO);
            }
            catch (Exception e)
            {
                // The exception is logged and rethrown: Start passes it to its caller, and the
                // retrying start task catches it and counts a failed attempt.
                Log("Unable to start (" + e.Message + ")", LogLevel.ERROR);
                throw e;
            }
        }

        /// <summary>
        /// The database is emptied and the repeating tasks removed first. The leave is sent before
        /// the server stops because SendEventMsg only transmits while the server is active.
        /// </summary>
        private void InternalStop()
        {
            Log("Stopping...", LogLevel.INFO);

            _database.Clear();
            _database.OnJoin -= null;
            _database.OnUpdate -= null;
            _database.OnLeave -= null;

            _timer.RemoveAllRepeatingTasks();

            SendLeave();

            _server.Stop();

            State = SNEBSClientState.Stopped;
            Log("Stopped.", LogLevel.INFO);
        }

        // ITransmission
        public bool Start()
        {
            switch (State)
            {
                case SNEBSClientState.Stopped:
                    {
                        InternalStart();
                        return true;
                    }
                case SNEBSClientState.Starting:
                    {
                        return false;
                    }
                case SNEBSClientState.Running:
                    {
                        return false;
                    }
                case SNEBSClientState.Stopping:
                    {
                        return false;
                    }
                default:
                    {
                        return false;
                    }
            }
        }

        // ITransmission
        public bool AlwaysStart(int retryLimit = 30)
        {
            return AlwaysStart(false, retryLimit);
        }

        /// <summary>
        /// Schedules a repeating timer task instead of starting at once, and returns true only if
        /// the client was Stopped. State stays Starting until an attempt succeeds, the limit is
        /// reached or Stop asks for cancellation. With a limit of 0, as used by the interface
        /// check, attempts go on without end.
        /// </summary>
        private bool AlwaysStart(bool restarting, int retryLimit = 0)
        {
            switch (State)
            {
                case SNEBSClientState.Stopped:
                    {
                        Log("Starting (guaranteed)...", LogLevel.INFO);

                        State = SNEBSClientState.Starting;
                        _timer.Add(new MultiTimer.TimerTask(TASKDELAY_START_FIRST, TASKDELAY_START_SUBSQ,
                            MultiTimer.RepeatBehavior.Next, (MultiTimer.TimerTask task) =>
                            {
                                var restartData = (RestartStatistics)task.Data;
                                // Stop called during Starting sets Stopping and does nothing else;
                                // this tick sees it, ends the task and completes the move to
                                // Stopped.
                                if (State != SNEBSClientState.Starting)
                                {
                                    task.Repeat = MultiTimer.RepeatBehavior.Never;
                                    if (State == SNEBSClientState.Stopping)
                                    {
                                        State = SNEBSClientState.Stopped;
                                        Log("Starting cancelled.", LogLevel.INFO);
                                    }
                                    else
                                    {
                                        Log("We should not be here! (Not Starting but not Stopping either!)", LogLevel.FAULT);
                                    }
                                    return;
                                }
                                // Count rises by one per failure and the check is strictly
                                // greater. With Limit 30, failures at Count 0 through 30 are
                                // retried, and the tick that finds Count 31 gives up, so 31
                                // attempts are made in all.
                                if (State == SNEBSClientState.Starting && restartData.Limit > 0 && restartData.Count > restartData.Limit)
                                {
                                    task.Repeat = MultiTimer.RepeatBehavior.Never;

                                    State = SNEBSClientState.Stopped;
                                    
                                    Log("Starting failed after " + restartData.Count + " attempts.", LogLevel.ERROR);
                                    return;
                                }
                                try
                                {
                                    InternalStart();
                                    Log("Starting task completed... setting to \"never repeat\" to be naturally culled from Timer", LogLevel.INFO);
                                    // Once InternalStart succeeds, State is Running and the task
                                    // is marked never to repeat, so the timer drops it.
                                    task.Repeat = MultiTimer.RepeatBehavior.Never;
                                }
                                catch (Exception)
                                {
                                    string restartAttemptMessage = "";
                                    if (restartData.Limit > 0)
                                    {
                                        restartAttemptMessage = " (attempt " + restartData.Count + " / " + restartData.Limit + ")";
                                    }
                                    Log("Failed to start" + restartAttemptMessage + "... will retry in " + task.SubsequentDelayInMSec + " msec...", LogLevel.WARNING);
                                    restartData.Count++;
                                }
                                task.Data = restartData;
                            },
                            "Starting", MultiTimer.TaskPriority.Low, new RestartStatistics { Limit = retryLimit }));
                        return true;
                    }
                case SNEBSClientState.Starting:
                    {
                        return false;
                    }
                case SNEBSClientState.Running:
                    {
                        return false;
                    }
                case SNEBSClientState.Stopping:
                    {
                        return false;
                    }
                default:
                    {
                        return false;
                    }
            }
        }

        /// <summary>
        /// Reports whether the multicast server is active, which can differ from State during
        /// Starting or Stopping. Assigning to it just calls Start or Stop, so a failed Start throws
        /// here too.
        /// </summary>
        public bool Active
        {
            get
            {
                return _server.Active;
            }
            set
            {
                if (value)
                {
                    Start();
                }
                else
                {
                    Stop();
                }
            }
        }

        /// <summary>
        /// From Running it stops at once. From Starting it only sets Stopping, and the pending
        /// start task finishes the move to Stopped on its next tick. Stopped and Stopping are left
        /// as they are.
        /// </summary>
        public void Stop()
        {
            switch (State)
            {
                case SNEBSClientState.Stopped:
                case SNEBSClientState.Stopping:
                    break;
                case SNEBSClientState.Running:
                    InternalStop();
                    break;
                case SNEBSClientState.Starting:
                    State = SNEBSClientState.Stopping;
                    break;
            }
        }

        #endregion

        #region Private Event Methods

        /// <summary>
        /// Returns true only if this peer key has already sent this sequence number among its last
        /// 100 numbered messages. Otherwise the number is recorded as the newest entry and false is
        /// returned. Null or invalid sources and sequence numbers of 0 or less are never treated as
        /// repeats and are not recorded.
        /// </summary>
        private bool IsDuplicateMessage(SNEBSPeer source)
        {
            if (source == null)
            {
                return false;
            }
            if (!source.IsValid())
            {
                return false;
            }
            if (source.MsgSeqNo <= 0)
            {
                return false;
            }

            if (!_previousMessages.ContainsKey(source.Key))
            {
                _previousMessages.Add(source.Key, new List<int>());
            }
            var list = _previousMessages[source.Key];

            // Found it?
            if (list.Contains(source.MsgSeqNo))
            {
                return true;
            }

            // Add incoming message sequence number to list
            list.Insert(0, source.MsgSeqNo);

            // If list too long, remove older entries
            while (list.Count > PREVIOUSMESSAGECOUNT)
            {
                list.RemoveAt(PREVIOUSMESSAGECOUNT);
            }

            return false;
        }

        /// <summary>
        /// Forgets a peer's sequence history so that, if the same key joins again with restarted
        /// numbering, its messages are not dropped as repeats.
        /// </summary>
        private void RemovePreviousMessages(SNEBSPeer source)
        {
            if (source == null)
            {
                return;
            }
            if (!source.IsValid())
            {
                return;
            }

            _previousMessages.Remove(source.Key);
        }

        // External Event
        private void OnPacketReceived(UdpMessage udpMessage)
        {
            SNEBSMessage message = null;

            #region Convert Incoming Data into SNEBSMessage

            try
            {
                message = SNEBSMessage.FromBytes(udpMessage.Data);
            }
            catch (Exception e)
            {
                Log("Unable to read message (" + e.Message + ")", LogLevel.ERROR);
                return;
            }
            // Plug in the message's IP address (since we had to retrieve it from the UDP message)
            message.From.IPAddress = udpMessage.Address.Address.ToString();
            var source = message.From;

            #endregion

            #region Headers Check

            if (string.IsNullOrEmpty(source.SwSerialNo))
            {
                Log("Message missing Software Serial Number (SwSerialNo) header.", LogLevel.WARNING);
                return;
            }
            if (string.IsNullOrEmpty(source.SvcClass))
            {
                Log("Message missing Service Class (SvcClass) header.", LogLevel.WARNING);
                return;
            }
            if (string.IsNullOrEmpty(source.SvcID))
            {
                Log("Message missing Service ID (SvcID) header.", LogLevel.WARNING);
                return;
            }
            // Dropping our own multicast echo here keeps the local peer out of its own database
            // and stops our joins from prompting our own updates.
            if (source.Equals(_mydnsrecord))
            {
                Log("Ignoring message from my self.", LogLevel.INFO);
                return; // Ignore my own messages
            }
            if (IsDuplicateMessage(source))
            {
                Log("Ignoring duplicate message (" + source.MsgSeqNo + ") from " + source.ToString(), LogLevel.INFO);
                return; // Ignore duplicate messages
            }
            #endregion

            if (message.URI.ToUpper().StartsWith("SNEBS"))
            {
                #region SNEBS specific commands Headers Check
                // Negative port or distance values are read as a missing header, so these checks
                // apply only to control commands.
                if (source.SvcPort < 0)
                {
                    Log("Message missing Service Port (SvcPort) header.", LogLevel.WARNING);
                    return;
                }
                if (string.IsNullOrEmpty(source.IPAddress))
                {
                    Log("Message missing IP Address (IPAddr) header.", LogLevel.WARNING);
                    return;
                }
                if (source.Distance < 0)
                {
                    Log("Message missing Distance (Distance) header.", LogLevel.WARNING);
                    return;
                }
                #endregion

                #region SNEBS specific commands Processing

                // A new peer is recorded and answered with an update after a random 0–2999 ms. The
                // randomness spreads out replies when many peers hear the same join.
                if (message.URI.Equals("SNEBSJOIN", StringComparison.OrdinalIgnoreCase))
                {
                    _database.AddUpdate(source);
                    SendUpdate(DELAY_ONJOIN);
                    return;
                }
                if (message.URI.Equals("SNEBSPING", StringComparison.OrdinalIgnoreCase))
                {
                    // The destination is upper-cased before an exact comparison, so a ping matches
                    // only if our software serial number or recorded IP address is itself in upper
                    // case.
                    string destination = message.Destination.ToUpper();
                    if (destination == _mydnsrecord.SwSerialNo || destination == _mydnsrecord.IPAddress)
                    {
                        SendUpdate(DELAY_ONPING);
                    }
                    return;
                }
                if (message.URI.Equals("SNEBSUPDATE", StringComparison.OrdinalIgnoreCase))
                {
                    _database.AddUpdate(source);

                    // The nice name is taken over only when the update's software serial number
                    // matches ours ignoring case, and its name is non-empty and different. Setting
                    // NiceName while active also schedules our own update, so the new name is
                    // broadcast.
                    if (SynchronizeNiceName &&
                        message.From.SwSerialNo.Equals(SwSerialNo, StringComparison.OrdinalIgnoreCase) &&
                        !string.IsNullOrEmpty(message.From.NiceName) && !message.From.NiceName.Equals(NiceName))
                    {
                        NiceName = message.From.NiceName;
                        NotifyOnNiceNameSynchronized(_mydnsrecord.NiceName);
                    }

                    return;
                }
                if (message.URI.Equals("SNEBSLEAVE", StringComparison.OrdinalIgnoreCase))
                {
                    // A leave removes the peer and its sequence history, so a later rejoin is not
                    // filtered as a repeat.
                    _database.Delete(source);
                    RemovePreviousMessages(source);
                    return;
                }
                Log("Received unrecognized SNEBS command (" + message.URI + ")", LogLevel.WARNING);
                #endregion
            }
            else
            {
                #region Non-SNEBS specific Headers Check
                // if the message does not have any of the SNEBS specific Msg Headers,
                //    then it is the event data of some Event Msg Serialization

                _database.AddUpdate(source);

                // A message with no destination goes to subscribers. One with a destination is
                // passed on only if it names our software serial number or equals our record's key
                // after trimming and upper-casing.
                bool notifyMessageReceived = true;

                // Check for ?Destination=<address> not ?Destination=<url> not ?Destination=<port>
                if (!string.IsNullOrEmpty(message.Destination))
                {
                    if (_mydnsrecord.IsSwSerialNoSameAs(message.Destination) || // SWSERIALNO
                        _mydnsrecord.Key.Equals(message.Destination.Trim().ToUpper()))     // IPADDR
                    {
                            notifyMessageReceived = true;
                    }
                    else
                    {
                        notifyMessageReceived = false;
                    }
                }

                var existingPeer = _database.FindPeer(source.SwSerialNo, source.SvcID);
                // If the sender is known under the same serial number and service ID and only its
                // IP address differs, the message is withheld until that peer's own update or join
                // refreshes its record.
                if (existingPeer != null && SNEBSPeer.IsDifferent_OnlyIPAddress(existingPeer, source))
                {
                    // The IP Address might have changed... and the peer will send an UPDATE/JOIN
                    // For now, let's ignore this messages
                    notifyMessageReceived = false;
                    Log("Dropping message because IP Address is only difference.", LogLevel.WARNING);
                }

                if (notifyMessageReceived)
                {
                    NotifyOnMessage(_timer, message);
                }
                else
                {
                    Log("Received a packet which is NOT a SNEBS packet.", LogLevel.WARNING);
                }
                #endregion
            }
        }

        #endregion

        #region Protected Sending Methods
                
        /// <summary>
        /// Builds a fresh peer record from the local fields and the bound address, which may be the
        /// wildcard. Only messages without a destination get a sequence number, so duplicate
        /// filtering on receivers applies to broadcast messages only.
        /// </summary>
        private SNEBSMessage NewMessageToSend(string uri, string destination)
        {
            var msg = new SNEBSMessage(
                new SNEBSPeer(
                    _mydnsrecord.SwSerialNo, _mydnsrecord.HwSerialNo, _mydnsrecord.SvcClass, _mydnsrecord.SvcID, _mydnsrecord.SvcPort,
                    _ipaddress.ToString(),
                    _mydnsrecord.AboutPath, _mydnsrecord.NiceName, _mydnsrecord.Distance, _runningSince)
                );
            if (!string.IsNullOrEmpty(destination))
            {
				msg.Destination = destination;
            }
            else
            {
                msg.From.MsgSeqNo = NextMsgSeqNo();
            }
            msg.URI = uri;
            return msg;
        }

        // ITransmission
        public bool SendEventMsg(string uri, byte[] body, string destination = "")
        {
            if (string.IsNullOrEmpty(uri))
            {
                return false;
            }
            
            var msg = NewMessageToSend(uri, destination);
            msg.Body = body;
            return SendEventMsg(msg);
        }
        
        // ITransmission
        public bool SendEventMsg(string uri, string body, string destination = "")
        {
            if (string.IsNullOrEmpty(uri))
            {
                return false;
            }
            
            var msg = NewMessageToSend(uri, destination);
            msg.BodyAsString = body;
            return SendEventMsg(msg);
        }

        /// <summary>
        /// Every message goes to the multicast group and port, whatever its destination field says;
        /// receivers do the filtering. Returns true only if the server was active and reported more
        /// than zero bytes sent.
        /// </summary>
        public bool SendEventMsg(SNEBSMessage message)
        {
            if (message == null)
            {
                return false;
            }

            try
            {
                if (_server.Active)
                {
                    return _server.Send(new UdpMessage(new IPEndPoint(_server.GroupIP, _server.Port), message.AsBytes())) > 0;
                }
                else
                {
                    Log("Unable to send message (server not running)", LogLevel.WARNING);
                }
            }
            catch (Exception e)
            {
                Log("Failed to send message (" + e.Message + ")", LogLevel.ERROR);
                // A send error may mean the network interfaces changed, so the interface check is
                // run at once instead of waiting up to a minute.
                _timer.PerformASAP(_taskCheckIP);
                return false;
            }

            return false;
        }
        
        /// <summary>
        /// Control commands are sent as event messages with an empty body; the command name is the
        /// URI, which receivers match without regard to case.
        /// </summary>
        private void SendBusCmd(string cmd, string destination = "")
        {
            if (string.IsNullOrEmpty(cmd))
            {
                return;
            }
            if (string.IsNullOrEmpty(destination))
            {
                Log("Sending " + cmd, LogLevel.INFO);
            }
            else
            {
                Log("Sending " + cmd + " to " + destination, LogLevel.INFO);
            }
            SendEventMsg(cmd, "", destination);
        }
        
        private void SendJoin()
        {
            SendBusCmd("snebsJoin");
        }
        
        /// <summary>
        /// Asks the peer with the given software serial number to answer with an update; since the
        /// message carries a destination it gets no sequence number.
        /// </summary>
        public void SendPing(string destination)
        {
            SendBusCmd("snebsPing", destination);
        }
        
        private void SendUpdate()
        {
            SendBusCmd("snebsUpdate");
        }

        /// <summary>
        /// A delay of zero or less sends at once. Otherwise a one-shot task sends after a random
        /// wait from 0 to delay − 1 ms; for example, 7000 gives a wait somewhere between 0 and 6999
        /// ms.
        /// </summary>
        private void SendUpdate(int delay)
        {
            if (delay <= 0)
            {
                SendUpdate();
                return;
            }

            var rnd = new Random();

            _timer.Add(new MultiTimer.TimerTask((int) (rnd.NextDouble() * delay), 0, MultiTimer.RepeatBehavior.Never, 
                (MultiTimer.TimerTask task) =>
                {
                    SendUpdate();
                }, "Update", MultiTimer.TaskPriority.Low));
        }

        private void SendLeave()
        {
            SendBusCmd("snebsLeave");
        }
        
        /// <summary>
        /// Regular heartbeat: every 16500 ms it schedules an update with up to 999 ms of jitter,
        /// which keeps this peer's entry fresh in other peers' databases.
        /// </summary>
        private MultiTimer.TimerTask NewTask_SendUpdate()
        {
            return new MultiTimer.TimerTask(TASKDELAY_UPDATE_FIRST,
                    TASKDELAY_UPDATE_SUBSQ, MultiTimer.RepeatBehavior.Next,
                    (MultiTimer.TimerTask task) =>
                    {
                        SendUpdate(TASKDELAY_UPDATE_RANDOM);
                    }, "Send Bus Update", MultiTimer.TaskPriority.Low);
        }

        #endregion

        #region Periodic Checks

        /// <summary>
        /// The previous interface snapshot is kept in the task's Data; the first run compares
        /// against null. The finally block stores the new snapshot even if the check or the restart
        /// throws, so the next run compares against the latest state. On a change while Running,
        /// the client stops, starts a retrying start with no attempt limit, and raises
        /// OnNetworkChange.
        /// </summary>
        private MultiTimer.TimerTask NewTask_ScanLocalNICs()
        {
            switch (Platform.GetOS())
            {
                case Platform.OS.Mac:
                    Log("Network interface change detection does not work completely on a Mac.", LogLevel.WARNING);
                    break;
                case Platform.OS.Unknown:
                    Log("Network interface change detection may be ineffective on unknown OS.", LogLevel.ERROR);
                    break;
            }
            return new MultiTimer.TimerTask(TASKDELAY_NICCHANGE_FIRST,
                    TASKDELAY_NICCHANGE_SUBSQ, MultiTimer.RepeatBehavior.Next, (MultiTimer.TimerTask task) =>
                    {
                        var oldState = (IDictionary<string, NetworkInterface>) task.Data;

                        IDictionary<string, NetworkInterface> newState = null;
                        string message = "";
                        try
                        {
                            if (NicTool.HasNetworkChanged(oldState, out newState, out message))
                            {
                                Log(message, LogLevel.WARNING);
                                
                                if (State == SNEBSClientState.Running)
                                {
                                    Stop();
                                    AlwaysStart(true);
                                }
                                NotifyOnNetworkChange();
                            }
                        }
                        finally
                        {
                            task.Data = newState;
                        }
                    }, "Check NICs", MultiTimer.TaskPriority.Low);
        }

        /// <summary>
        /// Every 5 s, peers not heard from for 97 s are deleted along with their sequence history.
        /// The deletion pass runs first, so the ping pass works on the peers left. Those unheard
        /// for more than 61 s are pinged by software serial number so they can refresh before
        /// reaching 97 s.
        /// </summary>
        private MultiTimer.TimerTask NewTask_ScanDNSDatabase()
        {
            return new MultiTimer.TimerTask(TASKDELAY_DNSDATABASE_CHECK_FIRST,
                    TASKDELAY_DNSDATABASE_CHECK_SUBSQ, MultiTimer.RepeatBehavior.Next, (MultiTimer.TimerTask task) =>
                    {
                        Log("Check DNS DB for outdated Peers.", LogLevel.INFO);
                        
                        // Remove any data older than 97 secs...
                        foreach (var peer in _database.FindOldPeers(TimeSpan.FromSeconds(97)))
                        {
                            Log("Removing DNS record (" + peer.Key + " because it's older than 97 seconds.", LogLevel.WARNING);
                            _database.Delete(peer);
                            RemovePreviousMessages(peer);
                        }

                        // PING data that has not been updated in last 61 secs...
                        foreach (var peer in _database.FindOldPeers(TimeSpan.FromSeconds(61)))
                        {
                            Log("DNS record (" + peer.Key + ") older than 61 sec. Pinging...", LogLevel.WARNING);
                            SendPing(peer.SwSerialNo);
                        }
                    }, "Scan DNS", MultiTimer.TaskPriority.Low);
        }

        #endregion

        #region  Other public methods

        /// <summary>
        /// Entry 0 is always the IPv4 wildcard address and is followed by each local unicast IPv4
        /// address, private ones included. With two such addresses, for example, the array has
        /// three entries.
        /// </summary>
        public static string[] GetListenableIPAddresses()
        {
            var ipAddresses = NicTool.GetAllUnicastIPAddressesIPv4(true, true); // Get including private IP addresses
            var serverIpAddresses = new string[ipAddresses.Length + 1];
            serverIpAddresses[0] = IPAddress.Any.ToString();
            for (int i = 0; i < ipAddresses.Length; i++)
            {
                serverIpAddresses[i + 1] = ipAddresses[i].ToString();
            }
            return serverIpAddresses;
        }

        #endregion
    }
}
