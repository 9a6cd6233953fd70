/*
 * Runs a console front end around a SyvaZoServerModel. Main sets the window title from the
 * referenced API assembly, creates the server model, attaches static handlers to its events, then
 * reads single keys until X is pressed. The handlers fill shared static state (a message counter,
 * an accumulated debug log, and lists of clients and channels), and the menu keys print that
 * state. The kill event ends the whole process rather than leaving the key loop.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Reflection;
using ZalmeVan;

namespace SyvaZoServerCoreConsole
{
    static class Program
    {
        /// <summary>
        /// Assigned once in Main; OnLog reads its IsActivateLog flag to decide whether to print
        /// each entry.
        /// </summary>
        private static SyvaZoServerModel _CommServer;
        private static readonly List<DebugLogEntry> _DebugLog = new List<DebugLogEntry>();
        private static readonly List<ActiveClient> _ActiveClients = new List<ActiveClient>();
        /// <summary>
        /// Holds one entry per opened channel, each with Id -1, so entries are later matched only
        /// by their channel type string.
        /// </summary>
        private static readonly List<ActiveClient> _ActiveChannels = new List<ActiveClient>();
        private static int _TotalMsgs = 0;

        static void Main(string[] args)
        {
            try
            {
                // Array.Find returns null when no referenced assembly matches the case-insensitive
                // name, so the next line throws and the catch sets the fallback title.
                var apiAssembly = Array.Find(Assembly.GetExecutingAssembly().GetReferencedAssemblies(), d => d.Name.Equals("SyvaZoServerCoreAPI", StringComparison.InvariantCultureIgnoreCase));
                Console.Title = string.Format("SyvaZoServerCore Console ({0} v.{1})", apiAssembly.Name, apiAssembly.Version);
            }
            catch { Console.Title = "SyvaZoServerCore (failed loading assembly name/version!!!)"; }
            Console.WriteLine("Starting SyvaZoServerCore Console...");

            _CommServer = new SyvaZoServerModel();
            _CommServer.OnMsgReceived += OnMsgReceived;
            _CommServer.OnLog += OnLog;
            _CommServer.OnLogDebug += OnLogDebug;
            _CommServer.OnClientAdded += AddClientToUI;
            _CommServer.OnClientRemoved += RemoveClientFromUI;
            _CommServer.OnKillRequest += KillThyself;

            Console.WriteLine("SyvaZoServerCore Console started");

            ShowMenu();

            var isActive = true;
            while (isActive)
            {
                var input = Console.ReadKey();
                // ReadKey echoes the pressed key, so this empty line moves later output onto a
                // fresh line.
                Console.WriteLine("");
                switch (input.Key)
                {
                    case ConsoleKey.H:
                        ShowMenu();
                        break;
                    case ConsoleKey.L:
                        // OnLog checks this flag for every entry, so toggling it takes effect
                        // immediately; entries that arrive while it is off are not kept.
                        _CommServer.IsActivateLog = !_CommServer.IsActivateLog;
                        Console.WriteLine("Communications log " + (_CommServer.IsActivateLog ? "Enabled" : "Disabled"));
                        break;
                    case ConsoleKey.T:
                        Console.WriteLine($"{_TotalMsgs} messages were processed");
                        break;
                    case ConsoleKey.D:
                        Console.WriteLine("Debug log:");
                        foreach (var d in _DebugLog)
                        {
                            Console.WriteLine(d.ToString());
                        }
                        break;
                    case ConsoleKey.C:
                        Console.WriteLine("Active clients:");
                        foreach (var c in _ActiveClients)
                        {
                            Console.WriteLine(c.ToString());
                        }
                        break;
                    case ConsoleKey.W:
                        Console.WriteLine("Active HW communications channels:");
                        foreach (var w in _ActiveChannels)
                        {
                            Console.WriteLine(w.ToString());
                        }
                        break;
                    case ConsoleKey.X:
                        // Clearing the flag ends the loop, and Main then returns.
                        isActive = false;
                        break;
                }
            }
        }

        private static void ShowMenu()
        {
            Console.WriteLine("");
            Console.WriteLine("'H' to show this menu");
            Console.WriteLine("'L' to activate/deactivate communications log");
            Console.WriteLine("'T' to show total number of session messages");
            Console.WriteLine("'D' to show accumulated debug log");
            Console.WriteLine("'C' to show active clients");
            Console.WriteLine("'W' to show active HW communications channels");
            Console.WriteLine("'X' to exit");
            Console.WriteLine("");
        }

        #region Callbacks
        private static void KillThyself()
        {
            // Kill ends the process at once, so the key loop in Main never resumes.
            Process.GetCurrentProcess().Kill();
        }

        private static void OnMsgReceived()
        {
            ++_TotalMsgs;
        }

        private static void OnLog(LogEntry entry)
        {
            if (_CommServer.IsActivateLog)
            {
                Console.WriteLine(entry.ToString());
            }
        }

        private static void OnLogDebug(DebugLogEntry entry)
        {
            _DebugLog.Add(entry);
        }

        /// <summary>
        /// A client is added only when its UserId is not already listed, so repeated notifications
        /// for one user keep a single entry. When addChannel is true, a channel entry is added with
        /// no duplicate check.
        /// </summary>
        private static void AddClientToUI(SocketMessageData msgData, bool addChannel)
        {
            if (_ActiveClients.All(d => d.Id != msgData.UserId))
            {
                _ActiveClients.Add(new ActiveClient(msgData.UserId, msgData.Data.GetChannelTypeStr()));
            }

            if (addChannel)
            {
                _ActiveChannels.Add(new ActiveClient(-1, msgData.Data.GetChannelTypeStr()));
            }
        }

        private static void RemoveClientFromUI(SocketMessageData msgData, int numOfUsers)
        {
            var client = _ActiveClients.Find(d => d.Id == msgData.UserId);
            if (client != null)
            {
                _ActiveClients.Remove(client);
            }
            // numOfUsers is the count of users still on the channel. Only at zero is the first
            // channel entry with the same type string removed. For example, with 2 the channel
            // stays listed and the log says 2 users remain.
            if (numOfUsers == 0)
            {
                var channel = _ActiveChannels.Find(d => d.Channel == msgData.Data.GetChannelTypeStr());
                if (channel != null)
                {
                    _ActiveChannels.Remove(channel);
                }
            }
            var channelClosed = numOfUsers == 0 ? "(Channel closed)" : $"(Channel NOT closed, {numOfUsers} users remain)";
            // Records the close request in the same debug log that holds the server's own debug
            // entries, so the D key shows it.
            OnLogDebug(new DebugLogEntry("Request: Close HW Channel", $"{msgData.Data.GetChannelTypeStr()}, From: {msgData.Data.Name} (ID={msgData.UserId}). {channelClosed}"));
        }
        #endregion
    }
}
