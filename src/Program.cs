/*
 * Parses the command line into a Settings record and hands it to Randomizer, turning the outcome
 * into an exit code: 0 on success, 1 when the run throws, and 2 with the usage text when the
 * arguments don't parse. Parsing starts from the positional input path and seed. It then applies
 * the options in the order given, each as a `with` copy of the record, so a repeated option keeps
 * its last value and an option not given keeps the Settings default.
 */
namespace DescentRandomizer
{
    public static class Program
    {
        /// <summary>
        /// Printed to standard error whenever ParseArguments returns null, so it should list the
        /// same option names that the switch below accepts.
        /// </summary>
        private const string usage = """
            Usage: dotnet run --project src -- INPUT SEED [options]
              INPUT                  a Descent 1 level (.rdl) or a HOG archive (.hog)
              SEED                   an integer; the same seed gives the same output
            Options:
              --doorMode MODE        None, Increase, All or Unlock
              --lockDoors            lock some doors that the level can be finished without
              --randomizeObjects     change the kinds of powerups and robots
              --randomDrops          change what robots drop
              --spawnMode MODE       None, Remove, AddBasic, AddFromLevel or AddFromAny
              --addMode MODE         Powerup, Robot or Powerup,Robot
              --freeInvuln BOOL      true or false: an invulnerability at the player start
              --saveFile PATH        where the new level or archive goes
              --tryLevel7Hack        open the locked exit door of "Mercury core"
              --debug                paint each room and mark the critical doors
            """;

        public static int Main(string[] args)
        {
            Settings settings = ParseArguments(args);
            if (settings == null)
            {
                Console.Error.WriteLine(usage);
                // A bad command line exits with 2, apart from a failed run, which exits with 1.
                return 2;
            }
            try
            {
                new Randomizer(settings).Run();
            }
            catch (Exception e)
            {
                // Levels from an archive run on tasks, whose errors come wrapped.
                Console.Error.WriteLine(e.GetBaseException().Message);
                return 1;
            }
            return 0;
        }

        /// <summary>
        /// Reads the input file and the seed, then one option per other Settings parameter; an option
        /// not given keeps the Settings default. Returns null when an argument is missing or bad.
        /// </summary>
        internal static Settings ParseArguments(string[] args)
        {
            // INPUT and SEED are both required and must come first. int.TryParse takes a sign, so
            // a seed of -5 is accepted, while "12a" or a number past int range gives null.
            if (args.Length < 2 || !int.TryParse(args[1], out int seed))
                return null;
            Settings settings = new(args[0], seed);
            // Options start after the two positional arguments, and each pass consumes one
            // argument, or two for an option that takes a value.
            for (int i = 2; i < args.Length; i++)
            {
                string option = args[i];
                switch (option)
                {
                    case "--lockDoors":
                        // A flag can only turn its setting on; no argument turns one back off.
                        settings = settings with { lockDoors = true };
                        break;
                    case "--randomizeObjects":
                        settings = settings with { randomizeObjects = true };
                        break;
                    case "--randomDrops":
                        settings = settings with { randomDrops = true };
                        break;
                    case "--tryLevel7Hack":
                        settings = settings with { tryLevel7Hack = true };
                        break;
                    case "--debug":
                        settings = settings with { debug = true };
                        break;
                    default:
                        // The other options take a value.
                        if (++i >= args.Length)
                            return null;
                        string value = args[i];
                        // An unknown option falls through to the final else after consuming its
                        // value, so "--foo bar" gives null. So does a known option with a bad
                        // value, such as "--freeInvuln yes" or "--doorMode unlock", since this
                        // Enum.TryParse overload is case-sensitive.
                        if (option == "--doorMode" && TryParseEnum(value, out Settings.DoorRandomizationMode doorMode))
                            settings = settings with { doorMode = doorMode };
                        else if (option == "--spawnMode" && TryParseEnum(value, out Settings.SpawnPointMode spawnMode))
                            settings = settings with { spawnMode = spawnMode };
                        else if (option == "--addMode" && TryParseEnum(value, out Settings.SpawnPointAddMode addMode))
                            settings = settings with { addMode = addMode };
                        else if (option == "--freeInvuln" && bool.TryParse(value, out bool freeInvuln))
                            settings = settings with { freeInvuln = freeInvuln };
                        else if (option == "--saveFile")
                            settings = settings with { saveFile = value };
                        else
                            return null;
                        break;
                }
            }
            return settings;
        }

        /// <summary>
        /// Takes names only, so that a number can't make a mode that the enum doesn't hold.
        /// </summary>
        private static bool TryParseEnum<T>(string text, out T value) where T : struct, Enum
        {
            // Enum.TryParse alone would turn "2" into a mode even if no member had that value; the
            // digit check then rejects it. Comma-separated names still parse, with their values
            // ORed together, which is how "Powerup,Robot" gives a combined add mode.
            return Enum.TryParse(text, out value) && !text.Any(char.IsDigit);
        }
    }
}
