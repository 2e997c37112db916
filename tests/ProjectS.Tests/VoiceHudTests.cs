/*
 * Drives the voice chat and HUD in a live game: push-to-talk against open mic, pause-menu voice
 * settings that outlast a restart, the run HUD and its absence for spectators, the F1 host panel,
 * the F3 metrics overlay and the on-screen guide. The voice test wraps the player's own PurrNet
 * voice provider in a counter, so it can check how many frames are actually sent.
 */
using System;
using System.Linq;
using MetaVoiceChat;
using MetaVoiceChat.NetProviders;
using Player;
using Voice;
using Xunit;
using static ProjectS.Tests.Game;

namespace ProjectS.Tests
{
    public class VoiceHudTests
    {
        /// <summary>Counts the encoded frames MetaVc hands on, then hands them to the player's own provider.</summary>
        sealed class CountingProvider : INetProvider
        {
            /// <summary>
            /// Must be set before use. Deafening state and every frame, empty or not, are passed
            /// straight to it.
            /// </summary>
            public INetProvider inner;
            public int frames;
            public bool IsLocalPlayerDeafened => inner.IsLocalPlayerDeafened;
            public void RelayFrame(int index, double timestamp, ReadOnlySpan<byte> data)
            {
                // Only frames with data are counted, so empty relays do not raise the count.
                if (data.Length > 0) frames++;
                inner.RelayFrame(index, timestamp, data);
            }
        }

        [Fact]
        public void J47_PushToTalkSendsTheVoiceAndMarksTheSpeaker_OpenMicOpensByVoiceActivityOnly()
        {
            using var game = Game.InGame("type Username Alice");
            var relay = new CountingProvider { inner = Local.GetComponent<PurrNetVoiceProvider>() };
            // Starts the local voice client with the counting relay as its provider, so all
            // outgoing frames pass through the counter.
            Local.GetComponent<MetaVc>().StartClient(relay, true, 1000);

            // While push-to-talk is held, half a second of mic input marks Alice as speaking in
            // both roster and diagnostics and sends 24 to 30 frames.
            string held = game.Do("hold Player/PushToTalk", "mic 220 0.5 1", "run 0.5", "screen");
            Assert.Contains("RosterText: ● Alice", held);
            Assert.Contains("Alice | LOCAL | SPEAKING", held);
            Assert.InRange(relay.frames, 24, 30);
            // Releasing the key marks her quiet. The same mic input without the key sends no more
            // frames, so the count stays where it was.
            string released = game.Do("release Player/PushToTalk", "run 0.5", "screen");
            Assert.Contains("RosterText: ○ Alice", released);
            Assert.Contains("Alice | LOCAL | quiet", released);
            int sent = relay.frames;
            Assert.Contains("Alice | LOCAL | quiet", game.Do("mic 220 0.5 1", "run 0.5", "screen"));
            Assert.Equal(sent, relay.frames);

            // Clicking Transmission in the pause menu switches from push to talk to open
            // microphone, the change J48 shows.
            game.Do("press Escape", "click Transmission", "click Resume", "run 0.2");
            Assert.Contains("Alice | LOCAL | SPEAKING", game.Do("mic 220 0.5 1", "run 0.5", "screen"));
            // In open mic the same input marks her speaking with no key held. After a second, the
            // command with 0.005 in place of 0.5 leaves her quiet, so open mic follows the input
            // rather than sending all the time.
            Assert.Contains("Alice | LOCAL | quiet", game.Do("run 1", "mic 220 0.005 1", "run 0.5", "screen"));
        }

        [Fact]
        public void J48_ThePauseMenuChangesTheVoiceSettings_KeptAfterARestart_AndReturnLeavesToTheMenu()
        {
            using var game = Game.InGame();
            // The pause menu is closed until Escape. Escape shows the default transmission mode
            // and a sensitivity of -45 in the -60 to 0 range.
            Assert.DoesNotContain("<Resume>", game.Screen());
            string open = game.Do("press Escape", "screen");
            Assert.Contains("TransmissionValue: Push to talk", open);
            Assert.Contains("Sensitivity: -45 (-60 to 0)", open);
            // Changes transmission, input device, microphone volume and sensitivity, then resumes,
            // which closes the menu again.
            game.Do("click Transmission", "click InputDevice", "slide MicrophoneVolume 1.5", "slide Sensitivity -30");
            Assert.DoesNotContain("<Resume>", game.Do("click Resume", "screen"));

            // The restarted game starts from the menu, so it is taken through Solo and Start
            // before Escape shows that all four settings were kept.
            using var restarted = game.Restart();
            restarted.Do("run 0.5", "click Solo", "run 1", "click Start", "run 2");
            string kept = restarted.Do("press Escape", "screen");
            Assert.Contains("TransmissionValue: Open microphone", kept);
            Assert.Contains("InputDeviceValue: Stand-in Microphone", kept);
            Assert.Contains("MicrophoneVolume: 1.5 (0 to 2)", kept);
            Assert.Contains("SensitivityValue: -30 dB", kept);
            // Return leaves the run and brings back the menu screen.
            Assert.Contains("--- screen: Menu ---", restarted.Do("click Return", "run 2", "screen"));
        }

        [Fact]
        public void J49_TheRunHudShowsPhaseTimerObjectivesQuotaWarningsAndTheRoster_NotASpectator()
        {
            using (var game = Game.InGame("type Username Alice"))
            {
                string screen = game.Do("run 2.5", "screen");
                Assert.Contains("Phase: DAY 1  •  SHIFT", screen);
                // "00:2" matches any timer reading in the twenties, so the check does not depend
                // on exact timing at 2.5 s.
                Assert.Contains("Timer: 00:2", screen);
                Assert.Contains("ObjectivesText: □ Hold the shift  4", screen);
                Assert.Contains("QuotaText: QUOTA  0 / 50", screen);
                Assert.Contains("WarningText: ! PULSE !", screen);
                Assert.Contains("RosterText: ○ Alice", screen);
            }
            // The same session joined as a spectator shows no roster at all.
            using (var game = Game.InGame("type Username Alice", "click Spectator"))
                Assert.DoesNotContain("RosterText", game.Screen());
        }

        [Fact]
        public void J50_F1OpensTheHostPanel_WhoseActionsChangeTheRunSpawnAndTeleport()
        {
            using var game = Game.InGame();
            Assert.DoesNotContain("<StartRun>", game.Screen());
            // The host panel's buttons are not shown until F1 opens it.
            Assert.Contains("ActionStatus: Applied: Host debug authority ready.", game.Do("press F1", "run 0.3", "screen"));
            var run = UnityEngine.Object.FindFirstObjectByType<Gameplay.RunController>();
            // Advancing from the shift with 0 of 50 gathered sends the run to its evaluation,
            // which fails the run.
            Assert.Contains("Applied: Phase advanced", game.Do("click AdvancePhase", "run 0.5", "screen"));
            Assert.Equal(Gameplay.RunState.Failed, run.State);
            // After a reset the run is not running, so advancing is refused until StartRun.
            Assert.Contains("Unavailable: Start the run first.", game.Do("click ResetRun", "click AdvancePhase", "screen"));
            // SetQuota writes the gathered amount, 60, shown against the requirement of 50. Text
            // that is not a number is refused.
            game.Do("click StartRun", "type QuotaValue 60", "click SetQuota", "run 0.3");
            Assert.Contains("QuotaText: QUOTA  60 / 50", game.Screen());
            Assert.Contains("Unavailable: Enter a valid quota value.", game.Do("type QuotaValue abc", "click SetQuota", "screen"));
            Assert.Contains("Applied: Triggered Pulse", game.Do("click TriggerSelectedIncident", "screen"));
            Assert.Contains("Applied: Stopped all incidents", game.Do("click StopAllIncidents", "screen"));

            game.Do("choose TeleportPoint Stations", "click TeleportSelectedPlayer", "run 0.3");
            // Teleporting to Stations puts the camera at (-8, 1.6, 0) facing -x.
            Assert.Contains("--- view: camera at (-8.00, 1.60, 0.00) facing (-1.00, 0.00, 0.00) ---", game.Do("view"));
            string spawned = game.Do("choose SpawnPrefab Wallet", "click SpawnSelected", "screen");
            Assert.Contains("Applied: Spawned Wallet", spawned);
            Assert.Contains("SpawnPrefab: Wallet [Wrench | Wallet]", spawned);
            // The spawn makes exactly one live physical item, named with Unity's "(Clone)" suffix.
            Assert.Single(Physical.PhysicalItem.LiveItems, item => item.name == "Wallet(Clone)");
        }

        [Fact]
        public void J51_TheMetricsOverlayShowsTheNetwork_AndF3HidesAndShowsIt()
        {
            using var game = Game.InGame();
            string shown = game.Screen();
            Assert.Contains("Metrics: FPS 6", shown);
            Assert.Contains("RTT 0ms   tick 30Hz   host", shown);
            Assert.Contains("players 1/4   spectators 0   InGame", shown);
            // Each F3 press toggles the metrics overlay, first hiding it and then showing it
            // again.
            Assert.DoesNotContain("Metrics:", game.Do("press F3", "run 0.3", "screen"));
            Assert.Contains("Metrics: FPS", game.Do("press F3", "run 0.3", "screen"));
        }

        [Fact]
        public void J52_TheDiagnosticsAndTheGuideAreOnTheScreen()
        {
            using var game = Game.InGame("type Username Alice");
            string screen = game.Screen();
            // The session line and the player's voice state are printed on adjacent lines, so the
            // check matches across the newline.
            Assert.Contains("Session: Solo | InGame | 1 player(s)\nAlice | LOCAL | quiet", screen);
            Assert.Contains("Voice  [V / Left Shoulder] — hold to speak in Push-to-Talk mode", screen);
            Assert.Contains("Jump  [Space / Gamepad button]", screen);
        }
    }
}
