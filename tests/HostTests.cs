/*
 * Runs the plug-in as a host would, against a fresh sample site, and checks what each host-facing
 * call does to the site and what it reports back. Each test builds its systems through Join, which
 * registers, configures and connects an AcSystem in the same order the host example uses. Status
 * reports and events arrive through host-wide events; the handlers collect them under locks, and
 * helpers poll those lists until a wanted item appears. Dispose unhooks the handlers, closes every
 * joined system and removes it from the plug-in's registry. One test instead runs the example
 * executable under mono and reads its printed configuration.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using Microsoft.Win32;
using Milestone.ACMServer.Plugins;
using Xunit;

namespace OnGuard.Tests
{
    /// <summary>The plug-in's jobs for the host, joined as the example joins them, on a fresh sample site.</summary>
    public class HostTests : IDisposable
    {
        /// <summary>
        /// Path under the 32-bit HKLM view where the id-form test writes its UseNewIds value.
        /// </summary>
        private const string PluginKey = @"Software\VideoOS\ServiceHost\ACMServer\Plugins\OnGuardAcmServer";
        private readonly List<AcSystem> m_Systems = new List<AcSystem>();
        /// <summary>
        /// Every fetch status report from every system, in arrival order; Fetched filters it by
        /// SystemId, and all access is under its own lock.
        /// </summary>
        private readonly List<ACMSFetchConfigurationStatusChangedEventArgs> m_Fetch = new List<ACMSFetchConfigurationStatusChangedEventArgs>();
        private readonly List<ACMSEvent> m_Events = new List<ACMSEvent>();
        /// <summary>
        /// Hook run after each report is recorded; it does nothing unless a test replaces it to
        /// step into a fetch while it runs.
        /// </summary>
        private Action<ACMSFetchConfigurationStatusChangedEventArgs> m_OnFetch = e => { };

        public HostTests()
        {
            // Every test starts from a freshly built database and no plug-in files, so files such
            // as EventTypes.csv are only there if this test wrote them.
            Site.FreshDatabase();
            Site.ClearPluginFiles();
            // These subscriptions are host-wide, so Dispose must remove them or a finished test's
            // lists would keep collecting reports.
            ACMSSystemEvents.FetchConfigurationStatusChanged += OnFetch;
            ACMSSystemEvents.EventsOccured += OnEvents;
        }

        public void Dispose()
        {
            ACMSSystemEvents.FetchConfigurationStatusChanged -= OnFetch;
            ACMSSystemEvents.EventsOccured -= OnEvents;
            // Undoes Join for each system: closes it and takes its id out of the plug-in's
            // SystemsById.
            foreach (AcSystem s in m_Systems)
            {
                ACMSSystem x;
                s.Close(false);
                Site.Plugin.SystemsById.TryRemove(s.Id, out x);
            }
        }

        [Theory]
        [InlineData("OnGuard", "StateOnGuardServerConnected")]
        [InlineData("Elsewhere", "StateOnGuardServerDisconnected")]
        public void ConnectFollowsTheDatabaseAndSetPropertiesWritesSettings(string strDbName, string strState)
        {
            // The DbName override decides the outcome: "OnGuard" reaches the sample database and
            // reports connected, while "Elsewhere" stays disconnected.
            AcSystem s = Join("DbName=" + strDbName);
            Assert.Equal(new[] { strState }, s.ConnectionState.StateTypeIds);
            Assert.Equal("Server|localhost", s.ConnectionState.OperationableInstanceId);
            // SetProperties also writes the settings file, so the chosen DbName must appear there
            // as a JSON pair.
            Assert.Contains("\"DbName\": \"" + strDbName + "\"", File.ReadAllText(Settings.Settings.ConfigFilePath));
            s.Disconnect();
            Assert.Equal(new[] { "StateOnGuardServerDisconnected" }, s.ConnectionState.StateTypeIds);
        }

        [Fact]
        public void AConnectThatCannotReadTheEventTypesLeavesTheLibraryStopped()
        {
            // With no EVENT table, Connect cannot read the event types, so the system must stay
            // disconnected and the library's server must not be left running.
            Site.Sql("drop table EVENT");
            AcSystem s = Join();
            Assert.Equal(new[] { "StateOnGuardServerDisconnected" }, s.ConnectionState.StateTypeIds);
            Assert.False(elrevex.onguard.ElrevexOnGuardFactory.instance.isServerRunning());
        }

        [Fact]
        public void FetchConfigurationReportsProgressThenTheSite()
        {
            // MODE 5 and STATUS 5 on reader 3 are expected to surface on units[9], the "Door B"
            // reader, as FacCodeOnly and "Online, CabinetTamper".
            Site.Sql("update READER set MODE = 5, STATUS = 5 where READERID = 3");
            AcSystem s = Join();
            ACMSConfiguration c = Fetch(s);

            List<ACMSFetchConfigurationStatusChangedEventArgs> f = Fetched(s);
            // Keeps only reports with a progress value; comparing that sequence with its sorted
            // copy proves it never goes down, and it must run from 0 to 1.
            double[] progress = f.Where(e => e.Progress.HasValue).Select(e => e.Progress.Value).ToArray();
            Assert.Equal(progress.OrderBy(p => p), progress);
            Assert.Equal(0, progress.First());
            Assert.Equal(1, progress.Last());
            // Fetch returns the first report with a configuration, and it must be the same object
            // as the last report's.
            Assert.Same(c, f.Last().Configuration);

            Assert.Equal("Server|localhost", c.Elements.OfType<ACMSServer>().Single().Id);
            Assert.Equal(new[] { "ACServer" }, c.Elements.OfType<ACMSServerType>().Select(t => t.Id));
            Assert.Equal(new[] { "Panel", "Door", "Reader", "Input", "Output", "AlarmPanel" }, c.Elements.OfType<ACMSUnitType>().Select(t => t.Id));
            Assert.Equal(13, c.Elements.OfType<ACMSCommandType>().Count());
            Assert.Equal(55, c.Elements.OfType<ACMSStateType>().Count());
            // The event types are the rows of EVENT plus two more.
            Assert.Equal(2 + (long)Site.Sql("select count(*) from EVENT"), c.Elements.OfType<ACMSEventType>().Count());
            // The id's 4_8 suffix matches the last two columns of the EVENTS row the alarm test
            // inserts.
            Assert.Contains(c.Elements.OfType<ACMSEventType>(), t => t.Id == "OnGuard_door_forced_open_4_8" && t.Name == "OnGuard Door Forced Open");

            List<ACMSUnit> units = c.Elements.OfType<ACMSUnit>().ToList();
            // Maps a parent id to that unit's name, or null when there is none; a top-level panel
            // therefore reads "Panel Panel 1 " with a trailing space.
            Func<string, string> parent = id => units.Where(u => u.Id == id).Select(u => u.Name).SingleOrDefault();
            Assert.Equal(new[]
            {
                "Panel Panel 1 ", "Door Door for Door A In Panel 1", "Reader Door A In Door for Door A In",
                "Input Door A Request Exit Door A In", "Input Door A Contact Door A In", "Output Door A Strike Door A In",
                "Output Door A Buzzer Door A In", "Reader Door A Out Door for Door A In", "Door Door for Door B Panel 1",
                "Reader Door B Door for Door B", "AlarmPanel IO Module 10 Panel 1", "Input IO 10 Input 1 IO Module 10",
                "Output IO 10 Output 1 IO Module 10",
            }, units.Select(u => u.TypeId + " " + u.Name + " " + parent(u.ParentId)));
            // Indexes follow the order asserted above: 0 is the panel, 2 the "Door A In" reader, 9
            // the "Door B" reader and 11 "IO 10 Input 1".
            Assert.Equal("Controller", Property(units[0], "PanelType"));
            Assert.Equal("FacCodeOnly", Property(units[9], "Mode"));
            Assert.Equal("Online, CabinetTamper", Property(units[9], "HardwareStatus"));
            Assert.Equal("CardOnly", Property(units[2], "Mode"));
            Assert.Equal("Online", Property(units[2], "HardwareStatus"));
            Assert.Equal("101", Property(units[11], "Id"));
        }

        [Fact]
        public void CancelFetchConfigurationStopsAFetch()
        {
            AcSystem s = Join();
            ManualResetEventSlim started = new ManualResetEventSlim(), cancelled = new ManualResetEventSlim();
            // The first report waits in the handler, up to 10 seconds, for the cancel message, so
            // the thread raising it cannot go on with the fetch before CancelFetchConfiguration is
            // called.
            m_OnFetch = e =>
            {
                if ("FetchConfiguration cancelled." == e.Message)
                {
                    cancelled.Set();
                }
                else if (!started.IsSet)
                {
                    started.Set();
                    cancelled.Wait(10000);
                }
            };
            s.StartFetchConfiguration();
            Assert.True(started.Wait(10000));
            s.CancelFetchConfiguration();
            List<ACMSFetchConfigurationStatusChangedEventArgs> f = Fetched(s);
            Assert.Equal("Fetching configuration cancelled.", f.Last().Message);
            // A cancelled fetch must never have got past progress 0 or delivered a configuration.
            Assert.DoesNotContain(f, e => null != e.Configuration || e.Progress > 0);
        }

        [Fact]
        public void EventTypesCsvIsWrittenByTheFirstFetchAndReadByTheNext()
        {
            AcSystem s = Join();
            Fetch(s);
            string strPath = Path.Combine(Settings.Settings.AppLocalPath, "EventTypes.csv");
            string[] lines = File.ReadAllLines(strPath);
            Assert.Equal((long)Site.Sql("select count(*) from EVENT"), lines.Length);
            // Renames the event in the cached CSV and then empties EVENT, so the "OnGuard Door
            // Forced" name seen on the second fetch can only have come from the file.
            File.WriteAllLines(strPath, lines.Select(l => l.Replace("Door Forced Open,", "Door Forced,")));
            Site.Sql("delete from EVENT");
            Assert.Contains(Fetch(s).Elements.OfType<ACMSEventType>(), t => t.Id == "OnGuard_door_forced_open_4_8" && t.Name == "OnGuard Door Forced");
        }

        [Fact]
        public void GetStatesGivesTheSiteStatesAndUnknownForAnIdThePluginDoesNotKnow()
        {
            // Reader mode 0, input status 256 and alarm panel status 0 are expected below as Door
            // B locked, the input masked and the IO module offline.
            Site.Sql("update READER set MODE = 0 where READERID = 3");
            Site.Sql("update Lnl_AlarmInput set Status = 256");
            Site.Sql("update Lnl_AlarmPanel set Status = 0");
            AcSystem s = Join();
            List<ACMSUnit> units = Fetch(s).Elements.OfType<ACMSUnit>().ToList();
            List<ACMSState> states = s.GetStates(units.Select(u => u.Id).Concat(new[] { "Door|Gone" })).ToList();
            // States come back one per requested id and in request order, including the unknown
            // "Door|Gone", which gets DoorUnknown.
            Assert.Equal(units.Select(u => u.Id).Concat(new[] { "Door|Gone" }), states.Select(st => st.OperationableInstanceId));
            Assert.Equal(new[]
            {
                "Panel.png StateOnGuardPanelOnline", "DoorClosed StateOnGuardDoorOnline", "Reader.png StateOnGuardReaderOnline,StateOnGuardReaderModeCardOnly",
                "Input.png StateOnGuardInputCancelled", "Input.png StateOnGuardInputCancelled", "Output.png StateOnGuardOutputCancelled",
                "Output.png StateOnGuardOutputCancelled", "Reader.png StateOnGuardReaderOnline,StateOnGuardReaderModeCardOnly",
                "DoorClosedLocked StateOnGuardDoorClosed,StateOnGuardDoorLocked,StateOnGuardDoorOnline",
                "Reader_Locked.png StateOnGuardReaderOnline,StateOnGuardReaderClosed,StateOnGuardReaderLocked,StateOnGuardReaderModeLocked",
                "IoControlModule_Offline.png StateOnGuardAlarmPanelOffline", "Input_Masked.png StateOnGuardInputMasked", "Output.png StateOnGuardOutputCancelled",
                "DoorUnknown StateOnGuardDoorUnknown",
            }, states.Select(st => st.IconKey + " " + string.Join(",", st.StateTypeIds)));
        }

        [Fact]
        public void ExecuteCommandOfEachTypeChangesTheSite()
        {
            // A one-unit Duration lets the pulse run out during the test, which the final Wait
            // depends on.
            Site.Sql("update Lnl_AlarmOutput set Duration = 1");
            AcSystem s = Join();
            List<ACMSUnit> units = Fetch(s).Elements.OfType<ACMSUnit>().ToList();
            Func<string, string> unit = n => units.Single(u => u.Name == n).Id;
            string reader = "select MODE from READER where READERID = 3", output = "select Status from Lnl_AlarmOutput", input = "select Status from Lnl_AlarmInput";
            // Each row holds a unit name, a command, a query reading the changed column and the
            // value it must then return; for example, CommandReaderSetModeDefault is expected to
            // leave MODE at 2.
            foreach (string[] c in new[]
            {
                new[] { "Door for Door B", "CommandDoorOpen", "select LASTOPEN is not null from READER where READERID = 3", "1" },
                new[] { "Door B", "CommandReaderSetModeLocked", reader, "0" },
                new[] { "Door B", "CommandReaderSetModeUnlocked", reader, "4" },
                new[] { "Door B", "CommandReaderSetModeCardOnly", reader, "1" },
                new[] { "Door B", "CommandReaderSetModePinOrCard", reader, "2" },
                new[] { "Door B", "CommandReaderSetModePinAndCard", reader, "3" },
                new[] { "Door B", "CommandReaderSetModeFacCodeOnly", reader, "5" },
                new[] { "Door B", "CommandReaderSetModeDefault", reader, "2" },
                new[] { "IO 10 Output 1", "CommandOutputActivate", output, "1" },
                new[] { "IO 10 Output 1", "CommandOutputDeactivate", output, "0" },
                new[] { "IO 10 Output 1", "CommandOutputPulse", output, "1" },
                new[] { "IO 10 Input 1", "CommandInputMask", input, "256" },
                new[] { "IO 10 Input 1", "CommandInputUnmask", input, "0" },
            })
            {
                ACMSCommandResult r = s.ExecuteCommand(unit(c[0]), c[1]);
                Assert.True(r.Success, c[1] + " " + r.Message);
                // Both sides carry the command name, so a mismatch names the failing command; the
                // query result is compared as text.
                Assert.Equal(c[1] + " " + c[3], c[1] + " " + Site.Sql(c[2]));
            }
            // After the pulse, polls until the output's Status is back to 0; returning a non-null
            // string tells Wait it is done.
            Assert.NotNull(Wait(() => "0" == Site.Sql(output).ToString() ? "" : null));
        }

        [Theory]
        [InlineData("DisableCommands=true", "CommandDoorOpen", "Commands are currently disabled.")]
        [InlineData("DisableCommands=false", "CommandDoorClose", "Invalid command.")]
        public void ExecuteCommandIsRefused(string strDisable, string strCommand, string strMessage)
        {
            AcSystem s = Join(strDisable);
            string strDoor = Fetch(s).Elements.OfType<ACMSUnit>().First(u => u.TypeId == "Door").Id;
            // One case refuses because DisableCommands is set, the other because CommandDoorClose
            // is not accepted; either way, no reader may get a LASTOPEN.
            ACMSCommandResult r = s.ExecuteCommand(strDoor, strCommand);
            Assert.False(r.Success);
            Assert.Equal(strMessage, r.Message);
            Assert.Equal(0L, Site.Sql("select count(*) from READER where LASTOPEN is not null"));
        }

        [Fact]
        public void CredentialHoldersAreFoundSearchedAndPictured()
        {
            // The plug-in keeps the property list for its life; start from none, as a newly started host does.
            object oApi = typeof(Plugin).GetProperty("AcApi", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(Site.Plugin);
            // The property and field are reached by name through reflection, so renaming either
            // breaks this test only when it runs.
            oApi.GetType().GetField("m_CredHolderPropsToDisplay", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(oApi, null);
            AcSystem s = Join();
            Fetch(s);

            // "smi" must match only Alice Smith, with no Partial flag under a limit of 10.
            ACMSCredentialHolderSearchResults found = s.SearchCredentialHolders(new ACMSSearchCredentialHoldersFilter("smi", 10));
            Assert.False(found.Partial);
            ACMSCredentialHolderSearchResult alice = found.Results.Single();
            Assert.Equal("Alice Smith", alice.Name);
            // An empty filter with 1 as the second argument must give exactly one result marked
            // Partial.
            ACMSCredentialHolderSearchResults all = s.SearchCredentialHolders(new ACMSSearchCredentialHoldersFilter("", 1));
            Assert.True(all.Partial);
            Assert.Single(all.Results);

            ACMSCredentialHolder h = s.GetCredentialHolder(alice.Id);
            Assert.Equal("Alice Smith", h.Name);
            Assert.Equal(new[] { "Employee" }, h.Roles);
            Assert.Equal(alice.ImageKey, h.ImageKey);
            // Keeps the non-blank, non-"//" lines of the property list the plug-in writes; the
            // holder's keys must be BadgeNumbers followed by these, in file order.
            string[] listed = File.ReadAllLines(Path.Combine(Settings.Settings.AppLocalPath, "CredHolderProps.dat")).Where(l => l.Length > 0 && !l.StartsWith("//")).ToArray();
            Assert.Contains("DEPT", listed);
            Assert.Equal(new[] { "BadgeNumbers" }.Concat(listed), h.Properties.Select(p => p.Key));
            Assert.Equal("1001", h.Properties.First().Value);

            Assert.Equal(new[] { h.ImageKey }, s.CredentialHolderImageKeys);
            MemoryStream ms = new MemoryStream();
            s.GetCredentialHolderImage(h.ImageKey).GetStream().CopyTo(ms);
            // The image stream must hold exactly the bytes of employee 1's LNL_BLOB row.
            Assert.Equal((byte[])Site.Sql("select LNL_BLOB from MMOBJS where EMPID = 1"), ms.ToArray());
        }

        [Theory]
        [InlineData(4, 1)]
        [InlineData(11, 1)]
        [InlineData(1, 0)]
        public void AlarmChangedAcknowledgesTheLoggedAlarmEvent(int nState, long nAcks)
        {
            AcSystem s = Join();
            Fetch(s);
            // Logs a door forced open alarm with serial 501 on panel 1, alarm 1; its last two
            // values, 4 and 8, give the event type id awaited below.
            Site.Sql("insert into EVENTS values (501, 1, 1, 0, 0, @0, 4, 8)", DateTime.UtcNow);
            ACMSEvent e = Wait(() => { lock (m_Events) return m_Events.FirstOrDefault(x => x.EventTypeId == "OnGuard_door_forced_open_4_8"); });
            // The user and text of the update must come out in ACKNOTES as "jdoe - checked";
            // states 4 and 11 must write that row, while state 1 must not.
            s.AlarmChanged(new ACMSAlarmChangedEventArgs(new ACMSAlarm(nState, "", e.Id, new ACMSAlarmUpdate("jdoe", "checked"))));
            Assert.Equal(nAcks, Site.Sql("select count(*) from ALARMACK where SERIALNUM = 501 and PANELID = 1 and ALARMID = 1 and ACKNOTES = 'jdoe - checked'"));
        }

        [Theory]
        [InlineData(0, "Panel|\\\\.\\ROOT\\OnGuard:Lnl_Panel.ID=\"1\"")]
        [InlineData(1, "Panel|\\\\{0}\\ROOT\\OnGuard:Lnl_Panel.ID=\"1\"")]
        [InlineData(null, "Panel|\\\\{0}\\ROOT\\OnGuard:Lnl_Panel.ID=\"1\"")]
        public void UseNewIdsChoosesTheIdForm(int? nUseNewIds, string strPanelInstanceId)
        {
            using (RegistryKey k = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry32))
            {
                // Picks the highest of the three paths that does not exist yet, or the plug-in key
                // itself, so finally deletes a single tree covering what the test created.
                string strCreated = new[] { "Software", @"Software\VideoOS", PluginKey }.First(p => PluginKey == p || null == k.OpenSubKey(p));
                try
                {
                    // A null case writes no value at all, which must give the same id form as
                    // UseNewIds 1.
                    if (null != nUseNewIds)
                    {
                        using (RegistryKey p = k.CreateSubKey(PluginKey))
                        {
                            p.SetValue("UseNewIds", nUseNewIds.Value, RegistryValueKind.DWord);
                        }
                    }
                    string[] lines = Example();
                    // The expected unit id is the upper-case hex MD5 of the instance path; with 0
                    // the path keeps "." as host, with 1 or no value {0} becomes the machine name.
                    string strId = string.Concat(MD5.Create().ComputeHash(Encoding.UTF8.GetBytes(string.Format(strPanelInstanceId, Environment.MachineName))).Select(b => b.ToString("X2")));
                    Assert.Contains("  ACMSUnit " + strId + " \"Panel 1\" type=Panel parent=", lines);
                    // The example's output must end with "Closed." after the quit it was sent.
                    Assert.Equal("Closed.", lines.Last());
                }
                finally
                {
                    k.DeleteSubKeyTree(strCreated, false);
                }
            }
        }

        [Fact]
        public void CloseRaisesClosingAndPluginDefinitionCloseClosesEverySystem()
        {
            AcSystem s1 = Join(), s2 = Join();
            object sender = null;
            s1.Closing += (o, e) => sender = o;
            // Closing the plug-in definition must empty SystemsById and disconnect every system
            // without raising Closing; only s1.Close(true) raises it, with s1 as sender.
            Site.Container.PluginDefinition.Close();
            Assert.Empty(Site.Plugin.SystemsById);
            Assert.Equal(new[] { "StateOnGuardServerDisconnected" }, s2.ConnectionState.StateTypeIds);
            Assert.Null(sender);
            s1.Close(true);
            Assert.Same(s1, sender);
        }

        /// <summary>
        /// Records the report first, then runs the test's hook, so a hook that blocks still leaves
        /// its report visible to Fetched.
        /// </summary>
        private void OnFetch(Guid id, ACMSFetchConfigurationStatusChangedEventArgs e)
        {
            lock (m_Fetch)
            {
                m_Fetch.Add(e);
            }
            m_OnFetch(e);
        }

        private void OnEvents(Guid id, IEnumerable<ACMSEvent> events)
        {
            lock (m_Events)
            {
                m_Events.AddRange(events);
            }
        }

        // The host's part, as the example does it.
        private AcSystem Join(params string[] overrides)
        {
            Site.Plugin.Init();
            AcSystem s = new AcSystem { Id = Guid.NewGuid() };
            m_Systems.Add(s);
            // The system is registered in the plug-in before Init, SetProperties and Connect run,
            // as in the host example; overrides such as "DbName=Elsewhere" replace sample
            // properties.
            Site.Plugin.SystemsById[s.Id] = s;
            s.Init(null);
            s.SetProperties(Site.Properties(overrides));
            s.Connect();
            // Lets the library's event handling start, so that a test's quick Close does not abort threads just started.
            Thread.Sleep(300);
            return s;
        }

        private ACMSConfiguration Fetch(AcSystem s)
        {
            lock (m_Fetch)
            {
                // Clearing old reports makes Fetched and the Wait below see only this fetch.
                m_Fetch.Clear();
            }
            s.StartFetchConfiguration();
            ACMSConfiguration c = Wait(() => Fetched(s).Select(e => e.Configuration).FirstOrDefault(x => null != x));
            // Applies the fetched configuration as the host does before the test uses its units.
            s.ApplyConfiguration(c);
            return c;
        }

        private List<ACMSFetchConfigurationStatusChangedEventArgs> Fetched(AcSystem s)
        {
            lock (m_Fetch)
            {
                return m_Fetch.Where(e => e.SystemId == s.Id).ToList();
            }
        }

        private static string Property(ACMSElement e, string strKey)
        {
            // Throws if the element has no property with that key.
            return e.Properties.First(p => p.Key == strKey).Value;
        }

        private static T Wait<T>(Func<T> f) where T : class
        {
            T t = null;
            // Polls f through Site.Until with 10 as its limit and fails the test if f never
            // returned non-null; t keeps the last value f gave.
            Assert.True(Site.Until(() => null != (t = f()), 10));
            return t;
        }

        // Runs the host example on the sample properties until the configuration is printed, then types quit.
        private static string[] Example()
        {
            // From a base directory such as .../tests/bin/Debug/net48/, four ".." steps lead to
            // the folder holding tests and example.
            string strDir = AppDomain.CurrentDomain.BaseDirectory, strRoot = Path.GetFullPath(Path.Combine(strDir, "..", "..", "..", ".."));
            // Trimming the slash makes GetDirectoryName return the parent, so "Debug" is reused to
            // find example/bin/Debug/net48/OnGuardExample.exe.
            string strExe = Path.Combine(strRoot, "example", "bin", Path.GetFileName(Path.GetDirectoryName(strDir.TrimEnd('/'))), "net48", "OnGuardExample.exe");
            ProcessStartInfo i = new ProcessStartInfo("mono", "\"" + strExe + "\" \"" + Path.Combine(strRoot, "example", "sample.properties") + "\"")
            {
                UseShellExecute = false, RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true,
            };
            List<string> lines = new List<string>();
            using (Process p = Process.Start(i))
            {
                p.OutputDataReceived += (o, e) => { lock (lines) if (null != e.Data) lines.Add(e.Data); };
                // Standard error is read and dropped so that the child cannot block on a full
                // pipe.
                p.ErrorDataReceived += (o, e) => { };
                p.BeginOutputReadLine();
                p.BeginErrorReadLine();
                // "IO 10 Output 1" is the last unit printed, so seeing it means the configuration
                // is fully out before quit is typed.
                Wait(() => { lock (lines) return lines.FirstOrDefault(l => l.Contains("\"IO 10 Output 1\"")); });
                p.StandardInput.WriteLine("quit");
                if (!p.WaitForExit(30000))
                {
                    p.Kill();
                }
                // After a kill, or a clean exit, this wait without a timeout also lets the
                // asynchronous output handler finish before the lines are returned.
                p.WaitForExit();
                Assert.Equal(0, p.ExitCode);
            }
            return lines.ToArray();
        }
    }
}
