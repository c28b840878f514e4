/*
 * Checks Letter, MM_Generator and Program end to end. Each test instance points WAVEOUT_FILE at a
 * fresh temporary file that receives what is played, and the assertions read the samples back from
 * it, one byte each. Letters are compared by their elements, settings by their values after
 * fallback, and playback by sample counts and the values of chosen samples.
 */
using System;
using System.IO;
using System.Linq;
using System.Threading;
using Xunit;

namespace CW_hook.Tests
{
    /// <summary>
    /// Runs through the winmm stand-in, which writes what it plays into the WAV file WAVEOUT_FILE.
    /// </summary>
    public class MM_GeneratorTests : IDisposable
    {
        private readonly string wav = Path.GetTempFileName();

        public MM_GeneratorTests()
        {
            // xUnit makes a new instance for each test, so each test writes to its own file, which
            // Dispose removes again.
            Environment.SetEnvironmentVariable("WAVEOUT_FILE", wav);
        }

        public void Dispose()
        {
            File.Delete(wav);
        }

        /// <summary>
        /// Plays one character on device 0 and returns the samples written.
        /// </summary>
        private byte[] Play(MM_Generator generator, char symbol)
        {
            generator.SoundEvent = new AutoResetEvent(false);
            Assert.True(generator.Open(0));
            generator.TX_letter = new Letter(symbol, generator);
            Assert.True(generator.Start());
            Assert.True(generator.SoundEvent.WaitOne(5000));
            Assert.True(generator.Close());
            // The first 44 bytes are the WAV header, and the rest are the samples.
            return File.ReadAllBytes(wav).Skip(44).ToArray();
        }

        private static string[] Elements(Letter letter)
        {
            // Each element becomes T for a tone or S for a silence, followed by its duration in
            // dots; a dot, for example, is T1.
            return letter.CW_code.Select(e => (e.Sound ? "T" : "S") + e.Duration).ToArray();
        }

        [Fact]
        public void Open_takes_a_listed_device_and_refuses_a_number_past_the_list()
        {
            MM_Generator generator = new MM_Generator();
            // The list holds exactly one device, so index 1 is past its end and Open refuses it.
            Assert.Single(generator.List_of_devices);
            Assert.False(generator.Open(1));
            Assert.True(generator.Open(0));
            Assert.True(generator.Close());
        }

        [Fact]
        public void Program_plays_standard_input_with_the_given_settings()
        {
            Console.SetIn(new StringReader("Et#\n"));
            // With Velocity=40 a dot is 30 ms, so the file less its header is 11 dots × 30 × 44 =
            // 14520 bytes.
            Assert.Equal(0, Program.Main(new[] { "0", "Velocity=40", "Dush=4" }));
            // E: dot and letter pause; t: dash of 4 and letter pause; # has no code. A dot is 30 ms of 44 samples.
            Assert.Equal((1 + 3 + 4 + 3) * 30 * 44, new FileInfo(wav).Length - 44);
        }

        [Fact]
        public void Program_exits_with_1_when_the_device_is_refused()
        {
            // Index 1 makes Open fail, so Main returns before it reads any input.
            Assert.Equal(1, Program.Main(new[] { "1" }));
        }

        [Fact]
        public void Letter_is_made_with_the_generators_dash_and_pauses()
        {
            MM_Generator generator = new MM_Generator { Dush = 4, Letter_Pause = 5, Space_Pause = 7 };
            // 'a' is .-, so it gives a dot, a one-dot gap, a dash of Dush 4 and then Letter_Pause
            // 5; '0' is five dashes joined by gaps.
            Assert.Equal(new[] { "T1", "S1", "T4", "S5" }, Elements(new Letter('a', generator)));
            Assert.Equal(new[] { "T4", "S1", "T4", "S1", "T4", "S1", "T4", "S1", "T4", "S5" }, Elements(new Letter('0', generator)));
            Assert.Equal(new[] { "S7" }, Elements(new Letter(' ', generator)));
            generator.TX_letter = new Letter('?', generator);
            Assert.Empty(generator.TX_letter.CW_code);
            // Start returns false for a letter with no elements, which is what lets Program skip
            // the wait on such characters.
            Assert.False(generator.Start());
        }

        [Fact]
        public void Setters_fall_back_on_values_out_of_range()
        {
            // Each value here is out of range and is replaced, for example Amplitude 127 becomes
            // 126 and Friquency 1501 becomes 750.
            MM_Generator generator = new MM_Generator { Amplitude = 127, Friquency = 1501, Dush = 1, Letter_Pause = 7, Space_Pause = 9 };
            Assert.Equal(126, generator.Amplitude);
            Assert.Equal(750, generator.Friquency);
            Assert.Equal(3, generator.Dush);
            Assert.Equal(3, generator.Letter_Pause);
            Assert.Equal(6, generator.Space_Pause);
            generator.Velocity = 40;
            Assert.Equal(30, generator.dot);
            // Velocity 9 is refused and set to 20, and dot follows it to 60 ms, twice the 30 ms it
            // has at 40.
            generator.Velocity = 9;
            Assert.Equal(20, generator.Velocity);
            Assert.Equal(60, generator.dot);
        }

        [Fact]
        public void Start_sets_is_work_until_WOM_DONE_or_Stop()
        {
            MM_Generator generator = new MM_Generator();
            Assert.True(generator.Open(0));
            generator.TX_letter = new Letter('e', generator);
            // With no SoundEvent the callback leaves is_work set.
            Assert.True(generator.Start());
            Assert.True(generator.is_work);
            // Stop clears the is_work flag that the callback left set.
            Assert.True(generator.Stop());
            Assert.False(generator.is_work);
            generator.SoundEvent = new AutoResetEvent(false);
            Assert.True(generator.Start());
            Assert.True(generator.SoundEvent.WaitOne(5000));
            Assert.False(generator.is_work);
            Assert.True(generator.Close());
            // Once closed, no handle of the letters sent keeps a generator alive. It is sent on a thread
            // of its own, so that no stack still holds it.
            WeakReference closed = null;
            Thread sending = new Thread(() =>
            {
                MM_Generator sent = new MM_Generator { SoundEvent = new AutoResetEvent(false) };
                sent.Open(0);
                sent.TX_letter = new Letter('e', sent);
                // The same letter is sent twice to check that repeated Starts leave nothing
                // holding the generator; the loop ends early if Start fails.
                for (int letters = 0; (letters < 2) && sent.Start(); letters++) sent.SoundEvent.WaitOne(5000);
                sent.Close();
                closed = new WeakReference(sent);
            });
            sending.Start();
            sending.Join();
            // A handle still held from Open or Start would keep sent reachable through this
            // collection and fail the assertion.
            GC.Collect();
            Assert.False(closed.IsAlive);
        }

        [Fact]
        public void Square_front_starts_at_full_amplitude_and_Sin_rises_from_quiet()
        {
            // Square starts the tone at full amplitude, so the first sample is the centre 127 plus
            // the amplitude 126, which is 253.
            Assert.Equal(127 + 126, Play(new MM_Generator { front = WaveFronts.Square }, 'e')[0]);
            Assert.Equal(126, Play(new MM_Generator { front = WaveFronts.Sin }, 'e')[0]);
        }

        [Fact]
        public void Triangle_front_rises_linearly_unlike_Sin()
        {
            // At 441 Hz a period is 100 samples, so samples 200 and 400 fall on the cosine's peaks.
            // At 20 WpM the linear edge is 880 samples long.
            byte[] triangle = Play(new MM_Generator { front = WaveFronts.Triangle, Friquency = 441 }, 'e');
            byte[] sin = Play(new MM_Generator { front = WaveFronts.Sin, Friquency = 441 }, 'e');
            // In integer arithmetic 126*200/880 is 28, giving 155, and 126*400/880 is 57, giving
            // 184, while the Sin edge has already reached 183 by sample 200.
            Assert.Equal(127 + (126 * 200 / 880), triangle[200]);
            Assert.Equal(127 + (126 * 400 / 880), triangle[400]);
            Assert.Equal(126 + 57, sin[200]);
        }
    }
}
