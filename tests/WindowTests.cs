/*
 * Tests the launcher and game windows on an installed launcher. They check how play builds the
 * game URL from language, name and room. Once the game is open, play and to-game send messages to
 * it instead of navigating. String messages from the game are relayed to the launcher page, and
 * quitting records play time.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Xunit;

namespace SonDurakLauncher.Tests
{
    public class WindowTests
    {
        static bool Type(Dictionary<string, object> m, string type) { return (string)m["type"] == type; }

        [Fact]
        public void PlayStartsTheGameWithLangNameAndRoom()
        {
            using (var gh = new GitHub())
            using (var l = gh.Installed())
            {
                l.Command(new { cmd = "profile", name = "Red Fox" });
                l.Command(new { cmd = "lang", lang = "en" });
                // "en" is taken; "de" leaves the language at "en".
                Assert.Equal("en", l.Post(Launcher.Page, m => Type(m, "state"))["lang"]);
                l.Command(new { cmd = "lang", lang = "de" });
                Assert.Equal("en", l.Post(Launcher.Page, m => Type(m, "state"))["lang"]);
                l.Command(new { cmd = "play", join = "AB3K9P" });
                // The name's space is percent-encoded, and the room code goes in as join.
                Assert.Equal("https://sondurak.game/index.html?lang=en&name=Red%20Fox&join=AB3K9P", l.Navigate(Launcher.Game));
                Assert.True((bool)l.Post(Launcher.Page, m => Type(m, "game-state"))["open"]);
            }
        }

        [Fact]
        public void PlayAndToGameReachTheOpenGame()
        {
            using (var gh = new GitHub())
            using (var l = gh.Installed())
            {
                l.Command(new { cmd = "play", host = true });
                // With no game open, play navigates, and hosting adds host=1 to the URL.
                Assert.EndsWith("&host=1", l.Navigate(Launcher.Game));
                l.Command(new { cmd = "play", join = "XY12" });
                // With the game open, play posts to it instead of navigating again.
                Assert.Equal("XY12", l.Post(Launcher.Game, m => Type(m, "join"))["room"]);
                l.Command(new { cmd = "play", host = true });
                l.Post(Launcher.Game, m => Type(m, "host"));
                l.Command(new { cmd = "to-game", payload = new { type = "name", name = "Q" } });
                Assert.Equal("Q", l.Post(Launcher.Game, m => Type(m, "name"))["name"]);
            }
        }

        [Fact]
        public void GameMessagesReachTheLauncherAndQuitAddsPlayTime()
        {
            using (var gh = new GitHub())
            using (var l = gh.Installed())
            {
                l.Command(new { cmd = "play" });
                l.Navigate(Launcher.Game);
                l.Send(Launcher.Game, "message", "\"name:Zed\"");
                // Not a string, so the game relays nothing for it; the next from-game message is
                // the lang one.
                l.Send(Launcher.Game, "message", "{\"type\":\"not a string\"}");
                l.Send(Launcher.Game, "message", "\"lang:en\"");
                Assert.Equal("name:Zed", l.Post(Launcher.Page, m => Type(m, "from-game"))["msg"]);
                Assert.Equal("lang:en", l.Post(Launcher.Page, m => Type(m, "from-game"))["msg"]);
                // Waits past one second so the recorded playSeconds reaches at least 1.
                Thread.Sleep(1100);
                l.Send(Launcher.Game, "message", "\"quit\"");
                l.Post(Launcher.Page, m => Type(m, "game-state") && !(bool)m["open"]);
                var state = l.State("ready");
                Assert.True(Convert.ToDouble(state["playSeconds"]) >= 1);
                Assert.NotNull(state["lastPlayed"]);
                // Closing the game is followed by a check.
                l.State("checking");
                l.Command(new { cmd = "play" });
                // The name came from the game's "name:Zed" message, and no room was asked for.
                Assert.Equal("https://sondurak.game/index.html?lang=en&name=Zed", l.Navigate(Launcher.Game));

                // Closing the game while an update runs starts no check beside the update.
                gh.Commit("game-repo", ("Son Durak/js/app.js", "start(2)"));
                l.Command(new { cmd = "check" });
                l.State("update");
                // Suspending the server keeps the update's requests waiting, so the game can close
                // while the launcher is still busy.
                gh.Pause(true);
                l.Command(new { cmd = "update" });
                l.State("busy");
                l.Send(Launcher.Game, "message", "\"quit\"");
                l.Post(Launcher.Page, m => Type(m, "game-state") && !(bool)m["open"]);
                gh.Pause(false);
                // Exactly one busy line appears among those read before ready.
                Assert.Single(l.Until(line => line.Contains("\"status\":\"ready\"")), line => line.Contains("\"status\":\"busy\""));
            }
        }
    }
}
