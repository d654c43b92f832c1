/*
 * Runs the tml_config console command, which applies local keys, and any command typed on a
 * host/server, directly, while a client sends the command to the server with a numbered ticket and
 * prints the answer. Run records the terminal, the ZNet instance, the server peer and a ten-second
 * deadline in shared static fields. On the server, Request checks admin rights before applying the
 * command. Reply prints the answer only while it still matches that recorded state, then Reset
 * clears it.
 */
using System;

namespace TooManyLagsStandalone
{
    internal static class ConfigConsole
    {
        /// <summary>
        /// Set after the first registration so repeated Register calls construct no second command.
        /// </summary>
        private static bool registered;

        internal static void Register()
        {
            if (registered) return;
            new Terminal.ConsoleCommand("tml_config", "tml_config list | <Key> [value]. Host/server admin only; EnableLogs is local. Restart settings are saved for the next restart.", Run, false, false, false, false, false, false, null, false, false, false);
            registered = true;
        }

        private static void Run(Terminal.ConsoleEventArgs args)
        {
            // Context is a Unity object, so the implicit bool check also rejects a destroyed
            // terminal.
            if (args == null || !args.Context) return;
            if (args.Args.Length < 2)
            {
                args.Context.AddString("tml_config list | <Key> [value]. Only EnableLogs is local; server changes require admin rights.");
                return;
            }

            // Everything after the command name: "tml_config Doors false" becomes "Doors false";
            // the 256-character cap matches the limit Request enforces on the server.
            string command = string.Join(" ", args.Args, 1, args.Args.Length - 1);
            if (command.Length > 256)
            {
                args.Context.AddString("Config command too long.");
                return;
            }

            if (ConfigCommands.Local(args.Args[1]))
            {
                Print(args.Context, Plugin.ConfigCommand(command, false));
                return;
            }

            ZNet network = ZNet.instance;
            if (network && network.IsServer())
            {
                Print(args.Context, Plugin.ConfigCommand(command, true));
                return;
            }

            ZNetPeer server = network ? network.GetServerPeer() : null;
            if (server == null || !server.IsReady() || server.m_rpc == null ||
                Plugin.Network == null || !Plugin.Network.Confirmed)
            {
                args.Context.AddString("Connect to a host/server running a compatible TooManyLags version first.");
                return;
            }

            // Wraps from int.MaxValue back to 1 so ids stay positive; each new request replaces
            // the recorded ticket, so replies to older requests are dropped.
            ticket = ticket == int.MaxValue ? 1 : ticket + 1;
            // A weak reference, so a pending request does not keep the terminal alive.
            terminal = new WeakReference(args.Context);
            ConfigConsole.network = network;
            requestedPeer = server;
            until = UnityEngine.Time.unscaledTime + 10f;
            int id = ticket;
            Plugin.Network.ToServer(
                Message.ConfigRequest,
                delegate(ZPackage p) { p.Write(id); p.Write(command); });
            Plugin.Network.FlushAll();
        }

        /// <summary>
        /// Returns null, meaning no answer, unless this instance is the server, the peer is ready
        /// and is the same object registered under its uid, and the command has at most 256
        /// characters; non-admins get a refusal text instead.
        /// </summary>
        internal static string Request(ZNetPeer peer, string command)
        {
            ZNet network = ZNet.instance;
            if (!network || !network.IsServer() ||
                peer == null || !peer.IsReady() || peer.m_rpc == null ||
                !ReferenceEquals(network.GetPeer(peer.m_uid), peer) ||
                command == null || command.Length > 256) return null;
            if (peer.m_socket == null || !network.IsAdmin(peer.m_socket.GetHostName()))
                return "Host/server configuration requires admin rights (adminlist.txt).";
            return Plugin.ConfigCommand(command, true);
        }

        internal static void Reply(ZNetPeer peer, int id, string reply)
        {
            ZNet network = ZNet.instance;
            if (!network || network.IsServer() ||
                !ReferenceEquals(ConfigConsole.network, network) ||
                !ReferenceEquals(requestedPeer, peer) ||
                !ReferenceEquals(network.GetServerPeer(), peer) ||
                id != ticket || terminal == null || UnityEngine.Time.unscaledTime > until ||
                reply == null || reply.Length > 12000) return;
            Terminal context = terminal.Target as Terminal;
            // Cleared before printing, so a duplicate reply with the same ticket finds terminal
            // null and is ignored.
            Reset();
            if (context)
            {
                Print(context, reply);
            }
        }

        private static void Print(Terminal context, string lines)
        {
            foreach (string line in lines.Split('\n'))
                context.AddString(line.TrimEnd('\r'));
        }

        internal static void Reset()
        {
            terminal = null;
            network = null;
            requestedPeer = null;
            until = 0f;
        }

        private static WeakReference terminal;
        private static ZNet network;
        private static ZNetPeer requestedPeer;
        private static int ticket;
        private static float until;
    }
}
