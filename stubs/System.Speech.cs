// Stand-in for System.Speech (Windows speech recognition), which Mono does not have. Built as
// System.Speech.dll beside RadioGo.exe, where Mono loads it in place of the framework's assembly.
// Only the members that src/VoiceInput.cs calls are here. The "microphone" is the text file named
// by RADIOGO_MICROPHONE: each recognition hears its next line (and takes it out of the file),
// with alternates separated by '|'; an empty file means nothing was understood. Without the
// variable there is no microphone, and SetInputToDefaultAudioDevice fails as it does on Windows.
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;

[assembly: AssemblyVersion("4.0.0.0")]

namespace System.Speech.Recognition
{
    public enum RecognizeMode { Single, Multiple }

    public class Choices
    {
        internal readonly List<string> Phrases = new List<string>();
        public Choices(params string[] phrases) { Phrases.AddRange(phrases); }
    }

    public class GrammarBuilder
    {
        internal readonly Choices Choices;
        public GrammarBuilder(Choices alternateChoices) { Choices = alternateChoices; }
    }

    public class Grammar
    {
        internal Grammar() { }
        public Grammar(GrammarBuilder builder) { }
    }

    public class DictationGrammar : Grammar
    {
        public DictationGrammar() { }
    }

    public class RecognizedPhrase
    {
        internal RecognizedPhrase(string text) { Text = text; }
        public string Text { get; private set; }
    }

    public class RecognitionResult : RecognizedPhrase
    {
        internal RecognitionResult(string text, IList<RecognizedPhrase> alternates) : base(text)
        {
            Alternates = new ReadOnlyCollection<RecognizedPhrase>(alternates);
        }
        public ReadOnlyCollection<RecognizedPhrase> Alternates { get; private set; }
    }

    public class RecognizeCompletedEventArgs : AsyncCompletedEventArgs
    {
        internal RecognizeCompletedEventArgs(RecognitionResult result, Exception error) : base(error, false, null) { Result = result; }
        public RecognitionResult Result { get; private set; }
    }

    public class SpeechRecognitionEngine : IDisposable
    {
        private readonly List<Grammar> grammars = new List<Grammar>();
        private string microphone;

        public event EventHandler<RecognizeCompletedEventArgs> RecognizeCompleted;

        public void SetInputToDefaultAudioDevice()
        {
            microphone = Environment.GetEnvironmentVariable("RADIOGO_MICROPHONE");
            if (string.IsNullOrEmpty(microphone))
                throw new InvalidOperationException("No audio input device was found.");
        }

        public void LoadGrammar(Grammar grammar) { grammars.Add(grammar); }

        public void UnloadAllGrammars() { grammars.Clear(); }

        public void RecognizeAsync(RecognizeMode mode)
        {
            if (microphone == null) throw new InvalidOperationException("The input is not set.");
            if (grammars.Count == 0) throw new InvalidOperationException("No grammar is loaded.");
            new Thread(() =>
            {
                Thread.Sleep(500);
                RecognitionResult result = null;
                Exception error = null;
                try
                {
                    string line = TakeLine();
                    var heard = (line ?? "").Split('|').Select(x => x.Trim()).Where(x => x.Length > 0).ToList();
                    if (heard.Count > 0)
                        result = new RecognitionResult(heard[0], heard.Skip(1).Select(x => new RecognizedPhrase(x)).ToList());
                }
                catch (IOException ex) { error = ex; }
                var done = RecognizeCompleted;
                if (done != null) done(this, new RecognizeCompletedEventArgs(result, error));
            }) { IsBackground = true }.Start();
        }

        // The next line of the microphone file, taken out of it; null when there is none.
        private string TakeLine()
        {
            if (!File.Exists(microphone)) return null;
            var lines = File.ReadAllLines(microphone).ToList();
            if (lines.Count == 0) return null;
            File.WriteAllLines(microphone, lines.Skip(1));
            return lines[0];
        }

        public void Dispose() { grammars.Clear(); }
    }
}
