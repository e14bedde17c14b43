using System;

namespace FinalDays.Client
{
    /// <summary>
    /// The options the game was started with:
    ///   +connect &lt;address&gt;   join a server (Steam passes this when a friend's game is joined)
    ///   -host                 open the Host Game screen straight away
    ///   -name &lt;player name&gt;  play under this name
    ///   -exitaftergame        leaving the game exits the program
    ///   -dev                  developer mode
    ///   -exhibit              exhibit mode
    /// </summary>
    static class CommandLineOptions
    {
        public static bool WasStartedViaCommandLine => IsHosting || !string.IsNullOrEmpty(JoinAddress);
        public static string PlayerName { get; private set; }
        public static bool IsHosting { get; private set; }
        public static string JoinAddress { get; private set; }
        public static bool WillExitAfterGame { get; private set; }
        public static bool IsDevMode { get; private set; }
        public static bool IsExhibitMode { get; private set; }

        public static void Parse(string[] args)
        {
            for (int i = 0; i < args.Length; i++)
            {
                string arg = args[i].Trim();
                string value = i + 1 < args.Length ? args[i + 1] : null;

                if (arg.Equals("+connect", StringComparison.OrdinalIgnoreCase) || arg.Equals("-connect", StringComparison.OrdinalIgnoreCase))
                {
                    JoinAddress = value;
                    i++;
                }
                else if (arg.Equals("-name", StringComparison.OrdinalIgnoreCase))
                {
                    PlayerName = value;
                    i++;
                }
                else if (arg.Equals("-host", StringComparison.OrdinalIgnoreCase))
                {
                    IsHosting = true;
                }
                else if (arg.Equals("-exitaftergame", StringComparison.OrdinalIgnoreCase))
                {
                    WillExitAfterGame = true;
                }
                else if (arg.Equals("-dev", StringComparison.OrdinalIgnoreCase))
                {
                    IsDevMode = true;
                }
                else if (arg.Equals("-exhibit", StringComparison.OrdinalIgnoreCase))
                {
                    IsExhibitMode = true;
                }
            }
        }
    }
}
