using System.Collections.Generic;

namespace CW_hook
{
    /// <summary>
    /// One element of a letter: a tone or a silence, its duration counted in dots.
    /// </summary>
    internal class CW_element
    {
        public bool Sound;
        public int Duration;

        public CW_element(bool sound, int duration)
        {
            Sound = sound;
            Duration = duration;
        }
    }

    /// <summary>
    /// The Morse code of one character, made with the dash and pauses of the generator.
    /// </summary>
    internal class Letter
    {
        // International Morse code of A..Z, then of 0..9.
        private const string Alphabet = "ABCDEFGHIJKLMNOPQRSTUVWXYZ0123456789";
        private static readonly string[] Codes =
        {
            ".-", "-...", "-.-.", "-..", ".", "..-.", "--.", "....", "..", ".---", "-.-", ".-..", "--",
            "-.", "---", ".--.", "--.-", ".-.", "...", "-", "..-", "...-", ".--", "-..-", "-.--", "--..",
            "-----", ".----", "..---", "...--", "....-", ".....", "-....", "--...", "---..", "----."
        };

        public List<CW_element> CW_code { get; private set; }

        /// <summary>
        /// A space is one pause of Space_Pause; a character with no code gives no elements.
        /// </summary>
        public Letter(char symbol, MM_Generator generator)
        {
            CW_code = new List<CW_element>();
            if (symbol == ' ')
            {
                CW_code.Add(new CW_element(false, generator.Space_Pause));
                return;
            }
            int index = Alphabet.IndexOf(char.ToUpperInvariant(symbol));
            if (index < 0) return;
            foreach (char mark in Codes[index])
            {
                if (CW_code.Count > 0) CW_code.Add(new CW_element(false, 1));
                CW_code.Add(new CW_element(true, (mark == '.') ? 1 : generator.Dush));
            }
            CW_code.Add(new CW_element(false, generator.Letter_Pause));
        }
    }
}
