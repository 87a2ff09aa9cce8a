/*
 * Listens for one spoken command at a time. Listen builds the recognizer once, on the default
 * microphone, and reloads its grammars on every call: the fixed commands, "play" with each
 * favorite and history name, and free dictation. It then starts a single asynchronous recognition.
 * Completed gathers the best text and its distinct alternates on the recognizer's thread and hands
 * them to the owner control's thread with BeginInvoke. There Busy is cleared and either Heard or
 * Problem fires. Busy is set just before recognition starts, so a Listen call made while one is
 * pending is ignored.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Speech.Recognition;
using System.Windows.Forms;

namespace RadioGo
{
    /// <summary>
    /// Listens once for a spoken command with Windows speech recognition, from the default
    /// microphone. What was heard comes back on the window's thread.
    /// </summary>
    internal sealed class VoiceInput : IDisposable
    {
        private static readonly string[] Commands = {
            "stop", "play", "resume", "next", "previous", "volume up", "volume down", "louder", "quieter",
            "start recording", "stop recording", "what is playing", "what's the weather", "weather", "last station",
            "sleep in 15 minutes", "sleep in 30 minutes", "sleep in 45 minutes", "sleep in 60 minutes", "sleep off",
            "favorite 1", "favorite 2", "favorite 3", "favorite 4", "favorite 5", "favorite 6", "favorite 7", "favorite 8", "favorite 9" };

        private readonly Control owner;
        private SpeechRecognitionEngine engine;

        public bool Busy { get; private set; }
        /// <summary>The best result first, then its alternates; empty when nothing was understood.</summary>
        public event Action<List<string>> Heard;
        public event Action<string> Problem;

        public VoiceInput(Control owner) { this.owner = owner; }

        public void Listen(List<Station> favorites, List<Station> history)
        {
            // Returns without a word while a recognition is pending, so a second key press does
            // not restart or stack recognitions.
            if (Busy) return;
            try
            {
                if (engine == null)
                {
                    var e = new SpeechRecognitionEngine();
                    // If the microphone cannot be taken, the new engine is disposed and never
                    // stored in engine, so the next Listen starts over with a fresh engine; the
                    // rethrown exception ends in the catch below and reaches Problem.
                    try { e.SetInputToDefaultAudioDevice(); }
                    catch (Exception) { e.Dispose(); throw; }
                    e.RecognizeCompleted += Completed;
                    engine = e;
                }
                // Grammars are rebuilt on every call so the "play" phrases follow the current
                // favorites and history lists rather than those of the first call.
                engine.UnloadAllGrammars();
                // The commands and "play" with each name the person already uses are recognised
                // best; free dictation catches every other station name.
                var phrases = Commands.Concat(favorites.Concat(history).Select(s => "play " + s.Name))
                    .Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
                engine.LoadGrammar(new Grammar(new GrammarBuilder(new Choices(phrases))));
                engine.LoadGrammar(new DictationGrammar());
                // Set before RecognizeAsync; if loading or starting throws, the catch clears it
                // again.
                Busy = true;
                engine.RecognizeAsync(RecognizeMode.Single);
            }
            catch (Exception ex)
            {
                Busy = false;
                if (Problem != null) Problem("Voice commands need a microphone and Windows speech recognition. " + ex.Message);
            }
        }

        // Runs on the recognizer's thread.
        private void Completed(object sender, RecognizeCompletedEventArgs e)
        {
            var heard = new List<string>();
            // On an error, or when nothing was recognised, the list stays empty, and an empty list
            // with no error is what Heard receives for "not understood".
            if (e.Error == null && e.Result != null)
            {
                heard.Add(e.Result.Text);
                foreach (var a in e.Result.Alternates)
                    if (!heard.Contains(a.Text)) heard.Add(a.Text);
            }
            // The message is built here on the recognizer's thread, so the delegate below only
            // captures finished strings.
            string problem = e.Error != null ? "Voice commands stopped listening. " + e.Error.Message : null;
            try
            {
                // Exceptions from BeginInvoke are swallowed so they do not escape onto the
                // recognizer's thread; Heard and Problem are only raised inside this delegate, on
                // the owner's thread.
                owner.BeginInvoke(new Action(() =>
                {
                    Busy = false;
                    // An error takes precedence: Heard is not raised when the recognizer reported
                    // an error, even if some text was gathered.
                    if (problem != null) { if (Problem != null) Problem(problem); }
                    else if (Heard != null) Heard(heard);
                }));
            }
            catch (Exception) { }
        }

        public void Dispose()
        {
            // Clearing engine makes a second Dispose do nothing and makes a later Listen build a
            // new engine.
            if (engine != null) engine.Dispose();
            engine = null;
        }
    }
}
