/*
 * Plays internet radio streams through the BASS native library for a WinForms control whose thread
 * does all the stream bookkeeping. Start must succeed before Play does anything. Play and
 * reconnects both go through Open, which creates the stream on a worker task and hands the handle
 * back to Opened on the UI thread. A generation counter, bumped by Open and Stop, lets Opened,
 * Dropped and the download callback discard results that belong to an earlier station. Downloaded
 * bytes can go to a recording file under a lock shared with the BASS download thread, and Message
 * and Changed report status to the owner.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace RadioGo
{
    // Everything about playing radio. Wraps bass.dll.
    internal sealed class Player : IDisposable
    {
        /// <summary>
        /// Used both as the target of BeginInvoke and as the window handle given to BASS_Init.
        /// </summary>
        private readonly Control ui;
        private readonly Settings cfg;
        /// <summary>
        /// Guards recFile between the UI thread, which starts and stops recordings, and the BASS
        /// download thread in OnDownload.
        /// </summary>
        private readonly object recLock = new object();
        private readonly Bass.DownloadProc downloadProc;
        private readonly Bass.SyncProc syncProc;

        /// <summary>
        /// Handle of the live BASS stream, or 0 when none is open, including while a connection is
        /// still being made.
        /// </summary>
        private int stream;
        /// <summary>
        /// Set when the user or a final failure ended playback; Opened and Dropped bail out while
        /// it is set, and a pending reconnect gives up. It starts true so nothing counts as playing
        /// before the first Play.
        /// </summary>
        private bool userStopped = true;
        private int generation;               // bumped at every change so stale callbacks do nothing
        /// <summary>
        /// Handles of the equalizer effects on the current stream, or 0 when absent; FreeStream
        /// zeroes them because the effects go away with the stream.
        /// </summary>
        private int eqLow, eqMid;
        private FileStream recFile;
        /// <summary>
        /// 0 means the connection was asked for by the user. From 1 upward it counts attempts after
        /// a drop, and RetryLater gives up once it passes 5.
        /// </summary>
        private int reconnectTries;
        private Timer reconnectTimer;
        private bool rising;                  // the station being opened fades in (the alarm)

        public Station Current { get; private set; }
        public bool Connecting { get; private set; }
        public bool Playing { get { return stream != 0 && !Connecting; } }
        public bool Recording { get { return recFile != null; } }
        public string RecordingFile { get; private set; } = "";
        public bool Ready { get; private set; }
        public string LastError { get; private set; } = "";

        public event Action<string> Message;     // short words for the state line
        public event Action Changed;             // something about playback changed

        public Player(Control uiControl, Settings settings)
        {
            ui = uiControl;                      // callbacks must run on this control's thread
            cfg = settings;
            downloadProc = OnDownload;           // keep strong refs so the GC cannot collect them
            syncProc = OnSync;
        }

        // ---- setup ----

        public bool Start(out string error)
        {
            error = "";
            try
            {
                // Only the high 16 bits of the version are compared, so a DLL that differs only in
                // the low part is accepted. A missing DLL throws on this first call, and the catch
                // turns that into the missing-file message.
                if ((Bass.BASS_GetVersion() >> 16) != Bass.BASSVERSION)
                {
                    error = "The file bass.dll is the wrong version.";
                    return false;
                }
            }
            catch (Exception)
            {
                error = "The file bass.dll is missing from the Radio Go folder.";
                return false;
            }

            // Timeouts are in milliseconds: 15 s to connect and 20 s without data while reading.
            Bass.BASS_SetConfig(Bass.BASS_CONFIG_NET_TIMEOUT, 15000);
            Bass.BASS_SetConfig(Bass.BASS_CONFIG_NET_READTIMEOUT, 20000);
            Bass.BASS_SetConfig(Bass.BASS_CONFIG_NET_PLAYLIST, 1);   // let BASS follow .pls and .m3u links
            Bass.BASS_SetConfigPtr(Bass.BASS_CONFIG_NET_AGENT, Program.UserAgent);

            // A device name that is not found gives -1, which BASS takes as its default device.
            int dev = DeviceIndex(cfg.Device);
            if (!Bass.BASS_Init(dev, 44100, 0, ui.Handle, IntPtr.Zero))
            {
                // BASS_ERROR_ALREADY means the device is already initialised, which counts as
                // success here.
                if (Bass.BASS_ErrorGetCode() != Bass.BASS_ERROR_ALREADY)
                {
                    // configured device not there (unplugged headphones?) - fall back to default
                    if (!Bass.BASS_Init(-1, 44100, 0, ui.Handle, IntPtr.Zero) &&
                        Bass.BASS_ErrorGetCode() != Bass.BASS_ERROR_ALREADY)
                    {
                        error = "No sound device could be opened.";
                        return false;
                    }
                }
            }
            // Add-on for AAC/M4A streams. The program works without it.
            string aac = Path.Combine(Storage.AppDir, "bass_aac.dll");
            if (File.Exists(aac))
                Bass.BASS_PluginLoad(aac, Bass.BASS_UNICODE);

            Ready = true;
            return true;
        }

        /// <summary>
        /// Walks devices from index 1 until BASS reports no more, skipping device 0. Disabled
        /// devices, empty names, one called Default and repeated names are left out.
        /// </summary>
        public static List<string> Devices()
        {
            List<string> names = new List<string>();
            for (int i = 1; ; i++)
            {
                Bass.BASS_DEVICEINFO info;
                if (!Bass.BASS_GetDeviceInfo(i, out info)) break;
                if ((info.flags & Bass.BASS_DEVICE_ENABLED) == 0) continue;
                string n = Bass.PtrToText(info.name);
                if (n.Length > 0 && n != "Default" && !names.Contains(n)) names.Add(n);
            }
            return names;
        }

        /// <summary>
        /// Returns the first enabled device whose name matches exactly, case included. A blank name
        /// or no match gives -1, and two devices with the same name both map to the first.
        /// </summary>
        private static int DeviceIndex(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return -1;
            for (int i = 1; ; i++)
            {
                Bass.BASS_DEVICEINFO info;
                if (!Bass.BASS_GetDeviceInfo(i, out info)) break;
                if ((info.flags & Bass.BASS_DEVICE_ENABLED) == 0) continue;
                if (Bass.PtrToText(info.name) == name) return i;
            }
            return -1;    // not found - use the default
        }

        /// <summary>
        /// Saves the choice, then moves output to it. With no match it takes the device flagged as
        /// the system default, else index 1, because the calls below need a real index rather than
        /// -1. If initialising fails for any reason other than already being initialised, the
        /// setting stays saved but output does not move.
        /// </summary>
        public void SetDevice(string name)
        {
            cfg.Device = name ?? "";
            int dev = DeviceIndex(cfg.Device);
            if (dev == -1)
            {
                for (int i = 1; ; i++)
                {
                    Bass.BASS_DEVICEINFO info;
                    if (!Bass.BASS_GetDeviceInfo(i, out info)) break;
                    if ((info.flags & Bass.BASS_DEVICE_DEFAULT) != 0) { dev = i; break; }
                }
                if (dev == -1) dev = 1;
            }
            if (!Bass.BASS_Init(dev, 44100, 0, ui.Handle, IntPtr.Zero))
            {
                if (Bass.BASS_ErrorGetCode() != Bass.BASS_ERROR_ALREADY) return;
            }
            // Makes the device current for streams created later; the stream already playing is
            // moved on its own by the next call.
            Bass.BASS_SetDevice(dev);
            if (stream != 0)
                Bass.BASS_ChannelSetDevice(stream, dev);
        }

        // ---- play / stop ----

        public void Play(Station s)
        {
            // Clearing reconnectTries marks this connection as user-requested, so a failure is
            // reported instead of retried. Clearing rising cancels a fade-in left over from
            // PlayRising.
            if (!Ready || s == null) return;
            StopReconnect();
            rising = false;
            reconnectTries = 0;
            Open(s, true);
        }

        /// <summary>
        /// Frees the old stream and recording, then bumps and captures generation. That value goes
        /// to BASS as the user pointer for download blocks and to Opened, so results from a
        /// superseded Open are recognised. BASS_StreamCreateURL blocks while it connects, so it
        /// runs on a pool task and not on the UI thread.
        /// </summary>
        private void Open(Station s, bool announce)
        {
            StopRecording(false);                 // the old song, not a half-played one
            FreeStream(true);
            userStopped = false;
            // A copy, so later changes to the caller's Station do not alter what is shown as
            // current or what a reconnect opens.
            Current = s.Copy();
            Connecting = true;
            int gen = System.Threading.Interlocked.Increment(ref generation);
            if (announce) Say("Connecting to " + s.Name);
            if (Changed != null) Changed();

            string url = s.Url;
            Task.Run(() =>
            {
                int h = Bass.BASS_StreamCreateURL(url, 0,
                    Bass.BASS_SAMPLE_FLOAT | Bass.BASS_UNICODE,
                    downloadProc, new IntPtr(gen));
                int err = h == 0 ? Bass.BASS_ErrorGetCode() : 0;
                try
                {
                    // BeginInvoke throws once the control's handle is gone, and then nothing else
                    // would ever free the new handle.
                    ui.BeginInvoke(new Action(() => Opened(gen, h, err)));
                }
                catch (Exception)
                {
                    if (h != 0) Bass.BASS_StreamFree(h);   // app closed meanwhile
                }
            });
        }

        /// <summary>
        /// Runs on the UI thread. For example, the user picks A and then B quickly: A's task ends
        /// with gen 1 while generation is already 2, so A's handle is freed and only B goes on.
        /// </summary>
        private void Opened(int gen, int h, int err)
        {
            if (gen != generation || userStopped)
            {
                if (h != 0) Bass.BASS_StreamFree(h);       // the user changed stations meanwhile
                return;
            }
            Connecting = false;
            if (h == 0)
            {
                if (Changed != null) Changed();
                // After a drop, try again in a few seconds.
                if (reconnectTries > 0) { RetryLater(); return; }
                // A failed user-requested connection ends here, with the BASS error turned into
                // readable text in LastError.
                userStopped = true;
                LastError = ErrorText(err);
                Say(LastError);
                return;
            }

            stream = h;
            LastError = "";
            // Both an end of stream and a device failure go to OnSync tagged with this generation,
            // so Dropped can ignore a sync from a stream that has already been replaced.
            Bass.BASS_ChannelSetSync(h, Bass.BASS_SYNC_END, 0, syncProc, new IntPtr(gen));
            Bass.BASS_ChannelSetSync(h, Bass.BASS_SYNC_DEV_FAIL, 0, syncProc, new IntPtr(gen));
            ApplyEqualizer();
            // Balance is divided by 100 for BASS's pan; for example, -50 gives -0.5, halfway to
            // the left.
            Bass.BASS_ChannelSetAttribute(h, Bass.BASS_ATTRIB_PAN, cfg.Balance / 100f);
            float target = TargetVolume();
            bool fadeIn = cfg.Fade || rising;
            rising = false;
            // No fade is done when the target is 0 (muted or volume 0). Otherwise the volume
            // starts at 0 and slides up over 1500 ms once playback begins.
            if (fadeIn && target > 0)
            {
                Bass.BASS_ChannelSetAttribute(h, Bass.BASS_ATTRIB_VOL, 0);
                Bass.BASS_ChannelPlay(h, false);
                Bass.BASS_ChannelSlideAttribute(h, Bass.BASS_ATTRIB_VOL, target, 1500);
            }
            else
            {
                Bass.BASS_ChannelSetAttribute(h, Bass.BASS_ATTRIB_VOL, target);
                Bass.BASS_ChannelPlay(h, false);
            }
            // A count above 0 means this success ended a reconnect, so the message says Back on
            // rather than Playing.
            bool back = reconnectTries > 0;
            reconnectTries = 0;
            Say(back ? "Back on " + Current.Name : "Playing " + Current.Name);
            if (Changed != null) Changed();
        }

        /// <summary>
        /// userStopped and the generation bump come first so that an Opened or reconnect tick
        /// already queued sees itself as outdated. Stopped is spoken only if something was playing
        /// or connecting, and the old stream fades only when the Fade setting is on.
        /// </summary>
        public void Stop(bool speak = true)
        {
            userStopped = true;
            System.Threading.Interlocked.Increment(ref generation);    // ignore a connection that is still starting
            StopReconnect();
            StopRecording(false);
            bool was = stream != 0 || Connecting;
            Connecting = false;
            FreeStream(cfg.Fade);
            if (speak && was) Say("Stopped");
            if (Changed != null) Changed();
        }

        public void FadeOutAndStop(int ms, Action done)
        {
            // With no stream it stops and calls done at once. Otherwise done runs only from the
            // timer, and only if generation is unchanged, so it is not called at all when a new
            // station started in between.
            if (stream == 0)
            {
                Stop(false);
                if (done != null) done();
                return;
            }
            Bass.BASS_ChannelSlideAttribute(stream, Bass.BASS_ATTRIB_VOL, 0, ms);
            // The timer fires 200 ms after the slide ends. For example, ms = 1000 stops at 1200
            // ms, when the volume is already 0. A station started meanwhile is left playing.
            int gen = generation;
            Timer t = new Timer { Interval = ms + 200 };
            t.Tick += (o, e) => { t.Stop(); t.Dispose(); if (gen != generation) return; Stop(false); if (done != null) done(); };
            t.Start();
        }

        public void PlayRising(Station s)
        {
            Play(s);
            // Opened runs once the station answers, and then fades in whatever the Fade setting.
            rising = true;
        }

        /// <summary>
        /// The fields are cleared before the handle is freed so nothing else uses the old handle.
        /// When fading, the volume slides to 0 over 600 ms and a task continuation frees the handle
        /// after 700 ms, once the slide is over.
        /// </summary>
        private void FreeStream(bool fade)
        {
            int h = stream;
            stream = 0;
            eqLow = eqMid = 0;
            if (h == 0) return;
            if (fade && Bass.BASS_ChannelIsActive(h) == Bass.BASS_ACTIVE_PLAYING)
            {
                Bass.BASS_ChannelSlideAttribute(h, Bass.BASS_ATTRIB_VOL, 0, 600);
                Task.Delay(700).ContinueWith(_ => Bass.BASS_StreamFree(h));
            }
            else
            {
                Bass.BASS_StreamFree(h);
            }
        }

        private static string ErrorText(int err)
        {
            // Turns a BASS error code into text for the user; any code not listed gets the general
            // message.
            switch (err)
            {
                case Bass.BASS_ERROR_TIMEOUT:
                    return "The station did not answer. It may be off the air right now. Try again later or pick another station.";
                case Bass.BASS_ERROR_FILEFORM:
                    return "This station uses a sound format Radio Go cannot play.";
                case Bass.BASS_ERROR_FILEOPEN:
                    return "The station link is not working right now.";
                case Bass.BASS_ERROR_NONET:
                    return "No internet connection.";
                default:
                    return "This station is not working right now. Please pick another station.";
            }
        }

        // ---- the stream went away by itself ----

        private void OnSync(int handle, int channel, int data, IntPtr user)
        {
            // Called by BASS on its own thread. The generation rides in the user pointer and the
            // work moves to the UI thread; a failed BeginInvoke means the form is gone, so it is
            // ignored.
            int gen = user.ToInt32();
            try { ui.BeginInvoke(new Action(() => Dropped(gen, channel))); } catch (Exception) { }
        }

        private void Dropped(int gen, int channel)
        {
            // Acts only on the current stream, of the current generation, when the user has not
            // stopped. The recording stop is spoken here because the user did not ask for it.
            if (gen != generation || userStopped || channel != stream) return;
            StopRecording(true);
            int dead = stream;
            stream = 0;
            Bass.BASS_StreamFree(dead);
            reconnectTries = 1;                        // the next connect is from the drop, not the user
            Say("The station was cut off. Reconnecting.");
            if (Changed != null) Changed();
            RetryLater();
        }

        /// <summary>
        /// Example: Dropped sets the count to 1, and each tick raises it before opening, so
        /// attempts run with counts 2 through 6, 3 s apart. When the sixth check finds 6, it gives
        /// up and waits for the user.
        /// </summary>
        private void RetryLater()
        {
            if (reconnectTries > 5 || Current == null)
            {
                reconnectTries = 0;
                userStopped = true;
                Say("Could not reconnect to " + (Current?.Name ?? "the station") + ". Press Space to try again.");
                if (Changed != null) Changed();
                return;
            }
            StopReconnect();
            // Each tick first stops and disposes its own timer, so one timer leads to at most one
            // attempt.
            reconnectTimer = new Timer { Interval = 3000 };
            reconnectTimer.Tick += (o, e) =>
            {
                StopReconnect();
                if (userStopped || Current == null) return;
                reconnectTries++;
                Open(Current, false);
            };
            reconnectTimer.Start();
        }

        private void StopReconnect()
        {
            if (reconnectTimer == null) return;
            reconnectTimer.Stop();
            reconnectTimer.Dispose();
            reconnectTimer = null;
        }

        // ---- volume, balance, equalizer ----

        private float TargetVolume() { return cfg.Muted ? 0 : cfg.Volume / 100f; }

        /// <summary>
        /// Called after a settings change. With no stream, nothing is set here; Opened applies the
        /// same values when the next stream starts.
        /// </summary>
        public void ApplyVolume()
        {
            if (stream != 0)
                Bass.BASS_ChannelSetAttribute(stream, Bass.BASS_ATTRIB_VOL, TargetVolume());
        }

        public void ApplyBalance()
        {
            if (stream != 0)
                Bass.BASS_ChannelSetAttribute(stream, Bass.BASS_ATTRIB_PAN, cfg.Balance / 100f);
        }

        /// <summary>
        /// Earlier bands are removed before new ones are added so effects do not pile up. Any
        /// setting other than the two names below leaves the sound unchanged.
        /// </summary>
        public void ApplyEqualizer()
        {
            if (stream == 0) return;
            if (eqLow != 0) { Bass.BASS_ChannelRemoveFX(stream, eqLow); eqLow = 0; }
            if (eqMid != 0) { Bass.BASS_ChannelRemoveFX(stream, eqMid); eqMid = 0; }
            switch (cfg.Equalizer)
            {
                case "Bass boost":
                    eqLow  = Band(100,  12,  8);
                    return;
                case "Voice":
                    eqLow  = Band(120,  12, -5);
                    eqMid  = Band(2500, 18,  5);
                    return;
            }
        }

        /// <summary>
        /// Adds one DirectX 8 parametric EQ band: centre in Hz, bandwidth in semitones and gain in
        /// dB. For example, Voice cuts 5 dB at 120 Hz and lifts 5 dB at 2500 Hz. It returns 0 when
        /// BASS refuses the effect, and ApplyEqualizer then treats the band as absent.
        /// </summary>
        private int Band(float center, float width, float gain)
        {
            int fx = Bass.BASS_ChannelSetFX(stream, Bass.BASS_FX_DX8_PARAMEQ, 0);
            if (fx == 0) return 0;
            Bass.BASS_DX8_PARAMEQ p = new Bass.BASS_DX8_PARAMEQ { fCenter = center, fBandwidth = width, fGain = gain };
            Bass.BASS_FXSetParameters(fx, ref p);
            return fx;
        }

        // ---- recording ----

        public bool StartRecording(out string message)
        {
            message = "";
            if (stream == 0 || Current == null) { message = "Nothing is playing to record."; return false; }
            try
            {
                Directory.CreateDirectory(cfg.RecordDir);
                // The raw downloaded bytes are saved, so the extension follows the stream type:
                // AAC and MP4 streams get .aac and every other type gets .mp3.
                string ext = ".mp3";
                Bass.BASS_CHANNELINFO info;
                if (Bass.BASS_ChannelGetInfo(stream, out info))
                    if (info.ctype == Bass.BASS_CTYPE_STREAM_AAC || info.ctype == Bass.BASS_CTYPE_STREAM_MP4)
                        ext = ".aac";
                // Characters not allowed in file names become spaces. The name is cut to 60
                // characters, and an empty result becomes Radio; a time stamp follows so that
                // names differ.
                string safe = new string(Current.Name.Select(c =>
                    Path.GetInvalidFileNameChars().Contains(c) ? ' ' : c).ToArray()).Trim();
                if (safe.Length > 60) safe = safe.Substring(0, 60).Trim();
                if (safe.Length == 0) safe = "Radio";
                string file = Path.Combine(cfg.RecordDir, safe + " " + DateTime.Now.ToString("yyyy-MM-dd HH-mm-ss") + ext);
                // CreateNew throws if the file already exists, which the catch reports instead of
                // overwriting. FileShare.Read lets other programs read the file while it grows.
                lock (recLock) { recFile = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.Read); }
                RecordingFile = file;
                message = "Recording started.";
                if (Changed != null) Changed();
                return true;
            }
            catch (Exception ex)
            {
                message = "Could not start recording: " + ex.Message;
                return false;
            }
        }

        public void StopRecording(bool speak)
        {
            FileStream f;
            // The file is taken out under the lock and closed outside it, so the next download
            // block finds no file to write to. With no recording, nothing is raised.
            lock (recLock) { f = recFile; recFile = null; }
            if (f == null) return;
            try { f.Dispose(); } catch (Exception) { }
            if (speak) Say("Recording stopped. The file is in the recordings folder.");
            if (Changed != null) Changed();
        }

        // BASS calls this on its own thread with every block of data it downloads.
        private void OnDownload(IntPtr buffer, int length, IntPtr user)
        {
            // Runs on BASS's download thread. Each block is copied into a managed array because
            // FileStream cannot write from a native pointer.
            if (buffer == IntPtr.Zero || length <= 0) return;
            if (user.ToInt32() != generation) return;     // block left over from an earlier station
            lock (recLock)
            {
                if (recFile == null) return;
                try
                {
                    byte[] b = new byte[length];
                    System.Runtime.InteropServices.Marshal.Copy(buffer, b, 0, length);
                    recFile.Write(b, 0, length);
                }
                catch (Exception)
                {
                    // disk full etc - drop the file, keep listening
                    try { recFile.Dispose(); } catch (Exception) { }
                    recFile = null;
                    // The message and Changed are raised through BeginInvoke so they reach the UI
                    // thread like all the others.
                    try { ui.BeginInvoke(new Action(() => { Say("Recording stopped because the file could not be written."); if (Changed != null) Changed(); })); } catch (Exception) { }
                }
            }
        }

        // ---- speech (goes to the screen reader through MainForm) ----

        private void Say(string text)
        {
            if (Message != null) Message(text);
        }

        /// <summary>
        /// Frees the current stream at once without a fade, and releases BASS only if Start had
        /// succeeded.
        /// </summary>
        public void Dispose()
        {
            userStopped = true;
            StopReconnect();
            StopRecording(false);
            if (stream != 0) Bass.BASS_StreamFree(stream);
            stream = 0;
            if (Ready) Bass.BASS_Free();
            Ready = false;
        }
    }
}
