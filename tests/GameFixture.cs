using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Xml.Serialization;
using Microsoft.Xna.Framework.Input;
using Xunit.Abstractions;
using Xunit.Sdk;

namespace StorageHero.Tests
{
    /// <summary>
    /// The one game of this process, started by Program.Main on a thread of its own and played through the
    /// controller stand-in. Its exits are counted and held back, so that every test can reach one.
    /// </summary>
    public sealed class GameFixture : IDisposable
    {
        public readonly string Device = Path.Combine(Path.GetTempPath(), "sh-device-" + Guid.NewGuid().ToString("N"));
        public readonly StringWriter Output = new StringWriter();
        public readonly StorageHero Game;
        public readonly VirtualController Pad;
        public int Exits;
        private readonly Thread thread;
        private bool closing;

        public GameFixture()
        {
            Directory.CreateDirectory(Device);
            Environment.SetEnvironmentVariable("SH_STORAGE", Device);
            Environment.SetEnvironmentVariable("SH_GAMERTAG", " ");
            Environment.SetEnvironmentVariable("SH_FRIENDS", "Ann,Bob");
            Console.SetOut(Output);
            MethodInfo main = typeof(Program).GetMethod("Main", BindingFlags.Static | BindingFlags.NonPublic);
            thread = new Thread(() => main.Invoke(null, new object[] { new string[0] }));
            thread.Start();
            SpinWait.SpinUntil(() => VirtualController.Current?.Frames > 0, 30000);
            Pad = VirtualController.Current;
            Game = (StorageHero)Pad.Game;
            Game.Exiting += (sender, e) => { Exits++; e.Cancel = !closing; };
            Frames(10);
        }

        public void Dispose()
        {
            closing = true;
            Game.Exit();
            thread.Join(10000);
            Directory.Delete(Device, true);
        }

        public void Frames(int count)
        {
            int until = Pad.Frames + count;
            SpinWait.SpinUntil(() => Pad.Frames >= until || !thread.IsAlive, 30000);
        }

        /// <summary>Lets frames pass until the condition holds, at most that many.</summary>
        public bool Until(Func<bool> condition, int frames = 600)
        {
            for (int i = 0; i < frames && !condition(); i++)
            {
                Frames(1);
            }
            return condition();
        }

        public void Press(Buttons button, int frames = 4)
        {
            Pad.Press(button);
            Frames(frames);
            Pad.Release(button);
            Frames(4);
        }

        public object Field(string name) => typeof(StorageHero).GetField(name, BindingFlags.Instance | BindingFlags.NonPublic).GetValue(Game);

        public string State => Field("stateApp").ToString();

        public bool Shows(string popupTexture) => Field("popupTexture") == Field(popupTexture) && Field("popupMode").ToString() == "waitInput";

        /// <summary>Back to the start screen the way the game goes there: the controller is lost, then plugged in again.</summary>
        public void ToStart()
        {
            Pad.IsPlugged = false;
            Until(() => State == "startState");
            Pad.IsPlugged = true;
            Frames(10);
        }

        public void ToMenu()
        {
            ToStart();
            Press(Buttons.Start);
            Until(() => State == "mainState");
        }

        public string SavePath => Path.Combine(Device, "sh_user", "savegame01.sav");

        public void WriteSave(int best, params (string name, int score)[] table)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(SavePath));
            var data = new StorageHero.SaveGameData
            {
                savedLocalHighscore = best,
                savedListStrings = table.Select(t => t.name).ToList(),
                savedListInts = table.Select(t => t.score).ToList(),
            };
            using (var stream = File.Create(SavePath))
            {
                new XmlSerializer(typeof(StorageHero.SaveGameData)).Serialize(stream, data);
            }
        }

        /// <summary>Reads the saved game; while the game deletes and rewrites it, reads again a frame later.</summary>
        public StorageHero.SaveGameData ReadSave()
        {
            for (int tries = 1; ; tries++)
            {
                try
                {
                    using (var stream = File.OpenRead(SavePath))
                    {
                        return (StorageHero.SaveGameData)new XmlSerializer(typeof(StorageHero.SaveGameData)).Deserialize(stream);
                    }
                }
                catch (Exception e) when ((e is IOException || e is InvalidOperationException) && tries < 10)
                {
                    Frames(1);
                }
            }
        }

        public Dictionary<string, int> SavedTable()
        {
            var data = ReadSave();
            return data.savedListStrings.Zip(data.savedListInts).ToDictionary(p => p.First, p => p.Second);
        }
    }

    /// <summary>Runs the tests in the order of their names: they play one game, whose profile stays signed in.</summary>
    public class ByName : ITestCaseOrderer
    {
        public IEnumerable<T> OrderTestCases<T>(IEnumerable<T> testCases) where T : ITestCase =>
            testCases.OrderBy(t => t.TestMethod.Method.Name, StringComparer.Ordinal);
    }
}
