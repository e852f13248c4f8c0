// The host example: does the host server's part of loading the plug-in and driving one system, printing what comes back.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Milestone.ACMServer.Plugins;

namespace OnGuardExample
{
    /// <summary>
    /// Acts as the host for one plug-in run: it loads the plug-in assembly by reflection, validates
    /// the properties file, subscribes printers to the static host events, creates and connects one
    /// system, and then runs console commands until "quit" or end of input, closing everything in
    /// order at the end.
    /// </summary>
    public static class Program
    {
        /// <summary>
        /// Static so that PrintFetchStatus can apply a fetched configuration, since the event
        /// handler gets only an id and the event args. It is assigned at creation, before Init,
        /// Connect and StartFetchConfiguration run.
        /// </summary>
        private static ACMSSystem s_oSystem;

        /// <summary>
        /// Exit codes: 2 when no path is given, 1 when validation fails, and 0 after a normal
        /// close. Exceptions during setup are not caught and end the process.
        /// </summary>
        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.WriteLine("usage: OnGuardExample.exe <properties file>");
                return 2;
            }
            // The DLL is resolved against the executable's folder, not the current directory.
            Assembly oAssembly = Assembly.LoadFrom(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "OnGuardAcmServer.dll"));
            // Picks the first type that implements the container interface and carries the plug-in
            // info attribute directly (inherit is false). First throws if no such type exists.
            Type oContainerType = oAssembly.GetTypes().First(t => typeof(IACMSPluginContainer).IsAssignableFrom(t) && t.GetCustomAttributes(typeof(ACMSPluginInfoAttribute), false).Any());
            IACMSPluginContainer oContainer = (IACMSPluginContainer)Activator.CreateInstance(oContainerType);
            oContainer.Initialize(new string[0]);
            // Takes whichever plug-in the dictionary yields first. First throws if there are none.
            ACMSPlugin oPlugin = oContainer.PluginsById.Values.First();
            oPlugin.Init();
            Console.WriteLine("Plug-in: {0} {1}", oPlugin.Name, oPlugin.Version);

            List<ACMSProperty> properties = ReadProperties(args[0]);
            ACMSPropertyValidationResult oValidation = oPlugin.ValidateProperties(properties);
            Console.WriteLine("Properties valid: {0} {1}", oValidation.ValidatedOk, oValidation.ErrorText);
            if (!oValidation.ValidatedOk)
            {
                return 1;
            }

            // The handlers are attached before the system exists, so events raised during Connect
            // or the fetch are printed. Every handler ignores the system id.
            ACMSSystemEvents.FetchConfigurationStatusChanged += (id, e) => PrintFetchStatus(e);
            // A null RelatedCredentialHolderIds prints as empty. The id is printed in quotes so it
            // can be typed back into the ack command.
            ACMSSystemEvents.EventsOccured += (id, events) => { foreach (ACMSEvent e in events) Console.WriteLine("Event: {0} source={1} related={2} id=\"{3}\" {4}", e.EventTypeId, e.SourceOperationableInstanceId, string.Join(",", e.RelatedCredentialHolderIds ?? new string[0]), e.Id, e.Message); };
            ACMSSystemEvents.StatesChanged += (id, states) => { foreach (ACMSState s in states) PrintState("State changed", s); };
            ACMSSystemEvents.CredentialHoldersChanged += (id, holders) => { foreach (ACMSCredentialHolder h in holders) Console.WriteLine("Credential holder changed: {0} {1}", h.Id, h.Name); };

            Type oSystemType = oAssembly.GetTypes().First(t => typeof(ACMSSystem).IsAssignableFrom(t) && !t.IsAbstract);
            ACMSSystem oSystem = s_oSystem = (ACMSSystem)Activator.CreateInstance(oSystemType);
            oSystem.Id = ACMSPluginDefinition.ComputeUniqueId("ExampleSystem", args[0]);
            // The indexer adds the system or replaces an entry with the same id. This happens
            // before Init runs.
            oPlugin.SystemsById[oSystem.Id] = oSystem;
            // No stored configuration is given here. The configuration arrives through the fetch
            // and is applied in PrintFetchStatus.
            oSystem.Init(null);
            oSystem.SetProperties(properties);
            oSystem.Connect();
            PrintState("Connection", oSystem.ConnectionState);
            oSystem.StartFetchConfiguration();

            string strLine;
            // ReadLine gives null at end of input, which ends the loop just like "quit".
            while ((strLine = Console.ReadLine()) != null)
            {
                // Only spaces separate words, and runs of spaces collapse. Tabs stay inside a
                // word.
                string[] words = strLine.Trim().Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                if (words.Length == 0)
                {
                    continue;
                }
                // A failing command only prints its message, and the loop goes on.
                try
                {
                    if (!RunCommand(oSystem, words))
                    {
                        break;
                    }
                }
                catch (Exception e)
                {
                    Console.WriteLine("Error: {0}", e.Message);
                }
            }
            // Teardown runs in reverse of setup: the system (true asks it to fire its close
            // event), then the plug-in definition, then the container.
            oSystem.Close(true);
            oContainer.PluginDefinition.Close();
            oContainer.Shutdown();
            Console.WriteLine("Closed.");
            return 0;
        }

        /// <summary>
        /// Returns false only for "quit". A missing argument becomes "".
        /// </summary>
        private static bool RunCommand(ACMSSystem oSystem, string[] words)
        {
            string strArg = words.Length > 1 ? words[1] : "";
            switch (words[0])
            {
                case "states":
                    // Ids typed after the command are used as given. Without them, every unit id
                    // of the current configuration is used, or none if no configuration has
                    // arrived yet.
                    IEnumerable<string> ids = words.Length > 1 ? words.Skip(1) : (oSystem.CurrentConfiguration?.Elements ?? new ACMSElement[0]).OfType<ACMSUnit>().Select(u => u.Id);
                    foreach (ACMSState s in oSystem.GetStates(ids.ToList()))
                    {
                        PrintState("State", s);
                    }
                    break;
                case "command":
                    // "command u1" with no type passes "" as the command type.
                    ACMSCommandResult oResult = oSystem.ExecuteCommand(strArg, words.Length > 2 ? words[2] : "");
                    Console.WriteLine("Command: {0} {1}", oResult.Success, oResult.Message);
                    break;
                case "holder":
                    ACMSCredentialHolder h = oSystem.GetCredentialHolder(strArg);
                    Console.WriteLine(h == null ? "Holder: none" : string.Format("Holder: {0} {1} roles={2} image={3}", h.Id, h.Name, string.Join(",", h.Roles), h.ImageKey));
                    foreach (ACMSProperty p in h == null ? new ACMSProperty[0] : h.Properties)
                    {
                        Console.WriteLine("  {0} = {1}", p.Key, p.Value);
                    }
                    break;
                case "search":
                    // The search text is every word after the command, rejoined with single
                    // spaces, so "search  Ann   Lee" searches "Ann Lee". At most 10 results are
                    // requested.
                    ACMSCredentialHolderSearchResults results = oSystem.SearchCredentialHolders(new ACMSSearchCredentialHoldersFilter(string.Join(" ", words.Skip(1)), 10));
                    Console.WriteLine("Search: partial={0}", results.Partial);
                    foreach (ACMSCredentialHolderSearchResult r in results.Results)
                    {
                        Console.WriteLine("  {0} {1} image={2}", r.Id, r.Name, r.ImageKey);
                    }
                    break;
                case "images":
                    Console.WriteLine("Image keys: {0}", string.Join(", ", oSystem.CredentialHolderImageKeys ?? new string[0]));
                    break;
                case "image":
                    // A null image reports 0 bytes.
                    ACMSImage oImage = oSystem.GetCredentialHolderImage(strArg);
                    using (MemoryStream ms = new MemoryStream())
                    {
                        if (oImage != null)
                        {
                            oImage.GetStream().CopyTo(ms);
                        }
                        Console.WriteLine("Image: {0} bytes", ms.Length);
                    }
                    break;
                case "ack":
                    // The external event id holds spaces (its time), so it is typed in quotes as the example prints it.
                    string[] ack = string.Join(" ", words.Skip(1)).Split(new[] { '"' }, 3);
                    // Trace for `ack "E 7" 2 op1 two words`: the split on quotes gives ["", "E 7",
                    // " 2 op1 two words"], and rest becomes ["2", "op1", "two words"]. Without
                    // quotes, ack has fewer than three parts and the indexing throws. A non-number
                    // state makes int.Parse throw. Runs of spaces inside the quoted id are already
                    // reduced to one.
                    string[] rest = ack[2].Trim().Split(new[] { ' ' }, 3);
                    oSystem.AlarmChanged(new ACMSAlarmChangedEventArgs(new ACMSAlarm(int.Parse(rest[0]), "", ack[1], new ACMSAlarmUpdate(rest.Length > 1 ? rest[1] : "", rest.Length > 2 ? rest[2] : ""))));
                    Console.WriteLine("Ack sent.");
                    break;
                case "quit":
                    return false;
                default:
                    // Any unknown word prints this help and keeps the loop running.
                    Console.WriteLine("Commands: states [id ...], command <unit id> <command type id>, holder <id>, search <text>, images, image <key>, ack \"<external event id>\" <state> <operator> <comment>, quit");
                    break;
            }
            return true;
        }

        private static List<ACMSProperty> ReadProperties(string strPath)
        {
            // Keeps lines that contain '=' and do not start with '#' after leading whitespace, so
            // blank lines drop out. The split is at the first '=', so "Host = a=b" gives key
            // "Host" and value "a=b". Duplicate keys are all kept, in file order.
            return File.ReadAllLines(strPath).Where(l => l.Contains("=") && !l.TrimStart().StartsWith("#"))
                .Select(l => new ACMSProperty(l.Substring(0, l.IndexOf('=')).Trim(), l.Substring(l.IndexOf('=') + 1).Trim())).ToList();
        }

        private static void PrintState(string strWhat, ACMSState s)
        {
            Console.WriteLine("{0}: {1} [{2}] icon={3}", strWhat, s.OperationableInstanceId, string.Join(",", s.StateTypeIds), s.IconKey);
        }

        private static void PrintFetchStatus(ACMSFetchConfigurationStatusChangedEventArgs e)
        {
            // "0.##" prints at most two decimals: 0.456 prints as "0.46" and 50 as "50". A missing
            // progress prints "-".
            Console.WriteLine("Fetch: {0} {1}", e.Progress.HasValue ? e.Progress.Value.ToString("0.##") : "-", e.Message);
            if (e.Configuration != null)
            {
                // Only a status that carries a configuration reaches this branch. Applying it here
                // is what later gives "states" without ids its unit list.
                s_oSystem.ApplyConfiguration(e.Configuration);
                foreach (ACMSElement el in e.Configuration.Elements)
                {
                    ACMSUnit u = el as ACMSUnit;
                    // Only units show a type and a parent. Other elements print their class name,
                    // id and name.
                    Console.WriteLine("  {0} {1} \"{2}\"{3}", el.GetType().Name, el.Id, el.Name, u == null ? "" : " type=" + u.TypeId + " parent=" + u.ParentId);
                }
            }
        }
    }
}
