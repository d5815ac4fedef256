// Stand-in for Microsoft.Xna.Framework.GamerServices, the Xbox LIVE services that no package serves:
// the sign-in service and its one profile, the guide, the trial check, the marketplace (billing) and messaging.
// Settings (environment variables): SH_GAMERTAG, the profile's gamertag (default: the login name; blank: no
// profile, nobody signs in); SH_FRIENDS, its friends' gamertags, comma-separated (default: none).
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Threading;
using Microsoft.Xna.Framework.Net;
using Microsoft.Xna.Framework.Storage;

namespace Microsoft.Xna.Framework.GamerServices
{
    /// <summary>The game component that runs the services; it raises an accepted invitation on the game's thread.</summary>
    public class GamerServicesComponent : GameComponent
    {
        public GamerServicesComponent(Game game) : base(game) { }

        public override void Update(GameTime gameTime)
        {
            NetworkSession.RaiseInviteAccepted();
            base.Update(gameTime);
        }
    }

    public enum GamerPrivilegeSetting { Blocked, Everyone, FriendsOnly }

    public enum GamerPresenceMode { None }

    public abstract class Gamer
    {
        public static SignedInGamerCollection SignedInGamers { get; } = new SignedInGamerCollection(new List<SignedInGamer>());

        public string Gamertag { get; internal set; }
    }

    public class FriendGamer : Gamer { }

    public class FriendCollection : ReadOnlyCollection<FriendGamer>
    {
        internal FriendCollection(IList<FriendGamer> friends) : base(friends) { }
    }

    public class GamerPrivileges
    {
        public bool AllowPurchaseContent => true;
        public bool AllowOnlineSessions => true;
        public GamerPrivilegeSetting AllowCommunication => GamerPrivilegeSetting.Everyone;
    }

    public class GamerPresence
    {
        public GamerPresenceMode PresenceMode { get; set; }
    }

    public class SignedInGamer : Gamer
    {
        internal PlayerIndex PlayerIndex;

        public bool IsSignedInToLive => true;
        public GamerPrivileges Privileges { get; } = new GamerPrivileges();
        public GamerPresence Presence { get; } = new GamerPresence();

        public FriendCollection GetFriends()
        {
            string names = Environment.GetEnvironmentVariable("SH_FRIENDS") ?? "";
            return new FriendCollection(names.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)
                .Select(name => new FriendGamer { Gamertag = name }).ToList());
        }
    }

    public class SignedInGamerCollection : ReadOnlyCollection<SignedInGamer>
    {
        internal SignedInGamerCollection(IList<SignedInGamer> gamers) : base(gamers) { }

        public SignedInGamer this[PlayerIndex index] => this.FirstOrDefault(g => g.PlayerIndex == index);

        internal void SignIn(SignedInGamer gamer) => Items.Add(gamer);
    }

    public static class Guide
    {
        /// <summary>The trial check: on, and only a test's own call turns it off.</summary>
        public static bool IsTrialMode { get; internal set; } = true;

        /// <summary>The stand-in shows no overlay.</summary>
        public static bool IsVisible => false;

        /// <summary>Signs this machine's profile in on the first controller, where it has a gamertag.</summary>
        public static void ShowSignIn(int paneCount, bool onlineOnly)
        {
            string gamertag = Environment.GetEnvironmentVariable("SH_GAMERTAG") ?? Environment.UserName;
            if (Gamer.SignedInGamers.Count == 0 && !string.IsNullOrWhiteSpace(gamertag))
            {
                Gamer.SignedInGamers.SignIn(new SignedInGamer { Gamertag = gamertag.Trim(), PlayerIndex = PlayerIndex.One });
            }
        }

        /// <summary>The billing stand-in: nothing is paid, so trial stays on.</summary>
        public static void ShowMarketplace(PlayerIndex player)
        {
            Console.WriteLine("Marketplace: {0} did not pay; the game stays in trial.", Gamer.SignedInGamers[player]?.Gamertag);
        }

        public static void ShowComposeMessage(PlayerIndex player, string text, IEnumerable<Gamer> recipients)
        {
            Console.WriteLine("Message from {0} to [{1}]: {2}", Gamer.SignedInGamers[player].Gamertag,
                string.Join(", ", recipients.Select(r => r.Gamertag)), text);
        }

        /// <summary>Writes the invitation and hands it to System Link, naming the inviter's session.</summary>
        public static void ShowGameInvite(PlayerIndex player, IEnumerable<Gamer> recipients)
        {
            string inviter = Gamer.SignedInGamers[player].Gamertag;
            List<string> invited = recipients.Select(r => r.Gamertag).ToList();
            Console.WriteLine("Game invite from {0} to [{1}]", inviter, string.Join(", ", invited));
            NetworkSession.Invite(inviter, invited);
        }

        /// <summary>Completes at once: the device is the folder that SH_STORAGE names, or a folder under the home made now.</summary>
        public static IAsyncResult BeginShowStorageDeviceSelector(PlayerIndex player, AsyncCallback callback, object state)
        {
            string folder = Environment.GetEnvironmentVariable("SH_STORAGE");
            if (string.IsNullOrEmpty(folder))
            {
                folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".storagehero");
                Directory.CreateDirectory(folder);
            }
            return CompletedResult.Complete(new StorageDevice(folder), callback, state);
        }

        public static StorageDevice EndShowStorageDeviceSelector(IAsyncResult result) => (StorageDevice)((CompletedResult)result).Value;
    }

    /// <summary>An asynchronous call of the stand-ins, completed when it is begun.</summary>
    internal class CompletedResult : IAsyncResult
    {
        public object Value;
        public object AsyncState { get; private set; }
        public WaitHandle AsyncWaitHandle { get; } = new ManualResetEvent(true);
        public bool CompletedSynchronously => true;
        public bool IsCompleted => true;

        public static IAsyncResult Complete(object value, AsyncCallback callback, object state)
        {
            var result = new CompletedResult { Value = value, AsyncState = state };
            callback?.Invoke(result);
            return result;
        }
    }
}
