// Stand-in for the maker's plug-in helper queues (VideoOS.Helpers.Plugins): batched queues drained by one
// worker thread. A full batch is handed over at once; a partial one when fireAll() is called or when its
// oldest item has waited the interval given to start() (in ms). AllItemsFiredEvent is set while every
// queue is empty and no batch is being handled.
using System;
using System.Collections.Generic;
using System.Threading;
using Milestone.DotNet.Logging;

namespace VideoOS.Helpers.Plugins
{
    public delegate void QueueHandler(QueueHandle hQueue, List<object> items);

    public class QueueHandle
    {
        internal readonly int m_BatchSize;
        internal readonly Queue<object> m_Items = new Queue<object>();
        internal DateTime m_OldestUtc;

        internal QueueHandle(uint batchSize)
        {
            m_BatchSize = (int)Math.Max(1, Math.Min(batchSize, int.MaxValue));
        }
    }

    public class QueueManager
    {
        private static readonly ILog Logger = LogManager.GetLogger(typeof(QueueManager));
        private readonly object m_Lock = new object();
        private readonly List<QueueHandle> m_Queues = new List<QueueHandle>();
        private readonly ManualResetEvent m_AllFired = new ManualResetEvent(true);
        private Thread m_Thread;
        private QueueHandler m_Handler;
        private int m_IntervalMs;
        private bool m_Stop;
        private bool m_FireAll;

        public bool Started => m_Thread != null;

        public WaitHandle AllItemsFiredEvent => m_AllFired;

        public QueueHandle createQueue(uint batchSize)
        {
            var h = new QueueHandle(batchSize);
            lock (m_Lock)
            {
                m_Queues.Add(h);
            }
            return h;
        }

        public bool start(string threadName, QueueHandler handler, int intervalMs)
        {
            lock (m_Lock)
            {
                if (m_Thread != null || handler == null)
                {
                    return false;
                }
                m_Handler = handler;
                m_IntervalMs = Math.Max(1, intervalMs);
                m_Stop = false;
                m_Thread = new Thread(Run) { Name = threadName, IsBackground = true };
                m_Thread.Start();
            }
            return true;
        }

        public bool stop()
        {
            Thread t;
            lock (m_Lock)
            {
                t = m_Thread;
                if (t == null)
                {
                    return true;
                }
                m_Stop = true;
                Monitor.PulseAll(m_Lock);
            }
            if (t != Thread.CurrentThread)
            {
                t.Join();
            }
            lock (m_Lock)
            {
                m_Thread = null;
                m_Queues.Clear();
                m_FireAll = false;
                m_AllFired.Set();
            }
            return true;
        }

        public bool enqueue(QueueHandle hQueue, List<object> items)
        {
            if (hQueue == null || items == null)
            {
                return false;
            }
            lock (m_Lock)
            {
                if (!m_Queues.Contains(hQueue))
                {
                    return false;
                }
                if (items.Count == 0)
                {
                    return true;
                }
                if (hQueue.m_Items.Count == 0)
                {
                    hQueue.m_OldestUtc = DateTime.UtcNow;
                }
                foreach (object o in items)
                {
                    hQueue.m_Items.Enqueue(o);
                }
                m_AllFired.Reset();
                Monitor.PulseAll(m_Lock);
            }
            return true;
        }

        public void fireAll()
        {
            lock (m_Lock)
            {
                m_FireAll = true;
                Monitor.PulseAll(m_Lock);
            }
        }

        private void Run()
        {
            while (true)
            {
                QueueHandle h = null;
                List<object> batch = null;
                lock (m_Lock)
                {
                    while (!m_Stop && (h = NextReady()) == null)
                    {
                        if (Pending() == 0)
                        {
                            m_FireAll = false;
                            m_AllFired.Set();
                        }
                        Monitor.Wait(m_Lock, Math.Min(m_IntervalMs, 100));
                    }
                    if (m_Stop)
                    {
                        return;
                    }
                    int n = Math.Min(h.m_BatchSize, h.m_Items.Count);
                    batch = new List<object>(n);
                    for (int i = 0; i < n; i++)
                    {
                        batch.Add(h.m_Items.Dequeue());
                    }
                    h.m_OldestUtc = DateTime.UtcNow;
                }
                try
                {
                    m_Handler(h, batch);
                }
                catch (Exception ex)
                {
                    Logger.Error(ex, "QueueManager - The queue handler failed.");
                }
            }
        }

        private QueueHandle NextReady()
        {
            DateTime due = DateTime.UtcNow.AddMilliseconds(-m_IntervalMs);
            foreach (QueueHandle q in m_Queues)
            {
                int c = q.m_Items.Count;
                if (c > 0 && (m_FireAll || c >= q.m_BatchSize || q.m_OldestUtc <= due))
                {
                    return q;
                }
            }
            return null;
        }

        private int Pending()
        {
            int n = 0;
            foreach (QueueHandle q in m_Queues)
            {
                n += q.m_Items.Count;
            }
            return n;
        }
    }
}
