// Stand-in for MelonLoader's MelonLogger: writes each line to standard output.
using System;

namespace MelonLoader
{
    public static class MelonLogger
    {
        /// <summary>
        /// Writes no timestamp or mod name, unlike MelonLoader.
        /// </summary>
        public static void Msg(string txt)
        {
            Console.WriteLine(txt);
        }

        public static void Warning(string txt)
        {
            Console.WriteLine("[Warning] " + txt);
        }

        public static void Error(string txt)
        {
            Console.WriteLine("[Error] " + txt);
        }

        public sealed class Instance
        {
            public void Msg(string txt)
            {
                MelonLogger.Msg(txt);
            }
        }
    }
}
