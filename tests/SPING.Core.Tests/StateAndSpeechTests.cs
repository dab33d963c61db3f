/*
 * Tests how StateManager confirms states from consecutive results, and how speech is produced and
 * queued from those changes. A recording synthesizer stands in for speech output: it stores each
 * utterance and can hold the first Speak until the test releases it, which lets a test enqueue
 * requests while one is being spoken. The Apply helper feeds successes and failures for profile
 * "p". Speech runs on a background worker, so utterances are awaited before asserting.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using SPING.Core.Config;
using SPING.Core.Pinging;
using SPING.Core.Speech;
using SPING.Core.State;
using Xunit;

namespace SPING.Core.Tests
{
    public class StateAndSpeechTests
    {
        /// <summary>Records what it is asked to speak; the first Speak can be held until released.</summary>
        private sealed class RecordingSynthesizer : ISpeechSynthesizer
        {
            public readonly ConcurrentQueue<string> Spoken = new ConcurrentQueue<string>();
            /// <summary>
            /// Starts set, so Speak does not block unless a test resets it.
            /// </summary>
            public readonly ManualResetEventSlim Release = new ManualResetEventSlim(true);
            /// <summary>
            /// Set as each Speak begins, so a test can tell that the first request is in progress.
            /// </summary>
            public readonly ManualResetEventSlim Speaking = new ManualResetEventSlim(false);

            public void Speak(string text)
            {
                Speaking.Set();
                Release.Wait();
                Spoken.Enqueue(text);
            }

            public int Rate { get; set; }
            public int Volume { get; set; }
            public void SelectVoice(string name) { }
            public IEnumerable<string> InstalledVoices() => Enumerable.Empty<string>();
            public void Dispose() { }
        }

        private static readonly TargetConfig Web = new TargetConfig { Id = "web", Name = "Web" };

        private static void Apply(StateManager state, TargetConfig target, params bool[] results)
        {
            foreach (var ok in results)
                state.ApplyResult(target, ok ? PingResult.Ok(target.Id, 3) : PingResult.Fail(target.Id, "Timeout"), "p");
        }

        [Fact]
        public void ThresholdsConfirmDownThenUpAndTheCountersReset()
        {
            var (logger, _) = TestSetup.NewLogger();
            var state = new StateManager(logger, new GlobalConfig { DefaultSuccessThreshold = 2, DefaultFailureThreshold = 3 });
            var changes = new List<StateChangedEventArgs>();
            state.StateChanged += (s, e) => changes.Add(e);

            // Thresholds are 2 to confirm Up and 3 to confirm Down; F,F,S,F,F never reaches three
            // failures in a row, because the success resets the count.
            Apply(state, Web, false, false, true, false, false);
            Assert.Empty(changes);
            // The sixth result is the third failure in a row, confirming Down; it is marked
            // initial because the state was Unknown.
            Apply(state, Web, false);
            Assert.Equal((StateValue.Unknown, StateValue.Down, true), (changes[0].From, changes[0].To, changes[0].IsInitial));

            // S,F,S gives one success, a reset, then one again, so nothing changes.
            Apply(state, Web, true, false, true);
            Assert.Single(changes);
            // The first of these makes two successes in a row and confirms Up; the second brings
            // the count to 3 without a new event.
            Apply(state, Web, true, true);
            Assert.Equal(2, changes.Count);
            Assert.Equal((StateValue.Down, StateValue.Up, false), (changes[1].From, changes[1].To, changes[1].IsInitial));
            var snapshot = state.Snapshot().Single();
            // LastRttMs is the 3 ms round-trip time from PingResult.Ok in Apply.
            Assert.Equal((3, 0, 3L, "p"), (snapshot.ConsecutiveSuccess, snapshot.ConsecutiveFailure, snapshot.LastRttMs.Value, snapshot.ProfileId));

            // A target's own SuccessThreshold of 1 overrides the global 2, so one success confirms
            // Up.
            var strict = new TargetConfig { Id = "strict", SuccessThreshold = 1 };
            Apply(state, strict, true);
            Assert.Equal(StateValue.Up, state.GetState("strict", "p").Confirmed);
        }

        [Fact]
        public void ResultsForARemovedTargetAreIgnoredUntilItIsAddedAgain()
        {
            var (logger, _) = TestSetup.NewLogger();
            var state = new StateManager(logger, new GlobalConfig { DefaultFailureThreshold = 1 });
            Apply(state, Web, false);
            state.RemoveTarget("web", "p");
            // Once removed, results are ignored and no state is recreated until AddTarget.
            Apply(state, Web, false);
            Assert.Null(state.GetState("web", "p"));

            state.AddTarget("web", "p");
            Apply(state, Web, false);
            Assert.Equal(StateValue.Down, state.GetState("web", "p").Confirmed);
            // State is held per profile, so a lookup without the profile id finds nothing.
            Assert.Null(state.GetState("web"));
        }

        [Fact]
        public void ChangesAreSpokenFromTheTargetsTemplatesAndInitialOnesOnlyWhenAsked()
        {
            var (logger, _) = TestSetup.NewLogger();
            var synth = new RecordingSynthesizer();
            using (var engine = new SpeechEngine(synth, logger))
            {
                var state = new StateManager(logger, new GlobalConfig { DefaultSuccessThreshold = 1, DefaultFailureThreshold = 1 });
                new StateChangeToSpeechAdapter(engine, new GlobalConfig(), logger).Attach(state);
                // The template's {name} falls back to the Id because Name is unset, and every
                // occurrence is replaced.
                var db = new TargetConfig { Id = "db", TemplateUp = "{name} is back, {name}!" };

                // Initial states are not spoken by default, so only the two Up changes produce
                // utterances.
                Apply(state, Web, false);
                Apply(state, Web, true);
                Apply(state, db, false, true);
                TestSetup.WaitUntil(() => synth.Spoken.Count == 2, "two utterances");
                Assert.Equal(new[] { "Web 復旧", "db is back, db!" }, synth.Spoken);
            }

            synth = new RecordingSynthesizer();
            using (var engine = new SpeechEngine(synth, logger))
            {
                var state = new StateManager(logger, new GlobalConfig { DefaultFailureThreshold = 1 });
                // With SpeakInitialState set, the first confirmed state is spoken too.
                new StateChangeToSpeechAdapter(engine, new GlobalConfig { SpeakInitialState = true }, logger).Attach(state);
                Apply(state, Web, false);
                TestSetup.WaitUntil(() => synth.Spoken.Count == 1, "the initial state");
                Assert.Equal("Web ダウン", synth.Spoken.Single());
            }
        }

        [Fact]
        public void MutedRequestsAreSkipped()
        {
            var (logger, live) = TestSetup.NewLogger();
            var synth = new RecordingSynthesizer();
            using (var engine = new SpeechEngine(synth, logger) { Muted = true })
            {
                // A muted engine drops the request and logs "speech.muted-skip" instead of
                // speaking.
                engine.Enqueue(new SpeechRequest { TargetId = "web", Text = "Web ダウン" });
                TestSetup.WaitUntil(() => live.HasEvent("speech.muted-skip"), "speech.muted-skip");
                Assert.Empty(synth.Spoken);
            }
        }

        [Fact]
        public void ANewerRequestForATargetReplacesAnOlderOneStillWaiting()
        {
            var (logger, _) = TestSetup.NewLogger();
            var synth = new RecordingSynthesizer();
            // Holds the first Speak so the next requests wait in the queue.
            synth.Release.Reset();
            using (var queue = new SpeechQueue(synth, logger, () => false))
            {
                queue.Enqueue(new SpeechRequest { TargetId = "a", Text = "a down" });
                synth.Speaking.Wait(TimeSpan.FromSeconds(30));
                queue.Enqueue(new SpeechRequest { TargetId = "b", Text = "b down" });
                // Replaces "b down" while it is still waiting, so only "b up" is spoken after "a
                // down".
                queue.Enqueue(new SpeechRequest { TargetId = "b", Text = "b up" });
                synth.Release.Set();
                TestSetup.WaitUntil(() => synth.Spoken.Contains("b up"), "the newest request");
                Assert.Equal(new[] { "a down", "b up" }, synth.Spoken);
            }
        }

        [Fact]
        public void SapiSynthesizerSpeaksThroughTheSystemSpeechStandIn()
        {
            // TestSetup points this variable at a fresh temporary directory.
            var dir = Environment.GetEnvironmentVariable("SPEECH_STUB_WAV_DIR");
            var before = Directory.GetFiles(dir).Length;
            using (var synth = new SapiSpeechSynthesizer())
            {
                var voice = synth.InstalledVoices().First();
                synth.SelectVoice(voice);
                // An unknown voice name must be rejected with an ArgumentException or a subtype.
                Assert.ThrowsAny<ArgumentException>(() => synth.SelectVoice("no such voice"));
                synth.Rate = 2;
                synth.Volume = 80;
                Assert.Equal((2, 80), (synth.Rate, synth.Volume));
                synth.Speak("test");
            }
            // Speaking once must add exactly one file to the directory.
            Assert.Equal(before + 1, Directory.GetFiles(dir).Length);
        }
    }
}
