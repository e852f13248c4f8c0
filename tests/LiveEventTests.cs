/*
 * Runs the plugin system as a host would and records what it raises through ACMSSystemEvents.
 * Start clears plugin files, copies a fresh site, registers the system, subscribes four handlers,
 * applies settings with optional overrides, and waits up to 30 seconds for the fetched
 * configuration, from which it maps unit names to ids. Tests then write EVENTS, EMP or BADGE rows
 * and poll, through Site.Until, the queues the handlers fill. The handlers keep only batches for
 * this test's system, and Dispose unsubscribes, closes the system and unregisters it.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading;
using Milestone.ACMServer.Plugins;
using Xunit;

namespace OnGuard.Tests
{
    /// <summary>Live events: rows written to the site's EVENTS, EMP and BADGE tables reach the host through ACMSSystemEvents.</summary>
    public class LiveEventTests : IDisposable
    {
        /// <summary>
        /// These queues are filled from the event handlers while the test thread polls them, hence
        /// concurrent collections.
        /// </summary>
        private readonly ConcurrentQueue<ACMSEvent> m_Events = new ConcurrentQueue<ACMSEvent>();
        private readonly ConcurrentQueue<ACMSState> m_States = new ConcurrentQueue<ACMSState>();
        private readonly ConcurrentQueue<ACMSCredentialHolder> m_Holders = new ConcurrentQueue<ACMSCredentialHolder>();
        private AcSystem m_System;
        private ACMSConfiguration m_Config;
        /// <summary>
        /// Unit name to id; ToDictionary throws if two units in the configuration share a name.
        /// </summary>
        private Dictionary<string, string> m_Units;

        /// <summary>
        /// Each row gives type, subtype, device, input, card, the expected event type id, the
        /// source unit's name and the related holder's name. Device 0 is the panel itself, device
        /// 10 with input 1 is the IO input, and card 9999 and card 0 yield no holder.
        /// </summary>
        [Theory]
        [InlineData(0, 0, 1, 0, 1001, "OnGuard_granted_access_0_0", "Door A In", "Alice Smith")]
        [InlineData(1, 0, 3, 0, 1002, "OnGuard_invalid_badge_1_0", "Door B", "Bob Jones")]
        [InlineData(1, 0, 3, 0, 9999, "OnGuard_invalid_badge_1_0", "Door B", null)]
        [InlineData(4, 8, 1, 0, 0, "OnGuard_door_forced_open_4_8", "Door A In", null)]
        [InlineData(4, 2, 10, 1, 0, "OnGuard_alarm_active_4_2", "IO 10 Input 1", null)]
        [InlineData(4, 76, 0, 0, 0, "OnGuard_communications_lost_4_76", "Panel 1", null)]
        [InlineData(4, 77, 0, 0, 0, "OnGuard_communications_restored_4_77", "Panel 1", null)]
        public void ALoggedEventArrivesWithItsTypeSourceAndHolder(int type, int subType, int device, int input, long card, string eventType, string source, string holder)
        {
            // State processing is off, so only the event is checked.
            Start("DoProcessStateChanges=false");
            Log(1, type, subType, device, input, card);
            Assert.True(Site.Until(() => m_Events.Any(), 10));
            ACMSEvent e = m_Events.Single();
            Assert.Equal(eventType, e.EventTypeId);
            Assert.Equal(m_Units[source], e.SourceOperationableInstanceId);
            // SingleOrDefault gives null when the event names no holder, which the null rows
            // expect.
            Assert.Equal(holder, e.RelatedCredentialHolderIds.Select(id => m_System.GetCredentialHolder(id).Name).SingleOrDefault());
        }

        [Fact]
        public void EventsLoggedInOneMillisecondArriveOnceEachAlsoWhenTheSecondComesLater()
        {
            // Both rows carry the same timestamp; the second is logged only after the first has
            // arrived, and the pauses give any repeat time to show before the count and order are
            // checked.
            Start("DoProcessStateChanges=false");
            DateTime t = DateTime.UtcNow;
            Log(1, 4, 8, 1, 0, 0, t);
            Assert.True(Site.Until(() => m_Events.Any(), 10));
            Thread.Sleep(500);
            Log(2, 4, 8, 3, 0, 0, t);
            Assert.True(Site.Until(() => m_Events.Count == 2, 10));
            Thread.Sleep(500);
            Assert.Equal(new[] { m_Units["Door A In"], m_Units["Door B"] }, m_Events.Select(e => e.SourceOperationableInstanceId));
        }

        [Fact]
        public void AfterAConnectionClosedWhileStartingAnEventStillArrivesOnce()
        {
            // Another system is opened on a fresh site and closed before this test's system
            // starts; one second later, exactly one event must still have arrived.
            Site.FreshDatabase();
            AcSystem first = new AcSystem();
            first.SetProperties(Site.Properties());
            first.Close(false);
            Start("DoProcessStateChanges=false");
            Log(1, 4, 8, 1);
            Assert.True(Site.Until(() => m_Events.Any(), 10));
            Thread.Sleep(1000);
            Assert.Single(m_Events);
        }

        [Fact]
        public void AnAccessOpensAndUnlocksTheDoorWhichClosesAndLocksAfterTheStrikeTime()
        {
            Start();
            string door = m_Units["Door for Door A In"];
            // Type 0 with card 1002 on device 1 is an access on Door A's reader.
            Log(1, 0, 0, 1, 0, 1002);
            Assert.True(Site.Until(() => HasState(door, "StateOnGuardDoorOpen", "StateOnGuardDoorUnlocked"), 10));
            DateTime opened = DateTime.UtcNow;
            Assert.True(Site.Until(() => HasState(door, "StateOnGuardDoorClosed", "StateOnGuardDoorLocked"), 15));
            // The door must relock between 3 and 8 seconds after it was seen open.
            Assert.InRange((DateTime.UtcNow - opened).TotalSeconds, 3, 8);
        }

        [Fact]
        public void APanelGoingOfflineAndOnlineSpreadsToItsDoorsAndIoModuleAsStatesAndEvents()
        {
            Start();
            string panel = m_Units["Panel 1"], io = m_Units["IO Module 10"];
            string[] doors = { m_Units["Door for Door A In"], m_Units["Door for Door B"] };
            // Subtype 76 on device 0 marks the panel offline; both the states and the events must
            // spread to both doors and the IO module, and subtype 77 then reverses it.
            Log(1, 4, 76, 0);
            Assert.True(Site.Until(() => HasState(panel, "StateOnGuardPanelOffline") && HasState(io, "StateOnGuardAlarmPanelOffline")
                && doors.All(d => HasState(d, "StateOnGuardDoorOffline")), 10));
            Assert.True(Site.Until(() => doors.Concat(new[] { io }).All(u => HasEvent("OnGuard_communications_lost_4_76", u)), 5));
            Log(2, 4, 77, 0);
            Assert.True(Site.Until(() => HasState(panel, "StateOnGuardPanelOnline") && HasState(io, "StateOnGuardAlarmPanelOnline")
                && doors.All(d => HasState(d, "StateOnGuardDoorOnline")), 10));
            Assert.True(Site.Until(() => doors.Concat(new[] { io }).All(u => HasEvent("OnGuard_communications_restored_4_77", u)), 5));
        }

        [Theory]
        [InlineData("DoEventPropagation=false", 1)]
        [InlineData("DoProcessStateChanges=false", 0)]
        public void APanelGoingOfflineChangesOnlyWhatTheSettingsAllow(string setting, int states)
        {
            Start(setting);
            Log(1, 4, 76, 0);
            Assert.True(Site.Until(() => m_Events.Any(), 10));
            Thread.Sleep(1000);
            Assert.Equal(m_Units["Panel 1"], m_Events.Single().SourceOperationableInstanceId);
            // With propagation off, the panel alone gets one state; with state processing off, no
            // state arrives at all; in both cases the panel's event is the only one.
            Assert.Equal(Enumerable.Repeat(m_Units["Panel 1"], states), m_States.Select(s => s.OperationableInstanceId));
        }

        [Fact]
        public void ACardholderChangedInTheSiteReachesTheHost()
        {
            Start();
            // Parameters are passed separately from the statement, here the new last name.
            Site.Sql("update EMP set LASTNAME = @0 where ID = 1", "Smythe");
            Assert.True(Site.Until(() => m_Holders.Any(h => h.Name == "Alice Smythe"), 15));
        }

        [Fact]
        public void ABadgeAddedOrRemovedInTheSiteChangesThatHoldersBadges()
        {
            Start();
            string bob = m_System.SearchCredentialHolders(new ACMSSearchCredentialHoldersFilter("Jones", 10)).Results.Single().Id;
            // BadgeNumbers is one comma-separated string, compared whole.
            Func<string> badges = () => m_System.GetCredentialHolder(bob).Properties.Single(p => p.Key == "BadgeNumbers").Value;
            Assert.Equal("1002", badges());
            // Adds badge 2002 with key 4 to Bob; deleting key 4 later must return his badges to
            // 1002 alone.
            Site.Sql("insert into BADGE values (@0, @1, 2, 1, 1, '2024-01-01 00:00:00.000', '2034-01-01 00:00:00.000', '2024-01-01 08:00:00.000', NULL, 0, 0, 0, 0, 0)", 2002, 4);
            Assert.True(Site.Until(() => badges() == "1002, 2002", 15));
            Site.Sql("delete from BADGE where BADGEKEY = @0", 4);
            Assert.True(Site.Until(() => badges() == "1002", 15));
        }

        public void Dispose()
        {
            // The events are static, so without unsubscribing, this instance's handlers would keep
            // running after the test.
            ACMSSystemEvents.FetchConfigurationStatusChanged -= OnFetch;
            ACMSSystemEvents.EventsOccured -= OnEvents;
            ACMSSystemEvents.StatesChanged -= OnStates;
            ACMSSystemEvents.CredentialHoldersChanged -= OnHolders;
            if (null != m_System)
            {
                m_System.Close(false);
                ACMSSystem s;
                // Unregisters the system so later tests do not find it.
                Site.Plugin.SystemsById.TryRemove(m_System.Id, out s);
            }
        }

        // Starts a system as the host does, on a fresh site, and waits for its configuration.
        private void Start(params string[] overrides)
        {
            // Plugin files are cleared before the site is copied, so no state from an earlier test
            // is loaded.
            Site.ClearPluginFiles();
            Site.FreshDatabase();
            m_System = new AcSystem { Id = Guid.NewGuid() };
            // Handlers are subscribed before the fetch starts, so the configuration event cannot
            // be missed.
            ACMSSystemEvents.FetchConfigurationStatusChanged += OnFetch;
            ACMSSystemEvents.EventsOccured += OnEvents;
            ACMSSystemEvents.StatesChanged += OnStates;
            ACMSSystemEvents.CredentialHoldersChanged += OnHolders;
            Site.Plugin.SystemsById[m_System.Id] = m_System;
            m_System.Init(null);
            m_System.SetProperties(Site.Properties(overrides));
            m_System.StartFetchConfiguration();
            // The configuration arrives only through OnFetch, so the test waits for m_Config to be
            // set.
            Assert.True(Site.Until(() => null != m_Config, 30));
            m_Units = m_Config.Elements.OfType<ACMSUnit>().ToDictionary(u => u.Name, u => u.Id);
        }

        private void OnFetch(Guid id, ACMSFetchConfigurationStatusChangedEventArgs e)
        {
            // Status changes without a configuration, or from another system, are ignored.
            if (id == m_System.Id && null != e.Configuration)
            {
                m_Config = e.Configuration;
            }
        }

        private void OnEvents(Guid id, IEnumerable<ACMSEvent> events)
        {
            // The filter tests the batch's id, so a whole batch is kept or dropped together.
            foreach (ACMSEvent e in events.Where(e => id == m_System.Id))
            {
                m_Events.Enqueue(e);
            }
        }

        private void OnStates(Guid id, IEnumerable<ACMSState> states)
        {
            foreach (ACMSState s in states.Where(s => id == m_System.Id))
            {
                m_States.Enqueue(s);
            }
        }

        private void OnHolders(Guid id, IEnumerable<ACMSCredentialHolder> holders)
        {
            foreach (ACMSCredentialHolder h in holders.Where(h => id == m_System.Id))
            {
                m_Holders.Enqueue(h);
            }
        }

        private bool HasState(string unit, params string[] stateIds)
        {
            // SetEquals ignores order, but an extra or missing state id in the set means no match.
            return m_States.Any(s => s.OperationableInstanceId == unit && new HashSet<string>(s.StateTypeIds).SetEquals(stateIds));
        }

        private bool HasEvent(string eventType, string unit)
        {
            return m_Events.Any(e => e.EventTypeId == eventType && e.SourceOperationableInstanceId == unit);
        }

        // A row in EVENTS for panel 1, stamped in UTC as the server stores it.
        private void Log(int serial, int type, int subType, int device, int input = 0, long card = 0, DateTime? utc = null)
        {
            // Panel 1 is fixed; the invariant culture keeps the timestamp format independent of
            // the thread's culture.
            Site.Sql("insert into EVENTS values (@0, 1, @1, @2, @3, @4, @5, @6)", serial, device, input, card,
                (utc ?? DateTime.UtcNow).ToString("yyyy-MM-dd HH:mm:ss.fff", CultureInfo.InvariantCulture), type, subType);
        }
    }
}
