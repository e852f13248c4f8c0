// Stand-in for the maker's WMI helper library (Milestone.DotNet.Wmi) together with the access-control server's
// WMI provider for ROOT\OnGuard. Classes are the tables/views listed in the database's WMICLASS table (keys,
// Boolean properties, instance methods); instance methods act on the Status/Mode columns, events are found by
// polling the class tables. Paths look like \\HOST\ROOT\OnGuard:Lnl_Reader.PanelID=1,ReaderID=2.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Management;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;
using OnGuardServerStub;

namespace Milestone.DotNet.Wmi
{
    public static class WmiUtils
    {
        internal const string Namespace = "ROOT\\OnGuard";
        private const int ACTIVE = 1;
        private const int MASKED = 0x100;
        private static readonly CultureInfo Inv = CultureInfo.InvariantCulture;
        private static readonly StringComparer NoCase = StringComparer.OrdinalIgnoreCase;

        internal static string Head
        {
            get { return "\\\\" + Environment.MachineName + "\\" + Namespace + ":"; }
        }

        private sealed class WmiClass
        {
            internal string Name;
            internal string[] Keys;
            internal string[] Bools;
            internal string[] Methods;
        }

        public static bool getInstance(string ns, string instanceId, out ManagementObject instance)
        {
            ManagementObject found = null;
            bool ok = Run(c =>
            {
                WmiClass cls;
                found = Find(c, ns, instanceId, out cls);
                return null != found;
            });
            instance = found;
            return ok;
        }

        public static bool getAllInstances(string ns, string className, string unused, out ManagementObjectCollection instances)
        {
            return execObjectQuery(ns, className, null, out instances);
        }

        public static bool execObjectQuery(string ns, string className, string whereClause, out ManagementObjectCollection instances)
        {
            ManagementObjectCollection found = null;
            bool ok = Run(c =>
            {
                WmiClass cls = GetClass(c, ns, className);
                if (null == cls)
                {
                    return false;
                }
                // The where text is appended to an SQLite select as it stands, so only conditions
                // that are also valid SQLite work, whereas WMI would evaluate the text as WQL.
                string where = (whereClause ?? string.Empty).Trim();
                if (where.Length > 0 && !where.StartsWith("where", StringComparison.OrdinalIgnoreCase))
                {
                    where = "where " + where;
                }
                found = new ManagementObjectCollection(Select(c, cls, where));
                return true;
            });
            instances = found;
            return ok;
        }

        public static string getInstanceId(this ManagementObject instance)
        {
            return null == instance || null == instance.Path ? null : instance.Path.Path;
        }

        public static object getProperty(this ManagementBaseObject instance, string propName)
        {
            PropertyData p = null == instance ? null : instance.Properties.Find(propName);
            return null == p ? null : p.Value;
        }

        public static object getProperty(ManagementBaseObject instance, string fnName, string propName)
        {
            return getProperty(instance, propName);
        }

        public static Dictionary<string, object> getKeyProps(string instanceId)
        {
            string cls;
            Dictionary<string, string> keys;
            return ParsePath(instanceId, out cls, out keys) ? keys.ToDictionary(k => k.Key, k => (object)k.Value) : null;
        }

        // Drops a \\server\namespace: head (also the legacy \\.ROOT\OnGuard: one); text without a head is returned as is.
        public static string stripNamespace(string instanceId)
        {
            int colon = null == instanceId ? -1 : instanceId.IndexOf(':');
            return colon > 0 && instanceId.Substring(0, colon).Contains("\\") ? instanceId.Substring(colon + 1) : instanceId;
        }

        public static string removeIdQuotes(string instanceId)
        {
            return null == instanceId ? null : instanceId.Replace("\"", string.Empty);
        }

        public static string constructUniqueIdStr(string ns, string className, Dictionary<string, object> keyProps)
        {
            return "\\\\" + Environment.MachineName + "\\" + ns + ":" + RelPath(className, keyProps);
        }

        // An embedded object (event target) as an instance with its path; works also when the row is gone.
        public static bool toMgtObject(string ns, ManagementBaseObject embedded, out ManagementObject instance)
        {
            instance = null;
            WmiClass cls = null;
            if (null == embedded || !Run(c => null != (cls = GetClass(c, ns, embedded.ClassPath.ClassName))))
            {
                return false;
            }
            instance = new ManagementObject(cls.Name);
            foreach (PropertyData p in embedded.Properties)
            {
                instance.Properties.m_List.Add(new PropertyData(p.Name, p.Value));
            }
            SetPath(instance, cls);
            return true;
        }

        // CIM datetime: yyyyMMddHHmmss.ffffff+UUU (offset in minutes); also reads the +hh:mm form. Gives local time.
        public static bool fromDateTimeStr(string dmtf, out DateTime dateTime)
        {
            dateTime = DateTime.MinValue;
            if (null == dmtf || dmtf.Length < 14)
            {
                return false;
            }
            int sign = dmtf.IndexOfAny(new[] { '+', '-' }, 14);
            DateTime local;
            if (!DateTime.TryParseExact(sign < 0 ? dmtf : dmtf.Substring(0, sign), new[] { "yyyyMMddHHmmss.FFFFFF", "yyyyMMddHHmmss" }, Inv, DateTimeStyles.None, out local))
            {
                return false;
            }
            TimeSpan offset = TimeSpan.Zero;
            if (sign >= 0)
            {
                string tz = dmtf.Substring(sign + 1);
                int minutes;
                if (int.TryParse(tz, NumberStyles.None, Inv, out minutes))
                {
                    offset = TimeSpan.FromMinutes(minutes);
                }
                else if (!TimeSpan.TryParseExact(tz, "hh\\:mm", Inv, out offset))
                {
                    return false;
                }
                offset = '-' == dmtf[sign] ? offset.Negate() : offset;
            }
            dateTime = new DateTimeOffset(local, offset).LocalDateTime;
            return true;
        }

        public static string toDateTimeStr(DateTime dateTime)
        {
            TimeSpan offset = DateTimeKind.Utc == dateTime.Kind ? TimeSpan.Zero : TimeZoneInfo.Local.GetUtcOffset(dateTime);
            int minutes = (int)offset.TotalMinutes;
            return dateTime.ToString("yyyyMMddHHmmss.ffffff", Inv) + (minutes < 0 ? "-" : "+") + Math.Abs(minutes).ToString("000", Inv);
        }

        public static bool execInstanceMethod(string ns, string instanceId, string methodName, Dictionary<string, object> inArgs, out ManagementBaseObject outParams)
        {
            ManagementBaseObject result = null;
            bool ok = Run(c =>
            {
                WmiClass cls;
                ManagementObject o = Find(c, ns, instanceId, out cls);
                if (null == o || !cls.Methods.Contains(methodName, NoCase))
                {
                    return false;
                }
                result = new ManagementBaseObject("__PARAMETERS");
                result["ReturnValue"] = 0;
                int status = Convert.ToInt32(getProperty(o, "Status") ?? 0);
                switch (methodName.ToLowerInvariant())
                {
                    case "gethardwarestatus":
                        result["Status"] = status;
                        break;
                    case "getmode":
                        result["Mode"] = getProperty(o, "Mode");
                        break;
                    case "setmode":
                        Update(c, cls, o, "Mode", Convert.ToInt32(inArgs["Mode"]));
                        break;
                    case "opendoor":
                        Update(c, cls, o, "LastOpen", DateTime.UtcNow);
                        break;
                    case "mask":
                    case "unmask":
                        Update(c, cls, o, "Status", "mask" == methodName.ToLowerInvariant() ? status | MASKED : status & ~MASKED);
                        break;
                    case "activate":
                    case "deactivate":
                        Update(c, cls, o, "Status", "activate" == methodName.ToLowerInvariant() ? ACTIVE : 0);
                        break;
                    case "pulse":
                        Update(c, cls, o, "Status", ACTIVE);
                        int ms = Convert.ToInt32(getProperty(o, "Duration") ?? 5) * 1000;
                        string db = SiteDb.FilePath;
                        ThreadPool.QueueUserWorkItem(state =>
                        {
                            Thread.Sleep(ms);
                            Run(c2 =>
                            {
                                WmiClass k;
                                ManagementObject o2 = Find(c2, ns, instanceId, out k);
                                return null != o2 && Update(c2, k, o2, "Status", 0) >= 0;
                            }, db);
                        });
                        break;
                    // UpdateHardwareStatus: the database already holds the live status, so there is nothing to refresh.
                }
                return true;
            });
            outParams = result;
            return ok;
        }

        public static bool execStaticMethod(string ns, string className, string methodName, Dictionary<string, object> inArgs, out ManagementBaseObject outParams)
        {
            outParams = null;
            var result = new ManagementBaseObject("__PARAMETERS");
            string method = (className + "." + methodName).ToLowerInvariant();
            if (!NoCase.Equals(ns, Namespace))
            {
                return false;
            }
            if ("lnl_dataconduitmanager.getcurrentuser" == method)
            {
                result["ReturnValue"] = Environment.UserName;
            }
            else if ("lnl_incomingevent.acknowledgealarm" == method)
            {
                // Success (0) only for a logged event with this serial number and panel id; it records the acknowledgement.
                Func<string, object> arg = n => null != inArgs && inArgs.ContainsKey(n) ? inArgs[n] : null;
                if (!Run(c =>
                {
                    bool known;
                    using (SqliteCommand cmd = SiteDb.Cmd(c, "select count(*) from EVENTS where SERIALNUM = @0 and MACHINE = @1", arg("SerialNumber"), arg("PanelID")))
                    {
                        known = Convert.ToInt64(cmd.ExecuteScalar()) > 0;
                    }
                    if (known)
                    {
                        DateTime alarmTime;
                        object time = fromDateTimeStr(arg("AlarmTime") as string, out alarmTime) ? (object)alarmTime.ToUniversalTime() : null;
                        using (SqliteCommand cmd = SiteDb.Cmd(c, "insert into ALARMACK (SERIALNUM, PANELID, ALARMID, ALARMTIME, ACKSTATUS, ACKNOTES, HOSTNAME, ACKTIME) values (@0, @1, @2, @3, @4, @5, @6, @7)",
                            arg("SerialNumber"), arg("PanelID"), arg("AlarmID"), time, arg("AckStatus"), arg("AckNotes"), arg("CommServerHostName"), DateTime.UtcNow))
                        {
                            cmd.ExecuteNonQuery();
                        }
                    }
                    result["ReturnValue"] = known ? 0 : 1;
                    result["SimultaneousAckStatus"] = 0;
                    return true;
                }))
                {
                    return false;
                }
            }
            else
            {
                return false;
            }
            outParams = result;
            return true;
        }

        // Supports: select * from __Instance{Operation|Creation|Modification|Deletion}Event within N where TargetInstance ISA 'C' [or ...]
        public static bool registerForEvents(string ns, string eventQuery, out ManagementEventWatcher watcher)
        {
            watcher = null;
            string q = eventQuery ?? string.Empty;
            Match from = Regex.Match(q, @"\bfrom\s+(\w+)", RegexOptions.IgnoreCase);
            Match within = Regex.Match(q, @"\bwithin\s+([0-9.]+)", RegexOptions.IgnoreCase);
            string ev = from.Groups[1].Value.ToLowerInvariant();
            bool all = "__instanceoperationevent" == ev;
            bool create = all || "__instancecreationevent" == ev;
            bool modify = all || "__instancemodificationevent" == ev;
            bool delete = all || "__instancedeletionevent" == ev;
            var classes = new List<WmiClass>();
            Dictionary<string, Tuple<ManagementObject, string>> last = null;
            if (!within.Success || !(create || modify || delete) || !Run(c =>
            {
                // Only the ISA class names are read from the query and any other condition in it
                // is ignored, so every change to those classes is reported, where WMI would filter
                // by those conditions.
                foreach (Match m in Regex.Matches(q, @"\bisa\s+['""]([^'""]+)['""]", RegexOptions.IgnoreCase))
                {
                    WmiClass cls = GetClass(c, ns, m.Groups[1].Value);
                    if (null == cls)
                    {
                        return false;
                    }
                    classes.Add(cls);
                }
                last = Snapshot(c, classes);
                return classes.Count > 0;
            }))
            {
                return false;
            }
            watcher = new ManagementEventWatcher();
            watcher.Start((int)(double.Parse(within.Groups[1].Value, Inv) * 1000), w =>
            {
                Dictionary<string, Tuple<ManagementObject, string>> now;
                using (SqliteConnection c = SiteDb.Open())
                {
                    now = Snapshot(c, classes);
                }
                Dictionary<string, Tuple<ManagementObject, string>> before = last;
                last = now;
                foreach (var kv in before.Where(kv => delete && !now.ContainsKey(kv.Key)))
                {
                    w.Raise(NewEvent("__InstanceDeletionEvent", kv.Value.Item1, null));
                }
                foreach (var kv in now)
                {
                    Tuple<ManagementObject, string> prev;
                    if (!before.TryGetValue(kv.Key, out prev))
                    {
                        if (create)
                        {
                            w.Raise(NewEvent("__InstanceCreationEvent", kv.Value.Item1, null));
                        }
                    }
                    else if (modify && prev.Item2 != kv.Value.Item2)
                    {
                        w.Raise(NewEvent("__InstanceModificationEvent", kv.Value.Item1, prev.Item1));
                    }
                }
            });
            return true;
        }

        public static bool unregisterForEvents(ManagementEventWatcher watcher)
        {
            if (null == watcher)
            {
                return false;
            }
            watcher.Stop();
            return true;
        }

        private static bool Run(Func<SqliteConnection, bool> work, string db = null)
        {
            try
            {
                using (SqliteConnection c = SiteDb.Open(db))
                {
                    return work(c);
                }
            }
            catch (Exception)
            {
                return false;
            }
        }

        private static WmiClass GetClass(SqliteConnection c, string ns, string name)
        {
            if (!NoCase.Equals(ns, Namespace) || string.IsNullOrWhiteSpace(name))
            {
                return null;
            }
            Func<object, string[]> split = v => ((v as string) ?? string.Empty).Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries).Select(s => s.Trim()).ToArray();
            using (SqliteCommand cmd = SiteDb.Cmd(c, "select NAME, KEYS, BOOLS, METHODS from WMICLASS where NAME = @0 collate nocase", name.Trim()))
            using (SqliteDataReader r = cmd.ExecuteReader())
            {
                return r.Read() ? new WmiClass { Name = (string)r[0], Keys = split(r[1]), Bools = split(r[2]), Methods = split(r[3]) } : null;
            }
        }

        private static List<ManagementObject> Select(SqliteConnection c, WmiClass cls, string where, params object[] args)
        {
            var list = new List<ManagementObject>();
            using (SqliteCommand cmd = SiteDb.Cmd(c, "select * from [" + cls.Name + "] " + where, args))
            using (SqliteDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    var o = new ManagementObject(cls.Name);
                    for (int i = 0; i < r.FieldCount; i++)
                    {
                        string name = r.GetName(i);
                        o.Properties.m_List.Add(new PropertyData(name, ToWmi(r.GetValue(i), cls.Bools.Contains(name, NoCase))));
                    }
                    SetPath(o, cls);
                    list.Add(o);
                }
            }
            return list;
        }

        // WMI types: integers as Int32 (bigint stays Int64), listed Boolean properties as bool, datetimes (stored UTC) as CIM strings.
        private static object ToWmi(object v, bool isBool)
        {
            if (null == v || v is DBNull)
            {
                return null;
            }
            if (isBool)
            {
                return 0 != Convert.ToInt64(v);
            }
            if (v is short)
            {
                return (int)(short)v;
            }
            return v is DateTime ? toDateTimeStr(DateTime.SpecifyKind((DateTime)v, DateTimeKind.Utc)) : v;
        }

        private static ManagementObject Find(SqliteConnection c, string ns, string path, out WmiClass cls)
        {
            string name;
            Dictionary<string, string> keys;
            cls = ParsePath(path, out name, out keys) ? GetClass(c, ns, name) : null;
            if (null == cls || keys.Count != cls.Keys.Length || !cls.Keys.All(keys.ContainsKey))
            {
                return null;
            }
            long n;
            object[] args = cls.Keys.Select(k => long.TryParse(keys[k], NumberStyles.Integer, Inv, out n) ? (object)n : keys[k]).ToArray();
            List<ManagementObject> found = Select(c, cls, KeyWhere(cls, 0), args);
            return 1 == found.Count ? found[0] : null;
        }

        private static string KeyWhere(WmiClass cls, int firstArg)
        {
            return "where " + string.Join(" and ", cls.Keys.Select((k, i) => "[" + k + "] = @" + (i + firstArg)));
        }

        private static int Update(SqliteConnection c, WmiClass cls, ManagementObject o, string prop, object value)
        {
            var args = new List<object> { value };
            args.AddRange(cls.Keys.Select(k => getProperty(o, k)));
            using (SqliteCommand cmd = SiteDb.Cmd(c, "update [" + cls.Name + "] set [" + prop + "] = @0 " + KeyWhere(cls, 1), args.ToArray()))
            {
                return cmd.ExecuteNonQuery();
            }
        }

        private static void SetPath(ManagementObject o, WmiClass cls)
        {
            var keys = cls.Keys.ToDictionary(k => k, k => getProperty(o, k));
            o.Path = new ManagementPath(Head + RelPath(cls.Name, keys), cls.Name);
        }

        private static string RelPath(string className, Dictionary<string, object> keys)
        {
            IEnumerable<string> parts = keys.Select(k => k.Key + "=" + (k.Value is string
                ? "\"" + ((string)k.Value).Replace("\\", "\\\\").Replace("\"", "\\\"") + "\""
                : Convert.ToString(k.Value, Inv)));
            return className + (0 == keys.Count ? "=@" : "." + string.Join(",", parts));
        }

        // Class.Key=value,Key="value" after an optional \\server\namespace: head; values come back unquoted.
        private static bool ParsePath(string path, out string cls, out Dictionary<string, string> keys)
        {
            keys = new Dictionary<string, string>(NoCase);
            // The server and namespace in a path are dropped without a check, so a path naming
            // another machine or namespace still reads this machine's database, where WMI would go
            // to that server and namespace.
            string rel = stripNamespace(path) ?? string.Empty;
            int dot = rel.IndexOf('.');
            cls = (dot < 0 ? rel : rel.Substring(0, dot)).Trim();
            string rest = dot < 0 ? string.Empty : rel.Substring(dot + 1);
            int i = 0;
            while (i < rest.Length)
            {
                int eq = rest.IndexOf('=', i);
                if (eq < 0)
                {
                    return false;
                }
                string key = rest.Substring(i, eq - i).Trim();
                var value = new StringBuilder();
                i = eq + 1;
                if (i < rest.Length && '"' == rest[i])
                {
                    for (i++; i < rest.Length && '"' != rest[i]; i++)
                    {
                        i += '\\' == rest[i] && i + 1 < rest.Length ? 1 : 0;
                        value.Append(rest[i]);
                    }
                    i++;
                }
                else
                {
                    for (; i < rest.Length && ',' != rest[i]; i++)
                    {
                        value.Append(rest[i]);
                    }
                }
                keys[key] = value.ToString().Trim();
                while (i < rest.Length && (',' == rest[i] || ' ' == rest[i]))
                {
                    i++;
                }
            }
            return cls.Length > 0;
        }

        private static Dictionary<string, Tuple<ManagementObject, string>> Snapshot(SqliteConnection c, List<WmiClass> classes)
        {
            var snap = new Dictionary<string, Tuple<ManagementObject, string>>();
            foreach (ManagementObject o in classes.SelectMany(cls => Select(c, cls, string.Empty)))
            {
                string sig = string.Join("|", o.Properties.m_List.Select(p => p.Name + "=" + (p.Value is byte[] ? Convert.ToBase64String((byte[])p.Value) : Convert.ToString(p.Value, Inv))));
                snap[o.Path.Path] = Tuple.Create(o, sig);
            }
            return snap;
        }

        private static ManagementBaseObject NewEvent(string eventClass, ManagementObject target, ManagementObject previous)
        {
            Func<ManagementObject, ManagementBaseObject> embed = o =>
            {
                var e = new ManagementBaseObject(o.ClassPath.ClassName);
                e.Properties.m_List.AddRange(o.Properties.m_List.Select(p => new PropertyData(p.Name, p.Value)));
                return e;
            };
            var ev = new ManagementBaseObject(eventClass);
            ev["TargetInstance"] = embed(target);
            if (null != previous)
            {
                ev["PreviousInstance"] = embed(previous);
            }
            ev["TIME_CREATED"] = (ulong)DateTime.UtcNow.ToFileTimeUtc();
            return ev;
        }
    }

    // Releases what the WMI calls returned; the stand-in's objects hold no unmanaged resources, so this only drops references.
    public class ManagementObjectDisposer
    {
        private readonly List<object> m_Items = new List<object>();

        public void Add(ManagementBaseObject instance)
        {
            if (null != instance)
            {
                m_Items.Add(instance);
            }
        }

        public void Add(ManagementObjectCollection instances)
        {
            if (null != instances)
            {
                m_Items.Add(instances);
            }
        }

        public void Dispose()
        {
            m_Items.Clear();
        }

        public static void DisposeOne(ManagementBaseObject instance)
        {
        }

        public static void DisposeOne(ManagementObjectCollection instances)
        {
        }
    }
}
