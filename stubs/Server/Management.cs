// Stand-in for the WMI client types (System.Management), only the members the project uses. Objects are plain
// property bags filled by Milestone.DotNet.Wmi.WmiUtils from the access-control server stand-in's database; they
// hold no unmanaged resources. ManagementEventWatcher runs the polling thread WmiUtils.registerForEvents starts.
using System.Collections;
using System.Collections.Generic;
using System.Threading;

namespace System.Management
{
    public class ManagementPath
    {
        internal ManagementPath(string path, string className)
        {
            Path = path;
            ClassName = className;
        }

        public string Path { get; private set; }
        public string ClassName { get; private set; }
    }

    public class PropertyData
    {
        internal PropertyData(string name, object value)
        {
            Name = name;
            Value = value;
        }

        public string Name { get; private set; }
        public object Value { get; internal set; }
    }

    public class PropertyDataCollection : IEnumerable
    {
        internal readonly List<PropertyData> m_List = new List<PropertyData>();

        public PropertyData this[string propertyName]
        {
            get
            {
                PropertyData p = Find(propertyName);
                if (null == p)
                {
                    // A missing property throws ArgumentException here, while System.Management
                    // throws ManagementException for it.
                    throw new ArgumentException("Not found: " + propertyName);
                }
                return p;
            }
        }

        public IEnumerator GetEnumerator()
        {
            return m_List.GetEnumerator();
        }

        internal PropertyData Find(string name)
        {
            return m_List.Find(p => string.Equals(p.Name, name, StringComparison.OrdinalIgnoreCase));
        }
    }

    /// <summary>
    /// System.Management makes this type a Component with a Dispose method, but this one has no
    /// Dispose method.
    /// </summary>
    public class ManagementBaseObject
    {
        internal ManagementBaseObject(string className)
        {
            ClassPath = new ManagementPath(Milestone.DotNet.Wmi.WmiUtils.Head + className, className);
            Properties = new PropertyDataCollection();
        }

        public PropertyDataCollection Properties { get; private set; }
        public ManagementPath ClassPath { get; private set; }

        public object this[string propertyName]
        {
            get
            {
                return Properties[propertyName].Value;
            }
            set
            {
                PropertyData p = Properties.Find(propertyName);
                if (null == p)
                {
                    Properties.m_List.Add(new PropertyData(propertyName, value));
                }
                else
                {
                    p.Value = value;
                }
            }
        }
    }

    public class ManagementObject : ManagementBaseObject
    {
        internal ManagementObject(string className) : base(className)
        {
        }

        public ManagementPath Path { get; internal set; }
    }

    public class ManagementObjectCollection : IEnumerable
    {
        internal ManagementObjectCollection(List<ManagementObject> items)
        {
            m_Items = items;
        }

        private readonly List<ManagementObject> m_Items;

        /// <summary>
        /// Count is the list's length here, while System.Management counts by enumerating the
        /// results, which can run the query again.
        /// </summary>
        public int Count
        {
            get { return m_Items.Count; }
        }

        public IEnumerator GetEnumerator()
        {
            return m_Items.GetEnumerator();
        }
    }

    public class EventArrivedEventArgs : EventArgs
    {
        internal EventArrivedEventArgs(ManagementBaseObject newEvent)
        {
            NewEvent = newEvent;
        }

        public ManagementBaseObject NewEvent { get; private set; }
    }

    public delegate void EventArrivedEventHandler(object sender, EventArrivedEventArgs e);

    public class ManagementEventWatcher
    {
        private readonly ManualResetEvent m_Stop = new ManualResetEvent(false);
        private Thread m_Thread;

        public event EventArrivedEventHandler EventArrived;

        // Calls poll every interval until Stop; poll reports each event through Raise.
        internal void Start(int intervalMs, Action<ManagementEventWatcher> poll)
        {
            m_Thread = new Thread(() =>
            {
                while (!m_Stop.WaitOne(intervalMs))
                {
                    try
                    {
                        poll(this);
                    }
                    catch (Exception)
                    {
                        // The database may be busy or briefly missing; the next pass tries again.
                    }
                }
            });
            m_Thread.IsBackground = true;
            m_Thread.Name = "WmiEventPolling";
            m_Thread.Start();
        }

        internal void Stop()
        {
            m_Stop.Set();
            if (null != m_Thread && Thread.CurrentThread != m_Thread)
            {
                m_Thread.Join();
            }
        }

        internal void Raise(ManagementBaseObject newEvent)
        {
            EventArrivedEventHandler h = EventArrived;
            try
            {
                if (null != h)
                {
                    h(this, new EventArrivedEventArgs(newEvent));
                }
            }
            catch (Exception)
            {
                // A failing handler does not stop the delivery of later events.
            }
        }
    }
}
