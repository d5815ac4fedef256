/*
 * Plays the game's features end to end in the one running game of GameFixture: each test drives it
 * with the virtual controller's Press and Until, and reads its private fields by reflection, so
 * names such as stateApp and popupTexture must match the game. The ByName orderer runs the tests
 * by ordinal method name, T01 to T16, whatever their place in the file. Parallel runs are off
 * because every test shares one game, the process's environment variables, Console output and the
 * static Guide and NetworkSession state. T02 signs Tester in, and later tests rely on that profile
 * staying signed in.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Xml.Serialization;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.GamerServices;
using Microsoft.Xna.Framework.Input;
using Microsoft.Xna.Framework.Net;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace StorageHero.Tests
{
    /// <summary>The jobs that the game offers, played in one running game in the order of the names.</summary>
    [TestCaseOrderer("StorageHero.Tests.ByName", "StorageHero.Tests")]
    public class JobTests : IClassFixture<GameFixture>
    {
        private readonly GameFixture game;
        /// <summary>
        /// xUnit builds a new JobTests for each test, so this is the length of all output printed
        /// before the current test, and Printed searches only what follows it.
        /// </summary>
        private readonly int printedBefore;

        public JobTests(GameFixture game)
        {
            this.game = game;
            printedBefore = game.Output.ToString().Length;
        }

        /// <summary>
        /// Reflection returns the game's own dictionary, so this shows later changes too; the cast
        /// fails if the field's type changes.
        /// </summary>
        private Dictionary<string, Highscore> Table => (Dictionary<string, Highscore>)game.Field("dictionaryHighscores");

        /// <summary>Whether the game prints the text during this test.</summary>
        private bool Printed(string text) => game.Until(() => game.Output.ToString().IndexOf(text, printedBefore, StringComparison.Ordinal) >= 0, 60);

        /// <summary>From the main menu: the instructions, A, and the results.</summary>
        private int RunStorageTest()
        {
            // Expects the main menu with its first choice selected: the first A opens the
            // instructions, the second starts the run.
            game.Press(Buttons.A);
            Assert.True(game.Until(() => game.Shows("popupTextureTestInstructions")));
            game.Press(Buttons.A);
            // The run may take up to 1200 frames; in trial the results come in the trial popup,
            // and the score is read from the game's field, not from the screen.
            Assert.True(game.Until(() => game.Shows(Guide.IsTrialMode ? "popupTextureResultsTrial" : "popupTextureResults"), 1200));
            return (int)game.Field("scoreCurrent");
        }

        private void FullGame(Action job)
        {
            // The stub starts in trial; the finally puts trial back even when an assertion in job
            // throws, so the next test starts in trial again.
            Guide.IsTrialMode = false;
            try
            {
                job();
            }
            finally
            {
                Guide.IsTrialMode = true;
            }
        }

        [Fact]
        public void T01_WithoutAProfile_SignInPopupsBackOffersExitWhereBuyingNeedsPurchasePower()
        {
            // Runs first on a fresh game, so it expects the start screen and a 1280 by 720 view.
            Assert.Equal("startState", game.State);
            Assert.Equal(new Rectangle(0, 0, 1280, 720), game.Field("viewRect"));
            game.Press(Buttons.Start);
            Assert.True(game.Until(() => game.Shows("popupTextureSignIn")));
            // The fixture set SH_GAMERTAG to a single space, which Guide.ShowSignIn treats as no
            // profile, so A leaves nobody signed in.
            game.Press(Buttons.A);
            Assert.Empty(Gamer.SignedInGamers);

            game.Press(Buttons.Back);
            Assert.True(game.Until(() => game.State == "exitState" && game.Shows("popupTextureExitTrial")));
            game.Press(Buttons.A);
            Assert.True(game.Until(() => game.State == "noPowerState" && game.Shows("popupTexturePurchasePower")));
            game.Press(Buttons.B);
            Assert.True(game.Until(() => game.State == "startState"));
        }

        [Fact]
        public void T02_StartSignsInSelectsTheDeviceAndLoadsTheSavedGame()
        {
            game.WriteSave(4321, ("Tester", 4321), ("Ann", 700));
            game.Press(Buttons.Start);
            Assert.True(game.Until(() => game.Shows("popupTextureSignIn")));
            // Set between the popup and A because ShowSignIn reads the variable when called; once
            // Tester is in, the static collection keeps it for every later test, since ShowSignIn
            // adds nobody while one is signed in.
            Environment.SetEnvironmentVariable("SH_GAMERTAG", "Tester");
            game.Press(Buttons.A);

            Assert.True(game.Until(() => game.State == "mainState"));
            Assert.Equal(PlayerIndex.One, game.Field("controllingPlayer"));
            Assert.Equal("Tester", Gamer.SignedInGamers[PlayerIndex.One].Gamertag);
            Assert.Equal(4321, game.Field("scoreHigh"));
            Assert.Equal(700, Table["Ann"].getScore());
        }

        [Fact]
        public void T04_WithNoUsableDevice_TheDevicePopupExplainsAndAAsksAgain()
        {
            // SH_STORAGE is used as given and never created, so until this folder exists the
            // device reports itself disconnected.
            string missing = game.Device + "-later";
            Environment.SetEnvironmentVariable("SH_STORAGE", missing);
            try
            {
                game.ToStart();
                game.Press(Buttons.Start);
                Assert.True(game.Until(() => game.Shows("popupTextureDevice")));
                game.Press(Buttons.A);
                Assert.Equal("storageState", game.State);

                Directory.CreateDirectory(missing);
                game.Press(Buttons.A);
                Assert.True(game.Until(() => game.State == "mainState"));
            }
            finally
            {
                // Restores the variable for later tests and removes the extra folder, even after a
                // failed assertion.
                Environment.SetEnvironmentVariable("SH_STORAGE", game.Device);
                Directory.Delete(missing, true);
            }
        }

        [Fact]
        public void T05_MainMenu_MovesBetweenItsChoicesAndStopsAtTheEnds()
        {
            game.ToMenu();
            // One choice moves per press, by stick or D-pad: Up reaches ifA_test, the top, and two
            // Downs from compare stop at ifA_about, the last.
            game.Press(Buttons.LeftThumbstickUp);
            Assert.Equal("ifA_test", game.Field("stateMenu").ToString());
            game.Press(Buttons.LeftThumbstickDown);
            Assert.Equal("ifA_compare", game.Field("stateMenu").ToString());
            game.Press(Buttons.DPadDown);
            game.Press(Buttons.DPadDown);
            Assert.Equal("ifA_about", game.Field("stateMenu").ToString());
            game.Press(Buttons.DPadUp);
            Assert.Equal("ifA_compare", game.Field("stateMenu").ToString());

            game.Press(Buttons.A);
            Assert.True(game.Until(() => game.State == "compareState"));
        }

        [Fact]
        public void T06_StorageTest_SavesLoadsAndTimes_ANewBestIsSavedAndTrialMasksIt()
        {
            // A best of 30000 ms, so any run from 1 to 29999 ms beats it.
            game.WriteSave(30000, ("Tester", 30000), ("Ann", 700));
            game.ToMenu();
            game.Press(Buttons.A);
            Assert.True(game.Until(() => game.Shows("popupTextureTestInstructions")));
            game.Press(Buttons.B);
            Assert.True(game.Until(() => game.State == "mainState"));

            int score = RunStorageTest();
            Assert.InRange(score, 1, 29999);
            using (var stream = File.OpenRead(Path.Combine(game.Device, "sh_data", "data.sav")))
            {
                var data = (StorageHero.TestData)new XmlSerializer(typeof(StorageHero.TestData)).Deserialize(stream);
                Assert.Equal(128 * 128, data.PixelData.Length);
            }
            string digits = score.ToString();
            // In trial the shown time hides its leading digits: 1234 gives ??34 ms, 987 gives ?87
            // ms.
            Assert.Equal((digits.Length > 3 ? "??" + digits.Substring(2) : "?" + digits.Substring(1)) + " ms", game.Field("scoreCurrentString"));
            // The new best reaches the save file some frames later; ReadSave also retries while
            // the game rewrites it.
            Assert.True(game.Until(() => File.Exists(game.SavePath) && game.ReadSave().savedLocalHighscore == score));
            Assert.Equal(new Dictionary<string, int> { ["Tester"] = score, ["Ann"] = 700 }, game.SavedTable());

            // X on the results goes to the marketplace stub, which leaves trial on; afterwards the
            // test can still be started again.
            game.Press(Buttons.X);
            Assert.True(Printed("Marketplace: Tester did not pay"));
            Assert.True(game.Until(() => game.State == "mainState"));
            game.Press(Buttons.A);
            Assert.True(game.Until(() => game.Shows("popupTextureTestInstructions")));
        }

        [Fact]
        public void T07_StorageTest_ASlowerTimeKeepsTheBest()
        {
            // A best of 1 ms, which the run is expected not to beat, so scoreHigh and the save
            // keep 1 even though stateResults is newScore.
            game.WriteSave(1, ("Tester", 1));
            game.ToMenu();
            RunStorageTest();
            Assert.Equal("newScore", game.Field("stateResults").ToString());
            Assert.Equal(1, game.Field("scoreHigh"));
            Assert.Equal(1, game.ReadSave().savedLocalHighscore);
        }

        [Fact]
        public void T08_RankingsInTrial_ShowTheTrialListAndABuys()
        {
            game.ToMenu();
            game.Press(Buttons.DPadDown);
            game.Press(Buttons.A);
            Assert.True(game.Until(() => game.Shows("popupTextureCompareTrial")));
            Assert.Equal("trialState", game.Field("stateCompare").ToString());
            game.Press(Buttons.A);
            Assert.True(Printed("Marketplace: Tester did not pay"));
            Assert.True(game.Until(() => game.State == "mainState"));
        }

        [Fact]
        public void T09_RankingsInFull_KeepTheBestFiftyBestFirstAndScroll()
        {
            // By C# precedence scores are ((i*37)%60)*100 + 1000; 37 and 60 share no factor, so i
            // from 0 to 59 gives each hundred from 1000 to 6900 once (i = 1 gives 4700, i = 2
            // gives 2400), and Tester's 5050 matches none.
            var entries = Enumerable.Range(0, 60).Select(i => ("G" + i, 1000 + i * 37 % 60 * 100)).Append(("Tester", 5050)).ToArray();
            game.WriteSave(5050, entries);
            FullGame(() =>
            {
                game.ToMenu();
                game.Press(Buttons.DPadDown);
                game.Press(Buttons.A);
                Assert.True(game.Until(() => game.Shows("popupTextureCompare")));

                // Lower times rank higher: the expected list is the 50 smallest scores, smallest
                // first, in the order of the table's values.
                var best = entries.OrderBy(e => e.Item2).Take(50).Select(e => e.Item1);
                Assert.Equal(best, Table.Values.Select(h => h.getOwner()));
                // Holding down for 60 frames scrolls to the end, where the draw index is expected
                // to stop at 37, 13 short of the 50 entries.
                game.Press(Buttons.LeftThumbstickDown, 60);
                Assert.Equal(50 - 13, game.Field("listHighscoresDrawIndex"));
                game.Press(Buttons.B);
                Assert.True(game.Until(() => game.State == "mainState"));
            });
        }

        [Fact]
        public void T10_About_ShowsThePopupAndGoesBack()
        {
            game.ToMenu();
            game.Press(Buttons.DPadDown);
            game.Press(Buttons.DPadDown);
            game.Press(Buttons.A);
            Assert.True(game.Until(() => game.State == "aboutState" && game.Shows("popupTextureAbout")));
            game.Press(Buttons.A);
            Assert.True(game.Until(() => game.State == "mainState"));
        }

        [Fact]
        public void T11_SystemLink_TradesScoreTablesKeepingEachGamertagsBest()
        {
            game.WriteSave(500, ("Tester", 500), ("Ann", 700));
            game.ToMenu();
            // Create is internal, so the test hosts Rival's session on the link directly; the game
            // at the menu is expected to join it, making two gamers.
            NetworkSession rival = NetworkSession.Create("Rival", 31);
            FullGame(() =>
            {
                // Disposing Rival's session at the end of the block ends it for the game too,
                // because Rival is its host.
                using (rival)
                {
                    Assert.True(game.Until(() => rival.AllGamers.Count == 2));
                    var writer = new PacketWriter();
                    writer.Write("1522Rival90" + "1323Ann650" + "1623Tester999" + "05");
                    rival.LocalGamers[0].SendData(writer, SendDataOptions.Reliable);

                    Assert.True(game.Until(() => rival.LocalGamers[0].IsDataAvailable));
                    var reader = new PacketReader();
                    // The stub finds the sender in Rival's session by gamertag, so it is the gamer
                    // for Tester; the reply carries the game's table from before the merge, with
                    // Ann still at 700.
                    rival.LocalGamers[0].ReceiveData(reader, out NetworkGamer sender);
                    Assert.Equal("Tester", sender.Gamertag);
                    Assert.Matches(@"^1623Tester5001323Ann7000\d$", reader.ReadString());

                    // Merging keeps each gamertag's lower time: Rival is added at 90, Ann drops
                    // from 700 to 650, and Tester stays at 500.
                    Assert.True(game.Until(() => game.SavedTable().ContainsKey("Rival"), 1200));
                    Assert.Equal(new Dictionary<string, int> { ["Rival"] = 90, ["Tester"] = 500, ["Ann"] = 650 }, game.SavedTable());
                }
            });
        }

        [Fact]
        public void T12_Brag_SendsTheBestTimeToTheFriends()
        {
            game.WriteSave(777, ("Tester", 777));
            FullGame(() =>
            {
                game.ToMenu();
                game.Press(Buttons.B);
                // The best time, 777, comes from the save; the recipients come from SH_FRIENDS,
                // which the fixture set to Ann and Bob.
                Assert.True(Printed("Message from Tester to [Ann, Bob]: My best performance test is 777 milliseconds"));
            });
        }

        [Fact]
        public void T13_Invites_GoToTheFriendsAndAnAcceptedOneJoinsTheInvitersSession()
        {
            FullGame(() =>
            {
                game.ToMenu();
                // On reaching the menu the game is expected to host a session of its own; it is
                // kept to compare with the one joined later.
                Assert.True(game.Until(() => (game.Field("networkSession") as NetworkSession)?.IsHost == true));
                var own = game.Field("networkSession");
                game.Press(Buttons.DPadDown);
                game.Press(Buttons.A);
                game.Press(Buttons.Y);
                Assert.True(Printed("Game invite from Tester to [Ann, Bob]"));

                using (NetworkSession rival = NetworkSession.Create("Rival", 31))
                {
                    // Invite finds Rival's session as the open one with Rival among its members;
                    // AcceptInvitation marks Tester, so GamerServicesComponent raises
                    // InviteAccepted on the game's next Update.
                    NetworkSession.Invite("Rival", new[] { "Tester" });
                    NetworkSession.AcceptInvitation("Tester");
                    Assert.True(game.Until(() => rival.AllGamers.Count == 2));
                    var joined = (NetworkSession)game.Field("networkSession");
                    Assert.NotSame(own, joined);
                    Assert.Equal("Rival", joined.Host.Gamertag);
                }
            });
        }

        [Fact]
        public void T14_Purchase_XOnTheMenuShowsTheMarketplaceWhichLeavesTrialOn()
        {
            game.ToMenu();
            // The marketplace stub only prints its refusal, so trial and the screen stay as they
            // were.
            game.Press(Buttons.X);
            Assert.True(Printed("Marketplace: Tester did not pay"));
            Assert.True(Guide.IsTrialMode);
            Assert.Equal("mainState", game.State);
        }

        [Fact]
        public void T03_Exit_TrialAsksFirstFullExitsAtOnce()
        {
            // Named T03, so it runs third, right after T02 signs Tester in, although it sits here
            // in the file.
            game.ToMenu();
            // The fixture's Exiting handler counts each exit and cancels it, so the game keeps
            // running and exits are compared with this count.
            int exits = game.Exits;
            game.Press(Buttons.Back);
            Assert.True(game.Until(() => game.State == "exitState" && game.Shows("popupTextureExitTrial")));
            game.Press(Buttons.B);
            Assert.True(game.Until(() => game.State == "mainState" && game.Field("popupMode").ToString() == "finishedMode"));
            // In trial, two Backs from the menu are expected to make exactly one exit.
            game.Press(Buttons.Back);
            game.Press(Buttons.Back);
            Assert.Equal(exits + 1, game.Exits);

            FullGame(() =>
            {
                game.ToMenu();
                game.Press(Buttons.Back);
                // In the full game a single Back exits without asking.
                Assert.Equal(exits + 2, game.Exits);
            });
        }

        [Fact]
        public void T15_StorageErrors_ShowTheErrorPopupThenTheExtendedOneWhoseAExits()
        {
            game.ToMenu();
            // With the folder gone the device reports itself disconnected, so the run is expected
            // to fail with the error popup.
            Directory.Delete(game.Device, true);
            game.Press(Buttons.A);
            Assert.True(game.Until(() => game.Shows("popupTextureTestInstructions")));
            game.Press(Buttons.A);
            Assert.True(game.Until(() => game.State == "errorState" && game.Shows("popupTextureError")));
            game.Press(Buttons.A);
            Assert.True(game.Until(() => game.State == "startState"));

            Directory.CreateDirectory(game.Device);
            game.ToMenu();
            Directory.Delete(game.Device, true);
            game.Press(Buttons.A);
            Assert.True(game.Until(() => game.Shows("popupTextureTestInstructions")));
            game.Press(Buttons.A);
            // The same failure a second time shows the extended popup instead, and its A exits.
            Assert.True(game.Until(() => game.Shows("popupTextureErrorExtended")));
            int exits = game.Exits;
            game.Press(Buttons.A);
            Assert.Equal(exits + 1, game.Exits);
            // Puts the folder back for later tests and for the fixture's Dispose, which deletes
            // it.
            Directory.CreateDirectory(game.Device);
        }

        [Fact]
        public void T16_ControllerLost_ResetsToTheStartScreen()
        {
            game.ToMenu();
            game.Press(Buttons.DPadDown);
            game.Press(Buttons.A);
            Assert.True(game.Until(() => game.State == "compareState"));
            // Losing the controller on the rankings screen is expected to return to the start
            // screen and drop the chosen device; plugging it back in leaves the pad usable for
            // later tests.
            game.Pad.IsPlugged = false;
            Assert.True(game.Until(() => game.State == "startState"));
            Assert.Null(game.Field("device"));
            game.Pad.IsPlugged = true;
        }
    }
}
