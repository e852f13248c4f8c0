/*
 * Exercises the library's public calls on a fresh copy of the sample site database. Each test gets
 * its own instance, which copies the database, starts the shared library on it and waits briefly
 * for credential holders; Dispose then stops it. Tests change rows through Site.Sql before or
 * after discovery, then check what discovery, getStates, executeCommand, the credential-holder and
 * picture calls, a separate CacheMgr and ackEvent return. Because Lib is static, the constructor's
 * start and Dispose's stop are what keep the tests apart.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using elrevex.onguard;
using elrevex.onguard.data;
using Xunit;

namespace OnGuard.Tests
{
    /// <summary>The library's public calls through ElrevexOnGuardFactory.instance, each on a fresh copy of the sample site.</summary>
    public class LibraryTests : IDisposable
    {
        /// <summary>
        /// One instance shared by every test; only the start/stop pairing in the constructor and
        /// Dispose separates one test's use of it from the next.
        /// </summary>
        private static readonly IElrevexOnGuard Lib = ElrevexOnGuardFactory.instance;
        /// <summary>
        /// xUnit builds a new instance per test, so each test copies its own database; this
        /// initializer runs before the constructor, so Start can already use its directory.
        /// </summary>
        private readonly string m_Db = Site.FreshDatabase();

        public LibraryTests()
        {
            // A failed start here fails every test in the class before its body runs.
            Assert.True(Start());
            // The first credential-holder load also releases the event handler's start.
            for (int i = 0; i < 100 && !Lib.credHoldersAreAvailable(); i++)
            {
                // Polls at most 100 times at 20 ms, about two seconds, and does not fail if
                // holders are still unavailable; CredentialHoldersAfterTheFirstLoad asserts
                // availability itself.
                System.Threading.Thread.Sleep(20);
            }
        }

        public void Dispose()
        {
            // The result is ignored, so stopping an already stopped library, as after
            // StartStopAndIsServerRunning, does not fail the test.
            Lib.stop();
        }

        /// <summary>
        /// StartStopAndIsServerRunning passes a name with no matching database to check that start
        /// returns false.
        /// </summary>
        private bool Start(string strDbName = "OnGuard")
        {
            // Numbers are written as uint literals, so they are boxed as uint in the map.
            var props = new Dictionary<string, object>
            {
                { "DbMachineName", "localhost" }, { "DbInstanceName", "" }, { "DbName", strDbName }, { "DbUserName", "sa" },
                { "DbPassword", "secret" }, { "DbUsesIntegratedSecurity", false }, { "EventProcessBatchSize", 100u },
                { "EventProcessSleepInterval", 200u }, { "ConnectionProfileName", "localhost" }, { "CardHolderProcessSleepInterval", 60u },
                { "DoEventPropagation", true }, { "ReaderPollingInterval", 60u }, { "LivePropertyUpdateInterval", 0u },
                { "DoProcessStateChanges", true }, { "DisableCommands", false }, { "EventCommandTimeout", 30u },
            };
            // start receives the database's directory rather than its file path; the four
            // callbacks do nothing, so these tests look only at return values.
            return Lib.start(Path.GetDirectoryName(m_Db), true, e => { }, e => { }, s => { }, i => { }, props);
        }

        private DiscoveryResults Discover()
        {
            DiscoveryResults r;
            // doDiscovery reports success by its return value and the results through out; a
            // failed discovery fails the calling test here.
            Assert.True(Lib.doDiscovery(out r));
            return r;
        }

        [Fact]
        public void StartStopAndIsServerRunning()
        {
            Assert.True(Lib.isServerRunning());
            Assert.True(Lib.stop());
            // After stop, the running flag, holder availability and panel list all read as
            // stopped.
            Assert.False(Lib.isServerRunning());
            Assert.False(Lib.credHoldersAreAvailable());
            Assert.Null(Lib.getPanels());
            // A start on a database that is not there returns false and leaves the library
            // stopped.
            Assert.False(Start("Nope"));
            Assert.False(Lib.isServerRunning());
        }

        [Fact]
        public void DiscoveryFindsTheSitesPanelDoorsAndIoModule()
        {
            // The sample site has one panel, two doors whose readers are 1 and 2 and then 3, and
            // one IO module with one input and one output.
            DiscoveryResults r = Discover();
            Panel p = Assert.Single(r.panels);
            Assert.Equal(1, p.PanelId);
            Assert.Equal("Panel 1", p.DisplayName);
            Assert.Equal(2, r.doors.Count);
            Door a = r.doors[0], b = r.doors[1];
            Assert.Equal(new[] { 1, 2 }, a.Readers.Select(x => x.ReaderId));
            Assert.Equal(new[] { 3 }, b.Readers.Select(x => x.ReaderId));
            Reader r1 = a.Readers[0];
            Assert.Equal(new[] { "Door A Request Exit", "Door A Contact" }, r1.AuxInputs.Select(x => x.Name));
            Assert.Equal(new[] { "Door A Strike", "Door A Buzzer" }, r1.AuxOutputs.Select(x => x.Name));
            IoControlModule m = Assert.Single(r.ioControlModules);
            Assert.Equal("IO 10 Input 1", Assert.Single(m.Inputs).Name);
            Assert.Equal("IO 10 Output 1", Assert.Single(m.Outputs).Name);
            // Each getter is checked from its cache and with a forced reload; both must give the
            // same ids as discovery.
            foreach (bool bForce in new[] { false, true })
            {
                Assert.Equal(new[] { p.Id }, Lib.getPanels(bForce).Select(x => x.Id));
                // getDoors' order is not assumed: OrderBy moves door A first to match discovery's
                // order.
                Assert.Equal(r.doors.Select(x => x.Id), Lib.getDoors(bForce).Select(x => x.Id).OrderBy(x => x == a.Id ? 0 : 1));
                Assert.Equal(r1.AuxOutputs.Select(x => x.Id), Lib.getDoors(bForce).Single(x => x.Id == a.Id).Readers[0].AuxOutputs.Select(x => x.Id));
                Assert.Equal(m.Inputs.Select(x => x.Id), Assert.Single(Lib.getIoControlModules(bForce)).Inputs.Select(x => x.Id));
            }
        }

        [Fact]
        public void AnOnBoardReaderOfA2220PanelHasTwoAuxInputsAndOneAuxOutput()
        {
            // Renaming every panel type and setting reader 1's CTRLTYPE to 30 makes discovery list
            // only the strike as an aux output, while both aux inputs remain.
            Site.Sql("update PANELTYPE set NAME = 'LNL-2220'");
            Site.Sql("update READER set CTRLTYPE = 30 where READERID = 1");
            Reader r1 = Discover().doors[0].Readers[0];
            Assert.Equal(new[] { "Door A Request Exit", "Door A Contact" }, r1.AuxInputs.Select(x => x.Name));
            Assert.Equal(new[] { "Door A Strike" }, r1.AuxOutputs.Select(x => x.Name));
        }

        [Fact]
        public void DataObjectsWhoseInstanceIdsDifferOnlyInCaseAreOne()
        {
            // The two ids differ only in the case of the table name, so equality and hashing both
            // have to ignore case for the set to hold one element.
            Panel p1 = new Panel { InstanceId = "Panel|Lnl_Panel.ID=1" }, p2 = new Panel { InstanceId = "Panel|LNL_PANEL.ID=1" };
            Assert.Equal(p1, p2);
            Assert.Single(new HashSet<BaseDataObject> { p1, p2 });
        }

        [Fact]
        public void GetStatesFollowsTheSitesStatusColumns()
        {
            DiscoveryResults r = Discover();
            Door a = r.doors[0];
            IoControlModule m = r.ioControlModules[0];
            var ids = new Dictionary<string, string>
            {
                { "Server", "Server|localhost" }, { "Panel", r.panels[0].Id }, { "Door", a.Id }, { "Reader", r.doors[1].Readers[0].Id },
                { "Input", m.Inputs[0].Id }, { "AuxInput", a.Readers[0].AuxInputs[1].Id }, { "Output", m.Outputs[0].Id }, { "Module", m.Id },
            };
            // Queries all eight ids in one getStates call and maps each role name to its value; an
            // id missing from the result would throw from the indexer.
            Func<Dictionary<string, State.TValue>> states = () =>
            {
                Dictionary<string, State> s = Lib.getStates(ids.Values.ToList());
                return ids.ToDictionary(kv => kv.Key, kv => s[kv.Value].Value);
            };
            // In the unchanged sample, every device is online, while inputs and outputs read
            // Cancelled.
            var expected = new Dictionary<string, State.TValue>
            {
                { "Server", State.TValue.Online }, { "Panel", State.TValue.Online }, { "Door", State.TValue.Online }, { "Reader", State.TValue.Online },
                { "Input", State.TValue.Cancelled }, { "AuxInput", State.TValue.Cancelled }, { "Output", State.TValue.Cancelled }, { "Module", State.TValue.Online },
            };
            Assert.Equal(expected, states());

            // Traced by the expectations below: panel STATUS 5 gives Online plus Tampered; reader
            // 1 STATUS 0x21 gives door A Online plus Forced; reader 3 STATUS 1 with MODE 0 gives
            // Online, Locked and Closed; alarm input and output Status 1 give Triggered; reader
            // input Status 0x100 gives Masked; alarm panel Status 0 gives Offline.
            Site.Sql("update ACCESSPANE set STATUS = 5");
            Site.Sql("update READER set STATUS = 0x21 where READERID = 1");
            Site.Sql("update READER set STATUS = 1, MODE = 0 where READERID = 3");
            Site.Sql("update Lnl_AlarmInput set Status = 1");
            Site.Sql("update Lnl_ReaderInput2 set Status = 0x100");
            Site.Sql("update Lnl_AlarmOutput set Status = 1");
            Site.Sql("update Lnl_AlarmPanel set Status = 0");
            expected = new Dictionary<string, State.TValue>
            {
                { "Server", State.TValue.Online }, { "Panel", State.TValue.Online | State.TValue.Tampered }, { "Door", State.TValue.Online | State.TValue.Forced },
                { "Reader", State.TValue.Online | State.TValue.Locked | State.TValue.Closed }, { "Input", State.TValue.Triggered },
                { "AuxInput", State.TValue.Masked }, { "Output", State.TValue.Triggered }, { "Module", State.TValue.Offline },
            };
            Assert.Equal(expected, states());
        }

        [Fact]
        public void GetStatesReportsTheDevicesOfAPanelMarkedOfflineAsOffline()
        {
            DiscoveryResults r = Discover();
            IoControlModule m = r.ioControlModules[0];
            // Discovery ran before this update, so the ids are the same; getPanels(true) rereads
            // the flag, and every device under that panel then reads Offline.
            Site.Sql("update ACCESSPANE set ISONLINE = 0");
            Assert.False(Assert.Single(Lib.getPanels(true)).IsOnlineInSysAdminApp);
            List<string> ids = new List<string> { r.panels[0].Id, r.doors[1].Readers[0].Id, m.Inputs[0].Id, m.Outputs[0].Id, m.Id };
            Dictionary<string, State> states = Lib.getStates(ids);
            Assert.All(ids, id => Assert.Equal(State.TValue.Offline, states[id].Value));
        }

        /// <summary>
        /// Each row gives the command, the kind of target, a query for the column the command
        /// should change, its expected value, and optional SQL run before discovery. For example,
        /// ReaderDefault first sets ACCESSMODE to 5 and then expects MODE 5, and InputUnmask first
        /// sets Status to 0x100 so that the expected 0 shows the unmask took effect.
        /// </summary>
        [Theory]
        [InlineData(TCommandType.DoorOpen, "Door", "select LASTOPEN is not null from READER where READERID = 1", 1L, null)]
        [InlineData(TCommandType.ReaderDefault, "Reader", "select MODE from READER where READERID = 3", 5L, "update READER set ACCESSMODE = 5 where READERID = 3")]
        [InlineData(TCommandType.ReaderLock, "Reader", "select MODE from READER where READERID = 3", 0L, null)]
        [InlineData(TCommandType.ReaderUnlock, "Reader", "select MODE from READER where READERID = 3", 4L, null)]
        [InlineData(TCommandType.ReaderCardOnly, "Reader", "select MODE from READER where READERID = 3", 1L, null)]
        [InlineData(TCommandType.ReaderPinOrCard, "Reader", "select MODE from READER where READERID = 3", 2L, "update READER set MODE = 0")]
        [InlineData(TCommandType.ReaderPinAndCard, "Reader", "select MODE from READER where READERID = 3", 3L, null)]
        [InlineData(TCommandType.ReaderFacCodeOnly, "Reader", "select MODE from READER where READERID = 3", 5L, null)]
        [InlineData(TCommandType.InputMask, "Input", "select Status from Lnl_AlarmInput", 0x100L, null)]
        [InlineData(TCommandType.InputUnmask, "Input", "select Status from Lnl_AlarmInput", 0L, "update Lnl_AlarmInput set Status = 0x100")]
        [InlineData(TCommandType.OutputActivate, "Output", "select Status from Lnl_AlarmOutput", 1L, null)]
        [InlineData(TCommandType.OutputDeactivate, "Output", "select Status from Lnl_AlarmOutput", 0L, "update Lnl_AlarmOutput set Status = 1")]
        [InlineData(TCommandType.OutputPulse, "Output", "select Status from Lnl_AlarmOutput", 1L, null)]
        public void ExecuteCommandChangesTheSitesColumns(TCommandType cmd, string strTarget, string strRead, long lExpected, string strBefore)
        {
            if (null != strBefore)
            {
                Site.Sql(strBefore);
            }
            DiscoveryResults r = Discover();
            IoControlModule m = r.ioControlModules[0];
            // Door means door A, Reader means door B's reader 3, Input means the module's input,
            // and any other target means the module's output.
            string strId = "Door" == strTarget ? r.doors[0].Id : "Reader" == strTarget ? r.doors[1].Readers[0].Id
                : "Input" == strTarget ? m.Inputs[0].Id : m.Outputs[0].Id;
            Assert.True(Lib.executeCommand(strId, cmd));
            // Convert.ToInt64 evens out whatever scalar type the query returns; for DoorOpen, the
            // query yields 1 once LASTOPEN has been set.
            Assert.Equal(lExpected, Convert.ToInt64(Site.Sql(strRead)));
        }

        [Fact]
        public void UnknownIdsAndIdsOfAnotherKindFail()
        {
            DiscoveryResults r = Discover();
            // The unknown id is 32 hex digits, well formed but matching no object.
            string strInput = r.ioControlModules[0].Inputs[0].Id, strUnknown = "0123456789ABCDEF0123456789ABCDEF";
            // One unknown id makes the whole call return null rather than a partial map.
            Assert.Null(Lib.getStates(new List<string> { strInput, strUnknown }));
            Assert.False(Lib.executeCommand(strUnknown, TCommandType.DoorOpen));
            // Output and reader commands sent to an input id are refused.
            Assert.False(Lib.executeCommand(strInput, TCommandType.OutputActivate));
            Assert.False(Lib.executeCommand(strInput, TCommandType.ReaderLock));
            Assert.Null(Lib.getCredentialHolder(strUnknown));
            Assert.Null(Lib.getPicture(strUnknown));
            // None of the refused commands changed any input's status.
            Assert.Equal(0L, Site.Sql("select count(*) from Lnl_AlarmInput where Status <> 0"));
        }

        [Fact]
        public void CredentialHoldersAfterTheFirstLoad()
        {
            // Relies on the constructor's wait for the first holder load.
            Assert.True(Lib.credHoldersAreAvailable());
            List<CredentialHolder> all = Lib.getCredentialHolders();
            Assert.Equal(new[] { "Alice Smith", "Bob Jones" }, all.Select(c => c.CardHolder.FullName).OrderBy(n => n));
            CredentialHolder alice = all.Single(c => "Alice" == c.CardHolder.FirstName);
            // Alice's photo is read straight from the table so that getPicture's bytes can be
            // compared to it.
            byte[] photo = (byte[])Site.Sql("select LNL_BLOB from MMOBJS where EMPID = 1");
            foreach (bool bForce in new[] { false, true })
            {
                CredentialHolder got = Lib.getCredentialHolder(alice.Id, bForce);
                Assert.Equal(alice.Id, got.Id);
                Assert.Equal("Security", got.CardHolder.Properties["DEPT"]);
                // Each badge is rendered as number, type name and active flag; Alice has exactly
                // one.
                Assert.Equal("1001 Employee True", string.Join(" ", got.Badges.Select(b => b.BadgeNum + " " + b.BadgeTypeName + " " + b.Active)));
                Assert.Equal(photo, Lib.getPicture(alice.Picture.Id, bForce).Bytes);
            }
        }

        [Fact]
        public void AFailedCredentialHolderQueryKeepsTheCachedHolders()
        {
            // Dropping a table the holder query reads makes the forced reload return null, yet the
            // holders from the first load are still returned.
            Site.Sql("drop table UDFEMP");
            Assert.Null(Lib.getCredentialHolders(true));
            Assert.Equal(2, Lib.getCredentialHolders().Count);
        }

        [Fact]
        public void ACacheMapsARemovedHoldersBadgeToItsNewHolder()
        {
            // This CacheMgr lives in its own "own" subdirectory, apart from the library's cache.
            CacheMgr cache = new CacheMgr(Path.Combine(Path.GetDirectoryName(m_Db), "own"));
            Assert.True(cache.loadCaches());
            CredentialHolder bob = Lib.getCredentialHolders(true).Single(c => "Bob" == c.CardHolder.FirstName), found;
            Assert.True(cache.addOrUpdateInstance(CacheMgr.TCacheInstanceType.CredentialHolder, bob));
            Assert.True(cache.removeInstance(CacheMgr.TCacheInstanceType.CredentialHolder, bob));
            // Moves badge key 2, which the lookup below finds as badge number 1002, from Bob,
            // whose cache entry was just removed, to Carol.
            Site.Sql("update BADGE set EMPID = 3 where BADGEKEY = 2");
            Assert.True(cache.addOrUpdateInstance(CacheMgr.TCacheInstanceType.CredentialHolder, Lib.getCredentialHolders(true).Single(c => "Carol" == c.CardHolder.FirstName)));
            Assert.True(cache.getCredentialHolder(1002, out found));
            Assert.Equal("Carol", found.CardHolder.FirstName);
        }

        [Fact]
        public void ACacheReloadsAfterAFailedLoadAndReadsOnlyItsOwnTypes()
        {
            string strDir = Path.Combine(Path.GetDirectoryName(m_Db), "own");
            CacheMgr cache = new CacheMgr(strDir);
            Assert.True(cache.loadCaches());
            Assert.True(cache.addOrUpdateInstances(CacheMgr.TCacheInstanceType.CredentialHolder, Lib.getCredentialHolders()));
            // The saved file, cache/CredHolders.dat, is text that names the DTO type it holds.
            string strFile = Path.Combine(strDir, "cache", "CredHolders.dat"), strSaved = File.ReadAllText(strFile);
            Assert.True(cache.loadCaches());
            // Swapping the DTO type name for Hashtable makes the load fail, so the loader accepts
            // only its own types; writing the file back then loads again and fills the cache.
            File.WriteAllText(strFile, strSaved.Replace("elrevex.onguard.CacheMgr+CredentialHolderDto", "System.Collections.Hashtable"));
            Assert.False(cache.loadCaches());
            File.WriteAllText(strFile, strSaved);
            Assert.True(cache.loadCaches());
            Assert.True(cache.credentialHolderCacheIsNotEmpty());
        }

        [Fact]
        public void EventCategoriesEventTypesAndBadgeType()
        {
            // The exact category map, with no extra entries allowed.
            Assert.Equal(new Dictionary<int, string> { { 0, "OnGuard Access Granted" }, { 1, "OnGuard Access Denied" }, { 4, "OnGuard System" }, { 19, "OnGuard Trouble" } },
                Lib.getEventCategories());
            List<elrevex.onguard.eventing.EventType> types = Lib.getEventTypes();
            Assert.Equal(23, types.Count);
            elrevex.onguard.eventing.EventType t = types.Single(x => 4008 == x.Id);
            // The type with id 4008 has type 4 and subtype 8, and its name joins the description's
            // words with those two numbers.
            Assert.Equal("4 8 Door Forced Open door_forced_open_4_8", string.Join(" ", t.Type, t.SubType, t.Description, t.Name));
            Assert.Equal("Employee", Lib.getBadgeType(1));
            // A badge type id with no row gives null.
            Assert.Null(Lib.getBadgeType(9));
        }

        [Fact]
        public void AckEventOfALoggedAlarmAndOfAnUnknownOne()
        {
            // A fixed UTC time is formatted with milliseconds so that the EVENTS row and the
            // ALARMACK row can be compared as text.
            DateTime t = new DateTime(2025, 1, 2, 3, 4, 5, DateTimeKind.Utc);
            Site.Sql("insert into EVENTS values (7, 1, 1, 0, null, @0, 4, 8)", t.ToString("yyyy-MM-dd HH:mm:ss.fff"));
            Assert.True(Lib.ackEvent(7, 1, 4, 1, t, "checked"));
            // SQL concatenation joins the ack row's fields with '|', so a single string check
            // covers them all.
            Assert.Equal("7|1|1|2025-01-02 03:04:05.000|checked", Site.Sql("select SERIALNUM || '|' || PANELID || '|' || ALARMID || '|' || ALARMTIME || '|' || ACKNOTES from ALARMACK"));
            // No logged event has serial 8, so the ack is refused.
            Assert.False(Lib.ackEvent(8, 1, 4, 1, t, null));
        }
    }
}
