/*
 * Builds multi-line debug dumps of batches of logged events, states or base events. Each method
 * does nothing unless the logger has debug enabled. It then writes one header line and one
 * tab-indented line per item, built from the item's ToString, all in a single Logger.Debug call.
 */
using System.Collections.Generic;
using elrevex.onguard.data;
using Milestone.DotNet.Logging;
using System.Text;
using System;

namespace elrevex.onguard.eventing
{
    public static class PrintUtils
    {
        /// <summary>
        /// Header word used when the caller passes a null, empty or whitespace headerClause.
        /// </summary>
        private const string DUMPING                 = "Dumping";
        /// <summary>
        /// Placed before "events", with its own trailing space, when dumpEvents is told the batch
        /// holds propagated status changes.
        /// </summary>
        private const string PROP_STATUS_CHANGE_EVENTS = "propagated status change ";

        private static ILog Logger = LogManager.GetLogger(typeof(PrintUtils));

        public static void dumpLoggedEvents( string fnName, string headerClause, List<LoggedEvent> loggedEvents) {
            if ( Logger.IsDebugEnabled ) {
                if (String.IsNullOrWhiteSpace(headerClause)) { headerClause = DUMPING; }
                // With debug enabled, a null list makes Count throw NullReferenceException.
                int num = loggedEvents.Count;
                // The count carries its own trailing space so the header reads the same either
                // way. With fnName "f" and the default clause, 3 items give "f() - Dumping batch
                // of 3 logged events: ", and 0 items give "f() - Dumping batch of logged events:
                // None".
                var sb = new StringBuilder( string.Format( "{0}() - {1} batch of {2}logged events: {3}\n", 
                                                           fnName, 
                                                           headerClause,
                                                           num == 0 ? "" : ( num + " " ),
                                                           num == 0 ? "None" : "" ) );
                foreach (LoggedEvent loggedEvent in loggedEvents) {
                    sb.Append( string.Format( "\tEvent: {0}\n", loggedEvent.ToString() ) );
                }
                // A single Debug call per batch keeps the header and all item lines together in
                // one log entry.
                Logger.Debug(sb.ToString());
            }
        }

        public static void dumpStates( string fnName, string headerClause, List<State> states) {
            if ( Logger.IsDebugEnabled ) {
                if (String.IsNullOrWhiteSpace(headerClause)) { headerClause = DUMPING; }
                int num = states.Count;
                var sb = new StringBuilder( string.Format("{0}() - {1} batch of {2}states: {3}\n", 
                                                           fnName, 
                                                           headerClause,
                                                           num == 0 ? "" : ( num + " " ),
                                                           num == 0 ? "None" : "" ) );
                foreach (State state in states) {
                    sb.Append(string.Format("\tState: {0}\n", state.ToString()));
                }
                Logger.Debug(sb.ToString());
            }
        }

        public static void dumpEvents( string fnName, string headerClause, bool arePropStatusChangeEvents, List<BaseEvent> events) {
            if ( Logger.IsDebugEnabled ) {
                if (String.IsNullOrWhiteSpace(headerClause)) { headerClause = DUMPING; }
                int num = events.Count;
                // Two optional parts are joined here. With 2 items and the flag set, the header
                // reads "... batch of 2 propagated status change events: ". With no items and the
                // flag clear, it reads "... batch of events: None".
                var sb = new StringBuilder( string.Format("{0}() - {1} batch of {2}{3}events: {4}\n", 
                                                           fnName, 
                                                           headerClause,
                                                           num == 0 ? "" : ( num + " " ),
                                                           arePropStatusChangeEvents ? PROP_STATUS_CHANGE_EVENTS : "", 
                                                           num == 0 ? "None" : ""));
                foreach (BaseEvent eEvent in events) {
                    sb.Append(string.Format("\tEvent: {0}\n", eEvent.ToString()));
                }
                Logger.Debug(sb.ToString());
            }
        }
    }
}
