/*
 * Drives the generator from the command line: it prints each output device with its index, applies
 * Name=value settings and a device index from the arguments, and opens that device. It then turns
 * every character read from standard input into a Letter and plays it, waiting on SoundEvent until
 * each one ends before building the next.
 */
using System;
using System.Globalization;
using System.Threading;

namespace CW_hook
{
    internal static class Program
    {
        /// <summary>
        /// CW_hook.exe [device] [Name=value ...]: lists the output devices, opens one and sends
        /// standard input as Morse, letter by letter.
        /// </summary>
        public static int Main(string[] args)
        {
            MM_Generator generator = new MM_Generator();
            // When List_of_devices is null, nothing is printed and the loop ends at once.
            for (int i = 0; (generator.List_of_devices != null) && (i < generator.List_of_devices.Count); i++)
            {
                Console.WriteLine("{0}: {1}", i, generator.List_of_devices[i].szPname);
            }
            int device = 0;
            foreach (string arg in args)
            {
                string[] pair = arg.Split('=');
                switch (pair[0])
                {
                    case "Amplitude": generator.Amplitude = int.Parse(pair[1]); break;
                    case "Friquency": generator.Friquency = double.Parse(pair[1], CultureInfo.InvariantCulture); break;
                    case "Velocity": generator.Velocity = int.Parse(pair[1]); break;
                    case "Dush": generator.Dush = int.Parse(pair[1]); break;
                    case "Letter_Pause": generator.Letter_Pause = int.Parse(pair[1]); break;
                    case "Space_Pause": generator.Space_Pause = int.Parse(pair[1]); break;
                    case "front": generator.front = (WaveFronts)Enum.Parse(typeof(WaveFronts), pair[1]); break;
                    // Any argument whose text before '=' is not a setting name is read whole as
                    // the device index, and a later one replaces an earlier.
                    default: device = int.Parse(arg); break;
                }
            }
            // The event is set before any letter starts, so the wait below has an event to be
            // signalled on.
            generator.SoundEvent = new AutoResetEvent(false);
            if (!generator.Open(device)) return 1;
            Console.CancelKeyPress += (sender, e) =>
            {
                generator.Stop();
                generator.Close();
            };
            string line;
            while ((line = Console.ReadLine()) != null)
            {
                foreach (char symbol in line)
                {
                    generator.TX_letter = new Letter(symbol, generator);
                    // Start returns false for a letter with no elements, such as a character with
                    // no code, so no wait is made that nothing would end.
                    if (generator.Start()) generator.SoundEvent.WaitOne();
                }
            }
            generator.Close();
            return 0;
        }
    }
}
