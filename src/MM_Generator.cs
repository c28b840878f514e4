/*
 * Synthesizes Morse letters as 8-bit tone bursts and plays them through the Windows waveOut API.
 * After Open picks a device from List_of_devices, each Start renders TX_letter into one shared
 * byte buffer (CreateSound, with Sound and Pause shaping each element by front). Start then pins
 * that buffer and its header (PrepareSignal) and queues it with waveOutWrite. The driver calls
 * WaveOutProc on its own thread, which clears is_work and sets SoundEvent so the caller can queue
 * the next letter. Stop resets playback, and Close resets, releases the pinned memory and closes
 * the device; Start, Stop and Close all need a successful Open first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Forms;
using System.Threading;

namespace CW_hook
{
    public delegate void TextLBL(string str);

    /// <summary>
    /// Matches the waveOut callback signature; the header arrives by reference, and WaveOutProc
    /// reads only uMsg.
    /// </summary>
    public delegate void WaveDelegate(
      IntPtr hdrvr,
      int uMsg,
      int dwUser,
      ref WAVEHDR wavhdr,
      int dwParam2);

    /// <summary>
    /// Chooses how Sound shapes the start and end of each tone: Square gives a plain cosine with no
    /// ramp, Triangle gives linear ramps, and Sin, or any other value, gives quarter-sine ramps.
    /// </summary>
    public enum WaveFronts
    {
        Sin,
        Square,
        Triangle
    }

    /// <summary>
    /// The values are the WAVE_FORMAT tag numbers for integer PCM (1) and IEEE float (3).
    /// </summary>
    public enum WaveFormats
    {
        Pcm = 1,
        Float = 3
    }

    internal class MM_Generator
    {
        #region Fildes
        public const int MMSYSERR_NOERROR = 0;
        public const int MM_WOM_OPEN = 0x3BB;
        public const int MM_WOM_CLOSE = 0x3BC;
        /// <summary>
        /// The only message WaveOutProc acts on; open and close messages are ignored.
        /// </summary>
        public const int MM_WOM_DONE = 0x3BD;
        public const int WHDR_DONE = 0x0001;
        public const int WHDR_PREPARED = 0x0002;
        public const int WHDR_BEGINLOOP = 0x0004;
        public const int WHDR_ENDLOOP = 0x0008;
        public const int WHDR_INQUEUE = 0x0010;

        /// <summary>
        /// Passed to waveOutOpen so that the driver reports through WaveDoneProc.
        /// </summary>
        public const int CALLBACK_FUNCTION = 0x0030000; /* dwCallback is a FARPROC */
        public const int TIME_MS = 0x0001;  /* Milliseconds.  */
        public const int TIME_SAMPLES = 0x0002;  /* Samples.  */
        public const int TIME_BYTES = 0x0004;  /* Byte count.  */

        public const int C_MAXPNAMELEN = 32;
        public const int WAVE_MAPPER = -1;
        public const uint WAVE_INVALIDFORMAT = 0x00000000;     // invalid format 
        public const uint WAVE_FORMAT_1M08 = 0x00000001;     // 11.025 kHz, Mono,   8-bit        
        public const uint WAVE_FORMAT_1S08 = 0x00000002;     // 11.025 kHz, Steree, 8-bit        
        public const uint WAVE_FORMAT_1M16 = 0x00000004;     // 11.025 kHz, Mono,   16-bit       
        public const uint WAVE_FORMAT_1S16 = 0x00000008;     // 11.025 kHz, Stereo, 16-bit       
        public const uint WAVE_FORMAT_2M08 = 0x00000010;     // 22.05  kHz, Mono,   8-bit        
        public const uint WAVE_FORMAT_2S08 = 0x00000020;     // 22.05  kHz, Steree, 8-bit        
        public const uint WAVE_FORMAT_2M16 = 0x00000040;     // 22.05  kHz, Mono,   16-bit       
        public const uint WAVE_FORMAT_2S16 = 0x00000080;     // 22.05  kHz, Steree, 16-bit       
        public const uint WAVE_FORMAT_4M08 = 0x00000100;     // 44.1   kHz, Mono,   8-bit        
        public const uint WAVE_FORMAT_44M08 = 0x00000100;     // 44.1   kHz, Mono,   8-bit        
        public const uint WAVE_FORMAT_4S08 = 0x00000200;     // 44.1   kHz, Steree, 8-bit        
        public const uint WAVE_FORMAT_44S08 = 0x00000200;     // 44.1   kHz, Steree, 8-bit        
        public const uint WAVE_FORMAT_4M16 = 0x00000400;     // 44.1   kHz, Mono,   16-bit       
        public const uint WAVE_FORMAT_44M16 = 0x00000400;     // 44.1   kHz, Mono,   16-bit       
        public const uint WAVE_FORMAT_4S16 = 0x00000800;     // 44.1   kHz, Stereo, 16-bit       
        public const uint WAVE_FORMAT_44S16 = 0x00000800;     // 44.1   kHz, Stereo, 16-bit       
        public const uint WAVE_FORMAT_48M08 = 0x00001000;     // 48     kHz, Mono,   8-bit        
        public const uint WAVE_FORMAT_48S08 = 0x00002000;     // 48     kHz, Steree, 8-bit        
        public const uint WAVE_FORMAT_48M16 = 0x00004000;     // 48     kHz, Mono,   16-bit       
        public const uint WAVE_FORMAT_48S16 = 0x00008000;     // 48     kHz, Stereo, 16-bit       
        public const uint WAVE_FORMAT_96M08 = 0x00010000;     // 96     kHz, Mono,   8-bit        
        public const uint WAVE_FORMAT_96S08 = 0x00020000;     // 96     kHz, Steree, 8-bit        
        public const uint WAVE_FORMAT_96M16 = 0x00040000;     // 96     kHz, Mono,   16-bit       
        public const uint WAVE_FORMAT_96S16 = 0x00080000;     // 96     kHz, Stereo, 16-bit       

        public const uint WAVECAPS_PITCH = 0x0001;   // supports pitch control       
        public const uint WAVECAPS_PLAYBACKRATE = 0x0002;   // supports playback rate control       
        public const uint WAVECAPS_VOLUME = 0x0004;   // supports volume control      
        public const uint WAVECAPS_LRVOLUME = 0x0008;   // separate left-right volume control   
        public const uint WAVECAPS_SYNC = 0x0010;
        public const uint WAVECAPS_SAMPLEACCURATE = 0x0020;

        public const int WAVE_FORMAT_PCM = 1;    // PCM type
        /// <summary>
        /// Sound and Pause round this to 44 samples per millisecond, so a 60 ms dot becomes 2640
        /// bytes.
        /// </summary>
        public const int SPS = 44100;		     // Sample per second - Период дискретизации (Sampling rate)

        private int amplitude;	// Amplitude of signal
        private double friquency;	// Friquency of signal
        private int velocity;	// Velocity in WpM
        private int dush;	// The time of dush, relative of time of dot
        private int letter_pause;	// The time of pause beatween two letters, relative of time of dot
        private int space_pause;	// The time of pause beatween two words, relative of time of dot

        /// <summary>
        /// CreateSound reads its CW_code list; a null letter or an empty list makes Start fail.
        /// </summary>
        public Letter TX_letter;

        /// <summary>
        /// Set from WaveOutProc when a buffer finishes; while it is null, the callback leaves
        /// is_work unchanged.
        /// </summary>
        public System.Threading.AutoResetEvent SoundEvent;

        /// <summary>
        /// True from Start's write until the done callback, Stop, Close or a failed Start clears
        /// it; it is written from the driver thread as well as from the caller's.
        /// </summary>
        public bool is_work;

        public WaveFronts front;

        /// <summary>
        /// Handle filled by waveOutOpen and used by every later waveOut call, so Open must succeed
        /// first.
        /// </summary>
        private IntPtr OutDevice;

        private byte[] sound_buffer;    // The sound buffer, filed with amplitudes
        private WAVEHDR[] pwh;          // The Header for packett of amplitudes, in an array to pin it in place
        private GCHandle m_HeaderHandle;
        private GCHandle m_HeaderDataHandle;
        /// <summary>
        /// Kept in a field so the delegate passed to waveOutOpen stays reachable while the driver
        /// may still call it.
        /// </summary>
        private WaveDelegate WaveDoneProc;
        #endregion

        #region API functions setting
        [DllImport("winmm.dll")]
        public static extern uint waveOutGetNumDevs();

        [DllImport("winmm.dll", CharSet = CharSet.Auto, SetLastError = true)]
        public static extern uint waveOutGetDevCaps(Int32 hwo,
               ref WAVEOUTCAPS pwoc,
               Int32 cbwoc
               );

        [DllImport("winmm.dll")]
        public static extern int waveOutPrepareHeader(IntPtr hWaveOut, ref WAVEHDR lpWaveOutHdr, int uSize);

        [DllImport("winmm.dll")]
        public static extern int waveOutUnprepareHeader(IntPtr hWaveOut, ref WAVEHDR lpWaveOutHdr, int uSize);

        [DllImport("winmm.dll")]
        public static extern int waveOutWrite(IntPtr hWaveOut, ref WAVEHDR lpWaveOutHdr, int uSize);

        [DllImport("winmm.dll")]
        public static extern int waveOutOpen(out IntPtr hWaveOut, int uDeviceID, WAVEFORMAT lpFormat, WaveDelegate dwCallback, int dwInstance, int dwFlags);

        [DllImport("winmm.dll")]
        public static extern int waveOutReset(IntPtr hWaveOut);

        [DllImport("winmm.dll")]
        public static extern int waveOutClose(IntPtr hWaveOut);

        [DllImport("winmm.dll")]
        public static extern int waveOutPause(IntPtr hWaveOut);

        [DllImport("winmm.dll")]
        public static extern int waveOutRestart(IntPtr hWaveOut);

        [DllImport("winmm.dll")]
        public static extern int waveOutGetPosition(IntPtr hWaveOut, out int lpInfo, int uSize);

        [DllImport("winmm.dll")]
        public static extern int waveOutSetVolume(IntPtr hWaveOut, int dwVolume);

        [DllImport("winmm.dll")]
        public static extern int waveOutGetVolume(IntPtr hWaveOut, out int dwVolume);
        #endregion

        #region Propertis
        /// <summary>
        /// Milliseconds per dot, which works out to 1200 divided by Velocity: 20 WpM gives 120 / 2
        /// = 60, and 40 WpM gives 30.
        /// </summary>
        public int dot { get; private set; }	// The time of dot, calculating

        public int Amplitude
        {
            get
            {
                return amplitude;
            }
            set
            {
                // Out-of-range values reset to 126 instead of clamping, so -5 and 200 both give
                // 126; a maximum of 126 keeps cos*amplitude+127 within 1..253, inside a byte.
                if ((value < 0) | (value > 126)) amplitude = 126;
                else amplitude = value;
            }
        }

        public double Friquency
        {
            get
            {
                return friquency;
            }
            set
            {
                // Values outside 300..1500 Hz fall back to 750, so 2000 becomes 750.
                if ((value < 300) | (value > 1500)) friquency = 750;
                else friquency = value;
            }
        }

        public int Velocity
        {
            get
            {
                return velocity;
            }
            set
            {
                // Outside 10..40 WpM the speed falls back to 20; dot is recomputed on every set so
                // that Sound and CreateSound use the new speed.
                if ((value < 10) | (value > 40)) velocity = 20;
                else velocity = value;
                this.dot = (int)(120 / ((double)velocity / 10));
            }
        }
        public int Dush
        {
            get
            {
                return dush;
            }
            set
            {
                // Values outside 2..4 fall back to 3.
                if ((value < 2) | (value > 4)) dush = 3;
                else dush = value;
            }
        }
        public int Letter_Pause
        {
            get
            {
                return letter_pause;
            }
            set
            {
                // Values outside 2..6 fall back to 3.
                if ((value < 2) | (value > 6)) letter_pause = 3;
                else letter_pause = value;
            }
        }
        public int Space_Pause
        {
            get
            {
                return space_pause;
            }
            set
            {
                // Values outside 2..8 fall back to 6.
                if ((value < 2) | (value > 8)) space_pause = 6;
                else space_pause = value;
            }
        }

        /// <summary>
        /// The index in this list is the device id that OpenDevice passes to waveOutOpen; the list
        /// is null when there are no output devices.
        /// </summary>
        public List<WAVEOUTCAPS> List_of_devices { get; private set; }
        #endregion

        /// <summary>
        /// Constructor of class MM_Generator.
        /// </summary>
        public MM_Generator()
        {
            // Created once, so waveOutOpen always receives the same callback object that the field
            // keeps alive.
            WaveDoneProc = new WaveDelegate(WaveOutProc);
            // Four seconds of one-byte samples, 176400 bytes; CreateSound truncates any letter
            // longer than this.
            sound_buffer = new byte[4 * SPS];
            pwh = new WAVEHDR[1];
            List_of_devices = GetOutDevices();
            is_work = false;

            // Backing fields are set directly, skipping the property checks, so dot must be
            // computed below with the same formula the Velocity setter uses.
            this.amplitude = 126;
            this.friquency = 750;
            this.velocity = 20;
            this.dush = 3;

            this.dot = (int)(120 / ((double)velocity / 10));	// Calculate the dot
            this.letter_pause = 3;
            this.space_pause = 6;
            this.front = WaveFronts.Sin;
        }

        private void Sound(int duration, ref int place, int max)
        {
            // Each millisecond becomes 44 samples, so a 3-dot dash at dot 60 ends 7920 bytes after
            // place.
            int border = (duration * 44) + place;
            int start_pos = place;
            // Phase step per sample, about 0.1069 rad at 750 Hz; the phase comes from the absolute
            // place, so consecutive tones in one buffer continue the same cosine.
            double arg = friquency * 2 * 3.1416 / SPS;
            // Scales the Sin ramp so that dot/2*44 samples span half a sine period: at dot 60 that
            // is 1320 samples, and the ramp peaks after 660.
            double args = 3.1416 / ((dot / 2) * 44);
            // Stops at border or at the buffer end max, whichever comes first, and leaves place at
            // the first unwritten byte for the next element.
            for (; ((place < border) & (place < max)); place++)
            {
                if (front == WaveFronts.Square)
                    sound_buffer[place] = CountSample((place) * arg);
                else if (front == WaveFronts.Triangle)
                    sound_buffer[place] = CountSample((place) * arg, start_pos, place, border);
                else
                    sound_buffer[place] = CountSample((place) * arg, start_pos, place, border, args);
            }
        }

        private void Pause(int duration, ref int place, int max)
        {
            for (int border = (duration * 44) + place; ((place < border) & (place < max)); place++)
            {
                // 126 is the silence level, the same center that the flat middle of each shaped
                // tone uses.
                sound_buffer[place] = 126;
            }
        }

        private byte CountSample(double x)
        {
            // Full-amplitude cosine around 127 with no envelope; at amplitude 126 the bytes span
            // 1..253.
            return (byte)((Math.Cos(x) * amplitude) + 127);
        }

        private byte CountSample(double x, int start_pos, int place, int border)
        {
            // Each ramp lasts a third of a dot: at dot 60 that is 880 samples, so a one-dot tone
            // of 2640 samples has 880 rising, 880 flat and 880 falling.
            int counter = ((dot * 44) / 3);
            double arg = (double)amplitude / counter;
            if ((place - start_pos) <= counter)
            {
                // Linear rise: 440 samples in, at dot 60, gives amplitude/2.
                arg *= (place - start_pos);
            }
            else if ((border - place) <= counter)
            {
                // Mirror image of the rise, measured back from border.
                arg *= (border - place);
            }
            else return (byte)((Math.Cos(x) * amplitude) + 126);
            return (byte)((Math.Cos(x) * arg) + 127);
        }

        private byte CountSample(double x, int start_pos, int place, int border, double args)
        {
            // Each ramp lasts a quarter of a dot, 660 samples at dot 60, which together with args
            // reaches sin(pi/2) = 1 exactly at the end of the ramp.
            int counter = ((dot * 44) / 4);
            double arg = 0;
            if ((place - start_pos) <= counter)
            {
                arg = (Math.Sin((place - start_pos) * args)) * amplitude;
            }
            else if ((place + counter) >= border)
            {
                // The falling ramp uses the distance to border, so the tone fades toward zero as
                // it reaches its end.
                arg = (Math.Sin((border - place) * args)) * amplitude;
            }
            else return (byte)((Math.Cos(x) * amplitude) + 126);
            // Ramp samples are centered at 126, like the flat part and Pause, so the level stays
            // continuous at element borders.
            return (byte)((Math.Cos(x) * arg) + 126);
        }

        /// <summary>
        /// Open the acoustic device
        /// </summary>
        /// <param name="device">The number of device, which was open</param>
        private bool OpenDevice(int device)
        {
            is_work = false;
            try
            {
                // Rejects a missing device list or an index outside it before any native call.
                if ((List_of_devices == null) || (device < 0) || (device >= List_of_devices.Count))
                {
                    MessageBox.Show("Неправильно задано устройство воспроизведения!", "CW-перехватчик");
                    return false;
                }
                // Prepare the description of device
                WAVEFORMAT waveFormats = new WAVEFORMAT(SPS, 8, 1);
                // Try tu open device
                int code_of_mistake = waveOutOpen(out OutDevice, device, waveFormats, WaveDoneProc, 0, CALLBACK_FUNCTION);
                // A non-zero result means no device was opened; the message box names the device
                // taken from List_of_devices.
                if (code_of_mistake != MMSYSERR_NOERROR)
                {
                    MessageBox.Show("Невозможно открыть устройство воспроизведения \"" + List_of_devices[device].szPname + "\"!", "CW-перехватчик");
                    return false;
                }
            }
            catch
            {
                // Any exception, from the message box or from the native call, becomes a false
                // result.
                return false;
            }
            return true;
        }

        private bool PrepareSignal(int buf_length)
        {
            // CreateSound returns 0 for a missing or empty letter, so Start fails here without
            // touching the device.
            if (buf_length <= 0) return false;
            // Frees the previous letter's header and handles before the same header and buffer are
            // pinned again.
            ReleaseSignal();
            // Both are pinned so that the addresses handed to the driver stay fixed while it reads
            // them.
            m_HeaderHandle = GCHandle.Alloc(pwh, GCHandleType.Pinned);
            m_HeaderDataHandle = GCHandle.Alloc(sound_buffer, GCHandleType.Pinned);
            // добавляем экземпляр объекта в дескриптор
            // потому что после того как приемный колбек будет вызван
            // экземпляр будет доступен из другого потока


            pwh[0].dwUser = (IntPtr)GCHandle.Alloc(this);
            // lpData points at the first byte of the pinned sound_buffer.
            pwh[0].lpData = m_HeaderDataHandle.AddrOfPinnedObject();
            // Lengths above the 176400-byte buffer are capped to its size.
            if ((buf_length <= 0) | (buf_length > (4 * SPS))) pwh[0].dwBufferLength = 4 * SPS;
            else pwh[0].dwBufferLength = buf_length;
            pwh[0].dwLoops = 1;
            pwh[0].dwFlags = 0;
            // A header must be prepared before waveOutWrite accepts it; the size passed is the
            // marshalled size of WAVEHDR.
            int code_of_mistake = waveOutPrepareHeader(OutDevice, ref pwh[0], Marshal.SizeOf(pwh[0]));	// Prepare the header for packett

            if (code_of_mistake != MMSYSERR_NOERROR)
            {
                return false;
            }
            pwh[0].dwFlags = WHDR_PREPARED;
            return true;
        }

        /// <summary>
        /// Unprepares the last letter's header and frees the three handles PrepareSignal took for it,
        /// once the driver is done with it.
        /// </summary>
        private void ReleaseSignal()
        {
            // Nothing is pinned before the first PrepareSignal, and Free leaves IsAllocated false,
            // so a second call returns here.
            if (!m_HeaderHandle.IsAllocated) return;
            // The header is unprepared before its memory is unpinned, so the driver no longer
            // refers to memory that may then move.
            waveOutUnprepareHeader(OutDevice, ref pwh[0], Marshal.SizeOf(pwh[0]));
            ((GCHandle)pwh[0].dwUser).Free();
            m_HeaderDataHandle.Free();
            m_HeaderHandle.Free();
        }

        private int CreateSound()
        {
            // End of sound_buffer; elements past it are dropped.
            int max = 4 * SPS;	// shall store the maximal value of position
            int place = 0;

            if ((TX_letter == null) || (TX_letter.CW_code.Count <= 0)) return 0;
            // Each element's Duration counts dots, so durations 1, 1 and 3 at dot 60 fill 2640 +
            // 2640 + 7920 = 13200 bytes.
            for (int i = 0; ((place < max) & (i < TX_letter.CW_code.Count)); i++)
            {
                if (TX_letter.CW_code[i].Sound)
                {
                    Sound((dot * TX_letter.CW_code[i].Duration), ref place, max);
                }
                else
                {
                    Pause((dot * TX_letter.CW_code[i].Duration), ref place, max);
                }
            }
            // Number of bytes written, which PrepareSignal uses as dwBufferLength.
            return place;
        }

        /// <summary>
        /// Runs on a driver thread, not on the caller's.
        /// </summary>
        private void WaveOutProc(IntPtr hdrvr, int uMsg, int dwUser, ref WAVEHDR wavhdr, int dwParam2)
        {
            if (uMsg == MM_WOM_DONE)
            {
                try
                {
                    if (SoundEvent == null) return;

                    // is_work is cleared before signalling, so a thread woken by SoundEvent sees
                    // the finished state.
                    is_work = false;
                    SoundEvent.Set();
                }
                catch { }
            }
        }

        /// <summary>
        /// Get the accoustic output devices
        /// </summary>
        /// <returns>List of the accoustic devices</returns>
        public List<WAVEOUTCAPS> GetOutDevices()
        {
            // Devices are numbered from 0 to numDevs-1, in the same order as List_of_devices.
            uint numDevs = waveOutGetNumDevs();

            if (numDevs != 0)
            {
                List<WAVEOUTCAPS> lst = new List<WAVEOUTCAPS>();

                for (int i = 0; i < numDevs; i++)
                {
                    WAVEOUTCAPS wuc = new WAVEOUTCAPS();
                    waveOutGetDevCaps(i, ref wuc, Marshal.SizeOf(typeof(WAVEOUTCAPS)));
                    lst.Add(wuc);
                }
                return lst;
            }
            // With no devices the result is null, not an empty list; OpenDevice tests for this.
            return null;
        }

        /// <summary>
        /// Open device to play the sound
        /// </summary>
        /// <param name="device">The number of device, which was open</param>
        public bool Open(int device)
        {
            // Thin public wrapper; the outcome is the same as OpenDevice, including the message
            // boxes.
            return OpenDevice(device);
        }

        /// <summary>
        /// Close device which was open
        /// </summary>
        public bool Close()
        {
            // Cleared first, so is_work stays false even when a later call fails.
            is_work = false;
            try
            {
                // Reset stops playback and returns the queued buffer as done before the header is
                // unprepared below.
                int code_of_mistake = waveOutReset(OutDevice);
                if (code_of_mistake != MMSYSERR_NOERROR)
                {
                    return false;
                }
                ReleaseSignal();
                code_of_mistake = waveOutClose(OutDevice);
                if (code_of_mistake != MMSYSERR_NOERROR)
                {
                    return false;
                }
            }
            catch
            {
                return false;
            }
            return true;
        }

        /// <summary>
        /// Start chanel to play sound
        /// </summary>
        public bool Start()
        {
            try
            {
                // Renders TX_letter, then pins and prepares it; an empty letter or a failed
                // preparation returns false before any playback.
                if (!PrepareSignal(CreateSound())) return false;
                // Set before the write so that the done callback, which clears it, always runs
                // after it is set.
                is_work = true;
                // Drops whatever the device still has queued before the new buffer is written.
                int code_of_mistake = waveOutReset(OutDevice);
                if (code_of_mistake != MMSYSERR_NOERROR)
                {
                    is_work = false;
                    return false;
                }
                // Queues the single header; completion arrives later as MM_WOM_DONE in
                // WaveOutProc.
                code_of_mistake = waveOutWrite(OutDevice, ref pwh[0], Marshal.SizeOf(pwh[0]));
                if (code_of_mistake != MMSYSERR_NOERROR)
                {
                    is_work = false;
                    return false;
                }
            }
            catch
            {
                is_work = false;
                return false;
            }
            return true;
        }

        /// <summary>
        /// Stop the play of sound
        /// </summary>
        public bool Stop()
        {
            try
            {
                // waveOutReset halts playback and returns the queued buffer as done, which reaches
                // WaveOutProc and sets SoundEvent; the header stays prepared until the next
                // PrepareSignal or Close.
                int code_of_mistake = waveOutReset(OutDevice);
                if (code_of_mistake != MMSYSERR_NOERROR)
                {
                    is_work = false;
                    return false;
                }
            }
            catch
            {
                return false;
            }
            finally
            {
                // Runs on every path, so is_work is false after any Stop.
                is_work = false;
            }
            return true;
        }
    }
}
