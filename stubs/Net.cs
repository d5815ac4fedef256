// Stand-in for Microsoft.Xna.Framework.Net, System Link, which no package serves. The consoles are in one
// process: the game, whose gamer is its signed-in profile, and a test acting as another console with a gamertag
// of its own. A session is found, joined and left as on the network, and what a gamer sends reaches every other
// gamer in the session, in order. Events are raised by each console's own session from its Update().
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using Microsoft.Xna.Framework.GamerServices;

namespace Microsoft.Xna.Framework.Net
{
    /// <summary>
    /// Runs every console's session inside one process: a static list of open sessions stands for
    /// the link, each console joins under its first signed-in gamertag, and sent bytes go straight
    /// into the other members' queues under one shared lock. Session types, search properties and
    /// send options are ignored, unlike XNA, which uses them.
    /// </summary>
    public enum NetworkSessionType { Local, SystemLink, PlayerMatch, Ranked }

    public enum SendDataOptions { None, Reliable, InOrder, ReliableInOrder }

    public class NetworkSessionProperties { }

    public class GamerJoinedEventArgs : EventArgs
    {
        public NetworkGamer Gamer { get; internal set; }
    }

    public class GamerLeftEventArgs : EventArgs
    {
        public NetworkGamer Gamer { get; internal set; }
    }

    public class NetworkSessionEndedEventArgs : EventArgs { }

    public class InviteAcceptedEventArgs : EventArgs { }

    public class PacketWriter : BinaryWriter
    {
        public PacketWriter() : base(new MemoryStream()) { }
    }

    public class PacketReader : BinaryReader
    {
        public PacketReader() : base(new MemoryStream()) { }
    }

    public class NetworkGamer : Gamer
    {
        public bool IsLocal { get; internal set; }
    }

    public class LocalNetworkGamer : NetworkGamer
    {
        internal NetworkSession Session;
        internal readonly Queue<(NetworkGamer sender, byte[] data)> Inbox = new Queue<(NetworkGamer, byte[])>();

        public bool IsDataAvailable
        {
            get { lock (NetworkSession.Sync) return Inbox.Count > 0; }
        }

        /// <summary>Sends what was written to every other gamer in the session, and empties the writer.</summary>
        public void SendData(PacketWriter data, SendDataOptions options)
        {
            // The options argument is ignored, so every packet reaches each other member once and
            // in order, unlike XNA, where SendDataOptions.None may drop or reorder packets.
            MemoryStream stream = (MemoryStream)data.BaseStream;
            byte[] bytes = stream.ToArray();
            stream.SetLength(0);
            lock (NetworkSession.Sync)
            {
                foreach (NetworkSession other in Session.Link.Members.Where(m => m != Session))
                {
                    other.Local.Inbox.Enqueue((other.Gamers.Find(g => g.Gamertag == Gamertag), bytes));
                    other.Received += bytes.Length;
                    Session.Sent += bytes.Length;
                }
            }
        }

        public int ReceiveData(PacketReader data, out NetworkGamer sender)
        {
            byte[] bytes;
            lock (NetworkSession.Sync)
            {
                (sender, bytes) = Inbox.Dequeue();
            }
            MemoryStream stream = (MemoryStream)data.BaseStream;
            stream.SetLength(0);
            stream.Write(bytes, 0, bytes.Length);
            stream.Position = 0;
            return bytes.Length;
        }
    }

    /// <summary>A session on the link, as a search finds it; the consoles' sessions in it are its members.</summary>
    public class AvailableNetworkSession
    {
        internal readonly List<NetworkSession> Members = new List<NetworkSession>();
        internal int MaxGamers;

        public string HostGamertag { get; internal set; }

        public int OpenPublicGamerSlots
        {
            get { lock (NetworkSession.Sync) return MaxGamers - Members.Count; }
        }
    }

    public class AvailableNetworkSessionCollection : ReadOnlyCollection<AvailableNetworkSession>
    {
        internal AvailableNetworkSessionCollection(IList<AvailableNetworkSession> sessions) : base(sessions) { }
    }

    /// <summary>One console's view of a session.</summary>
    public class NetworkSession : IDisposable
    {
        internal static readonly object Sync = new object();
        private static readonly List<AvailableNetworkSession> open = new List<AvailableNetworkSession>();
        private static readonly Dictionary<string, AvailableNetworkSession> invitations = new Dictionary<string, AvailableNetworkSession>();
        private static AvailableNetworkSession accepted;
        private static string acceptedBy;

        internal readonly AvailableNetworkSession Link;
        internal readonly LocalNetworkGamer Local;
        internal readonly List<NetworkGamer> Gamers = new List<NetworkGamer>();
        internal int Sent, Received;
        private readonly Queue<Action> events = new Queue<Action>();
        private DateTime second = DateTime.UtcNow;

        public static event EventHandler<InviteAcceptedEventArgs> InviteAccepted;
        public event EventHandler<GamerJoinedEventArgs> GamerJoined;
        public event EventHandler<GamerLeftEventArgs> GamerLeft;
        public event EventHandler<NetworkSessionEndedEventArgs> SessionEnded;

        /// <summary>Joins the link as the gamer of that gamertag; every gamer, this one too, is announced by Update().</summary>
        private NetworkSession(AvailableNetworkSession link, string gamertag)
        {
            Link = link;
            Local = new LocalNetworkGamer { Gamertag = gamertag, IsLocal = true, Session = this };
            foreach (NetworkSession member in link.Members)
            {
                AddGamer(new NetworkGamer { Gamertag = member.Local.Gamertag });
                member.AddGamer(new NetworkGamer { Gamertag = gamertag });
            }
            link.Members.Add(this);
            AddGamer(Local);
        }

        /// <summary>
        /// Neither flag is read anywhere here: the host's leaving always ends the session, unlike
        /// XNA, where AllowHostMigration lets a remaining gamer take over as host.
        /// </summary>
        public bool AllowHostMigration { get; set; }
        public bool AllowJoinInProgress { get; set; }
        public int BytesPerSecondReceived { get; private set; }
        public int BytesPerSecondSent { get; private set; }

        /// <summary>
        /// There is always exactly one local gamer per session, and maxLocalGamers is never used,
        /// unlike XNA, which allows several local gamers on one console.
        /// </summary>
        public ReadOnlyCollection<LocalNetworkGamer> LocalGamers => Array.AsReadOnly(new[] { Local });

        public ReadOnlyCollection<NetworkGamer> RemoteGamers
        {
            get { lock (Sync) return Gamers.Where(g => !g.IsLocal).ToList().AsReadOnly(); }
        }

        public ReadOnlyCollection<NetworkGamer> AllGamers
        {
            get { lock (Sync) return Gamers.ToList().AsReadOnly(); }
        }

        public NetworkGamer Host
        {
            get { lock (Sync) return Gamers.Find(g => g.Gamertag == Link.HostGamertag); }
        }

        public bool IsHost => Local.Gamertag == Link.HostGamertag;

        private static string ConsoleGamertag => Gamer.SignedInGamers.FirstOrDefault()?.Gamertag;

        /// <summary>
        /// The sessionType and searchProperties arguments are ignored, so this finds every open
        /// session that this console is not already in, unlike XNA, which matches the session type
        /// and properties.
        /// </summary>
        public static IAsyncResult BeginFind(NetworkSessionType sessionType, int maxLocalGamers, NetworkSessionProperties searchProperties, AsyncCallback callback, object asyncState)
        {
            lock (Sync)
            {
                var found = open.Where(s => !s.Members.Any(m => m.Local.Gamertag == ConsoleGamertag)).ToList();
                return CompletedResult.Complete(new AvailableNetworkSessionCollection(found), callback, asyncState);
            }
        }

        public static AvailableNetworkSessionCollection EndFind(IAsyncResult result) => (AvailableNetworkSessionCollection)((CompletedResult)result).Value;

        public static IAsyncResult BeginCreate(NetworkSessionType sessionType, int maxLocalGamers, int maxGamers, AsyncCallback callback, object asyncState)
        {
            return CompletedResult.Complete(Create(ConsoleGamertag, maxGamers), callback, asyncState);
        }

        public static NetworkSession EndCreate(IAsyncResult result) => (NetworkSession)((CompletedResult)result).Value;

        public static IAsyncResult BeginJoin(AvailableNetworkSession availableSession, AsyncCallback callback, object asyncState)
        {
            return CompletedResult.Complete(Join(availableSession, ConsoleGamertag), callback, asyncState);
        }

        public static NetworkSession EndJoin(IAsyncResult result) => (NetworkSession)((CompletedResult)result).Value;

        /// <summary>Joins the session whose invitation this console accepted.</summary>
        public static NetworkSession JoinInvited(int maxLocalGamers)
        {
            lock (Sync)
            {
                return Join(accepted, ConsoleGamertag);
            }
        }

        /// <summary>Hosts a new session on the link as the console of that gamertag.</summary>
        internal static NetworkSession Create(string gamertag, int maxGamers)
        {
            lock (Sync)
            {
                var link = new AvailableNetworkSession { HostGamertag = gamertag, MaxGamers = maxGamers };
                open.Add(link);
                return new NetworkSession(link, gamertag);
            }
        }

        private static NetworkSession Join(AvailableNetworkSession link, string gamertag)
        {
            lock (Sync)
            {
                if (link == null || !open.Contains(link) || link.Members.Count >= link.MaxGamers)
                {
                    throw new InvalidOperationException("That session is not open to join.");
                }
                return new NetworkSession(link, gamertag);
            }
        }

        /// <summary>Invites these gamertags into the session that the inviter is in.</summary>
        internal static void Invite(string inviter, IEnumerable<string> invited)
        {
            lock (Sync)
            {
                AvailableNetworkSession link = open.Find(s => s.Members.Any(m => m.Local.Gamertag == inviter));
                foreach (string gamertag in invited)
                {
                    invitations[gamertag] = link;
                }
            }
        }

        /// <summary>The console of that gamertag accepts its invitation: only a test's own call does this.</summary>
        internal static void AcceptInvitation(string gamertag)
        {
            lock (Sync)
            {
                accepted = invitations[gamertag];
                acceptedBy = gamertag;
            }
        }

        /// <summary>Raises InviteAccepted where this console accepted an invitation.</summary>
        internal static void RaiseInviteAccepted()
        {
            lock (Sync)
            {
                if (acceptedBy == null || acceptedBy != ConsoleGamertag)
                {
                    return;
                }
                acceptedBy = null;
            }
            InviteAccepted?.Invoke(null, new InviteAcceptedEventArgs());
        }

        private void AddGamer(NetworkGamer gamer)
        {
            Gamers.Add(gamer);
            events.Enqueue(() => GamerJoined?.Invoke(this, new GamerJoinedEventArgs { Gamer = gamer }));
        }

        /// <summary>Raises what happened in the session since the last call.</summary>
        public void Update()
        {
            List<Action> happened;
            lock (Sync)
            {
                happened = events.ToList();
                events.Clear();
                if (DateTime.UtcNow - second >= TimeSpan.FromSeconds(1))
                {
                    BytesPerSecondSent = Sent;
                    BytesPerSecondReceived = Received;
                    Sent = Received = 0;
                    second = DateTime.UtcNow;
                }
            }
            happened.ForEach(raise => raise());
        }

        /// <summary>Leaves the session; the host's leaving ends it.</summary>
        public void Dispose()
        {
            lock (Sync)
            {
                if (!Link.Members.Remove(this))
                {
                    return;
                }
                if (IsHost)
                {
                    open.Remove(Link);
                }
                foreach (NetworkSession member in Link.Members)
                {
                    NetworkGamer gone = member.Gamers.Find(g => g.Gamertag == Local.Gamertag);
                    member.Gamers.Remove(gone);
                    member.events.Enqueue(() => member.GamerLeft?.Invoke(member, new GamerLeftEventArgs { Gamer = gone }));
                    if (IsHost)
                    {
                        member.events.Enqueue(() => member.SessionEnded?.Invoke(member, new NetworkSessionEndedEventArgs()));
                    }
                }
            }
        }
    }
}
