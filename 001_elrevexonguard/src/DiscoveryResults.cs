/*
 * Holds the panels, doors and I/O control modules found by discovery as three public lists. The
 * copy constructor builds new list objects and new element objects from each source element, so
 * adding to or removing from a copy's lists leaves the source lists as they were.
 */
using elrevex.onguard.data;
using System.Collections.Generic;
using System.Management;
using Milestone.DotNet.Logging;
using Milestone.DotNet.Wmi;
using System.Net.Sockets;
using System.Data.SqlClient;
using System.Collections.Concurrent;

namespace elrevex.onguard {
    public class DiscoveryResults {

        public DiscoveryResults(){}

        /// <summary>
        /// Each list that is non-null in src is rebuilt element by element through that element
        /// type's own copy constructor. A null list in src stays null here, so users of either
        /// object must still check every list for null.
        /// </summary>
        public DiscoveryResults(DiscoveryResults src) {
            if(src.panels != null) {
                panels = new List<Panel>();
                foreach(Panel panel in src.panels) {
                    panels.Add(new Panel(panel));
                }
            }
            if(src.doors != null) {
                doors = new List<Door>();
                foreach(Door door in src.doors) {
                    doors.Add(new Door(door));
                }
            }
            if(src.ioControlModules != null) {
                ioControlModules = new List<IoControlModule>();
                foreach(IoControlModule ioControlModule in src.ioControlModules) {
                    ioControlModules.Add(new IoControlModule(ioControlModule));
                }
            }
        }

        public List<Panel> panels { get; set; }
        public List<Door> doors { get; set; }
        public List<IoControlModule> ioControlModules { get; set; }

    } // class DiscoveryResults.
} // namespace elrevex.onguard.
