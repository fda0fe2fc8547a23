// Stand-in for the Alvotor multi-task timer (Alvotor.Utilities.MultiTimer), written from the calls
// in src/. It is not that library: one background thread runs the tasks that are due.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Alvotor.Logging;

namespace Alvotor.Utilities.MultiTimer
{
    /// <summary>
    /// Runs delayed and repeating tasks on one background thread, checking every resolution.
    /// </summary>
    public class MultiTimer
    {
        public enum RepeatBehavior
        {
            Never,
            Next
        }

        public enum TaskPriority
        {
            Highest,
            Low
        }

        /// <summary>
        /// A task: first run after firstDelayMsec; with RepeatBehavior.Next, again
        /// SubsequentDelayInMSec after each run ends.
        /// </summary>
        public class TimerTask
        {
            internal readonly int FirstDelayInMSec;
            internal readonly Action<TimerTask> Callback;
            internal readonly string Name;
            internal readonly TaskPriority Priority;
            internal DateTime Due;

            public TimerTask(int firstDelayMsec, int subsequentDelayMsec, RepeatBehavior repeat, Action<TimerTask> callback, string name, TaskPriority priority, object data = null)
            {
                FirstDelayInMSec = firstDelayMsec;
                SubsequentDelayInMSec = subsequentDelayMsec;
                Repeat = repeat;
                Callback = callback;
                Name = name;
                Priority = priority;
                Data = data;
            }

            public object Data { get; set; }
            public RepeatBehavior Repeat { get; set; }
            public int SubsequentDelayInMSec { get; private set; }
        }

        private readonly object _locker = new object();
        private readonly List<TimerTask> _tasks = new List<TimerTask>();
        private readonly int _resolutionMsec;
        private readonly LogMessageSource _logSource = new LogMessageSource("Alvotor", "MultiTimer");
        private bool _running;

        public MultiTimer(int resolutionMsec)
        {
            _resolutionMsec = resolutionMsec;
        }

        public LogLevel LogFilter { get; set; } = LogLevel.WARNING;

        public void Start()
        {
            lock (_locker)
            {
                if (_running) return;
                _running = true;
            }
            new Thread(Run) { IsBackground = true, Name = "MultiTimer" }.Start();
        }

        public void Stop()
        {
            lock (_locker)
            {
                _running = false;
                Monitor.PulseAll(_locker);
            }
        }

        public void Add(TimerTask task)
        {
            lock (_locker)
            {
                task.Due = DateTime.Now.AddMilliseconds(task.FirstDelayInMSec);
                _tasks.Add(task);
            }
        }

        public void Clear()
        {
            lock (_locker) _tasks.Clear();
        }

        public void RemoveAllRepeatingTasks()
        {
            lock (_locker) _tasks.RemoveAll(t => t.Repeat != RepeatBehavior.Never);
        }

        /// <summary>
        /// Makes a task that the timer holds due now.
        /// </summary>
        public void PerformASAP(TimerTask task)
        {
            lock (_locker)
            {
                if (task != null) task.Due = DateTime.Now;
            }
        }

        private void Run()
        {
            while (true)
            {
                List<TimerTask> due;
                lock (_locker)
                {
                    if (_running) Monitor.Wait(_locker, _resolutionMsec);
                    if (!_running) return;
                    DateTime now = DateTime.Now;
                    due = _tasks.Where(t => t.Due <= now).OrderBy(t => t.Priority).ToList();
                }
                foreach (var task in due)
                {
                    lock (_locker)
                    {
                        // Removed by an earlier task of this round
                        if (!_tasks.Contains(task)) continue;
                    }
                    try
                    {
                        task.Callback(task);
                    }
                    catch (Exception e)
                    {
                        if (LogLevel.ERROR >= LogFilter)
                        {
                            Logger.GetInstance().Log(new LogMessage(_logSource, "Task \"" + task.Name + "\" failed (" + e.Message + ")", LogLevel.ERROR));
                        }
                    }
                    lock (_locker)
                    {
                        if (task.Repeat == RepeatBehavior.Next) task.Due = DateTime.Now.AddMilliseconds(task.SubsequentDelayInMSec);
                        else _tasks.Remove(task);
                    }
                }
            }
        }
    }
}
