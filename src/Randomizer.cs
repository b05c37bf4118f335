/*
 * Randomizes Descent levels, taking either one standalone level file or a HOG archive, and writes
 * the result to the save path with a mission file beside it. Run sets the shared fields
 * singleLevel, isD2, msn and hasMSN, and RunLogic and WriteMSN read them afterwards, so WriteMSN
 * only works after Run has set them. For a HOG, every lump is copied into a new archive and each
 * level lump is parsed. Each parsed level is then randomized in its own task, and the rewritten
 * data replaces that lump by its original index. Log is static and locks, so the parallel tasks
 * can append to one file.
 */
using LibDescent.Data;
using MoreStructures;
using System.Collections.Concurrent;

namespace DescentRandomizer
{
    public class Randomizer
    {
        /// <summary>
        /// Relative path, so the log lands in the process's working directory.
        /// </summary>
        private static string logPath = "./randomizer.log";
        /// <summary>
        /// Serializes appends when several level tasks log at the same time.
        /// </summary>
        private static object asyncLock = new();
        public static void Log(params string[] contents)
        {
            lock (asyncLock)
                File.AppendAllLines(logPath, contents);
        }

        private Settings settings;
        private bool singleLevel;
        private bool hasMSN;
        private bool isD2;
        private string msn = "";

        public Randomizer(Settings settings)
        {
            this.settings = settings;
        }

        public void Run()
        {
            // Overwrites any earlier log so each run starts a fresh file with a timestamp.
            File.WriteAllLines(logPath, [DateTime.Now.ToString()]);
            Log($"Random seed {settings.seed}");

            if (settings.input.EndsWith(".rl2"))
                throw new NotSupportedException("Descent 2 levels not yet supported");

            // An existing output is never overwritten without a backup. The first backup is
            // ".rbak", and later ones take the first free number, so with ".rbak" and ".rbak.1"
            // present the copy goes to ".rbak.2".
            if (File.Exists(settings.saveFile))
            {
                if (!File.Exists(settings.saveFile + ".rbak"))
                    File.Copy(settings.saveFile, settings.saveFile + ".rbak");
                else
                {
                    int num = 1;
                    while (File.Exists(settings.saveFile + $".rbak.{num}"))
                        num++;
                    File.Copy(settings.saveFile, settings.saveFile + $".rbak.{num}");
                }
            }

            // Lowercased only for the extension checks; the original path is still used to open
            // files.
            string lowerInput = settings.input.ToLower();
            if (lowerInput.EndsWith(".rdl") || lowerInput.EndsWith(".rl2"))
                singleLevel = true;
            else if (lowerInput.EndsWith(".hog"))
                singleLevel = false;
            else
                throw new ArgumentException("Input file must be a standalone Descent level or HOG archive");

            // A ".hog" leaves isD2 unset here; it is decided later from the type of the parsed
            // levels.
            if (lowerInput.EndsWith(".rdl"))
                isD2 = false;
            else if (lowerInput.EndsWith(".rl2"))
                isD2 = true;

            // Both slices assume a four-character extension such as ".rdl" or ".hog". The input one
            // keeps the path's case, so that a mission beside it is found on a case-sensitive file
            // system.
            string inputWithoutExtension = settings.input[..^4]; // Delete last 4 characters (the extension)
            string saveFileWithoutExtension = settings.saveFile[..^4]; // Delete last 4 characters (the extension)
            ILevel? level = null;

            if (singleLevel)
            {
                Log("single level");
                if (lowerInput.EndsWith(".rdl"))
                {
                    isD2 = false;
                    msn = inputWithoutExtension + ".msn";
                }
                else
                {
                    isD2 = true;
                    msn = inputWithoutExtension + ".mn2";
                }
                hasMSN = File.Exists(msn);
                // The input stream is closed before randomizing, so RunLogic works on the
                // in-memory level only.
                using (FileStream stream = File.OpenRead(settings.input))
                    level = LevelFactory.CreateFromStream(stream);
                // RunLogic changes the level in place, which is why the same object is then
                // written out.
                RunLogic(level);

                using (FileStream stream = File.Create(settings.saveFile))
                    level.WriteToStream(stream);

                // Called last because it reads msn and hasMSN, which were just set above.
                WriteMSN();
                return;
            }

            Log("hog");
            List<(int index, ILevel level)> levels = new();
            // A fresh archive that receives a copy of every lump, so non-level files pass through
            // unchanged and lump indices match the original.
            HOGFile hogFile = new();
            ILevel? firstLevel = null;
            using (FileStream fs = File.OpenRead(settings.input))
            {
                HOGFile origHogFile = new(fs);
                for (int i = 0; i < origHogFile.NumLumps; i++)
                {
                    HOGLump lump = new(origHogFile.Lumps[i].Name, origHogFile.GetLumpData(i));
                    hogFile.Lumps.Add(lump);
                    // Only lumps whose data is recognized as a level are parsed and queued.
                    if (!HOGLump.IsLevel(lump.Data))
                        continue;
                    using (Stream levelStream = origHogFile.GetLumpAsStream(i))
                        level = LevelFactory.CreateFromStream(levelStream);
                    Log($"{level.LevelName}: read {lump.Data.Length} bytes of data");
                    levels.Add((i, level));
                    // Each level overwrites this, so it ends up as the last level lump read, and
                    // its type decides isD2 for the whole archive.
                    firstLevel = level;
                }
            }
            List<Task> tasks = [];
            ConcurrentBag<(int ind, ILevel level)> finishedLevels = new();
            // With no level lumps firstLevel stays null and falls through to the
            // InvalidDataException.
            if (firstLevel is D1Level)
                isD2 = false;
            else if (firstLevel is D2Level)
                isD2 = true;
            else if (firstLevel is D2XXLLevel)
                throw new NotImplementedException("D2X-XL levels not supported");
            else
                throw new InvalidDataException("Unknown level type");

            Log($"{levels.Count} lumps to queue");
            foreach ((int ind, var lvl) in levels)
                tasks.Add(new Task(() => { RunLogic(lvl); finishedLevels.Add((ind, lvl)); }));
            tasks.ForEach(task => task.Start());

            // Blocks until every level is randomized; an exception in any task surfaces here
            // wrapped in an AggregateException.
            Task.WaitAll(tasks.ToArray());
            // The bag's order is unspecified, but each entry carries its lump index, so the data
            // lands in the right lump.
            foreach ((int ind, var lvl) in finishedLevels)
            {
                using MemoryStream ms = new();
                lvl.WriteToStream(ms);
                byte[] lumpData = ms.ToArray();
                hogFile.Lumps[ind].Data = lumpData;
                // Size is kept equal to the new data length because the randomized level may
                // serialize to a different byte count.
                hogFile.Lumps[ind].Size = lumpData.Length;
            }

            using (FileStream fs = File.Create(settings.saveFile))
                hogFile.Write(fs);
            
            // The mission extension follows the detected game: ".mn2" for Descent 2, ".msn"
            // otherwise.
            if (isD2)
                msn = inputWithoutExtension + ".mn2";
            else
                msn = inputWithoutExtension + ".msn";

            hasMSN = File.Exists(msn);
            WriteMSN();
            GC.Collect();
        }

        private void WriteMSN()
        {
            // Both slices assume four-character extensions. For example, saveFile "out.hog" with
            // msn "game.msn" gives "out.msn".
            string msnOut = settings.saveFile[..^4] + msn[^4..];
            // An existing mission is copied with its title marked. Without one, a mission is
            // generated so the output still loads.
            if (hasMSN)
            {
                string[] lines = File.ReadAllLines(msn);
                for (int i = 0; i < lines.Length; i++)
                {
                    string line = lines[i].TrimStart();
                    // Only the first line starting with "name" or "zname" is changed, and it is
                    // stored without its leading whitespace. For example, "name = Foo" becomes
                    // "name = -Random- Foo", and "name=Foo" becomes "name=-Random- Foo".
                    if (line.StartsWith("name") || line.StartsWith("zname"))
                    {
                        int equalsIndex = line.IndexOf('=');
                        if (line[equalsIndex + 1] == ' ')
                            line = line.Insert(equalsIndex + 2, "-Random- ");
                        else
                            line = line.Insert(equalsIndex + 1, "-Random- ");
                        lines[i] = line;
                        break;
                    }
                }
                File.WriteAllLines(msnOut, lines);
            }
            else
            {
                if (singleLevel)
                {
                    // The last path component is the level's file name, which the generated
                    // mission refers to.
                    string[] paths = settings.input.Split(Path.DirectorySeparatorChar);
                    string levelName = paths[^1];
                    File.WriteAllText(msnOut,
                        DefaultMission.GenSingleLevelMSN(levelName));
                }
                else
                {
                    // The fixed mission text lists the standard level file names for the detected
                    // game.
                    if (isD2)
                        File.WriteAllText(msnOut,
                        """
                        name = -Random- Descent II: Counterstrike!
                        type = normal
                        num_levels = 24
                        d2leva-1.rl2
                        d2leva-2.rl2
                        d2leva-3.rl2
                        d2leva-4.rl2
                        d2levb-1.rl2
                        d2levb-2.rl2
                        d2levb-3.rl2
                        d2levb-4.rl2
                        d2levc-1.rl2
                        d2levc-2.rl2
                        d2levc-3.rl2
                        d2levc-4.rl2
                        d2levd-1.rl2
                        d2levd-2.rl2
                        d2levd-3.rl2
                        d2levd-4.rl2
                        d2leve-1.rl2
                        d2leve-2.rl2
                        d2leve-3.rl2
                        d2leve-4.rl2
                        d2levf-1.rl2
                        d2levf-2.rl2
                        d2levf-3.rl2
                        d2levf-4.rl2
                        num_secrets = 6
                        d2leva-S.rl2,1
                        d2levb-S.rl2,5
                        d2levc-S.rl2,9
                        d2levd-S.rl2,13
                        d2leve-S.rl2,17
                        d2levf-S.rl2,21
                        ; Auto-generated by Descent Randomizer by Sample Author
                        """);
                    else
                        File.WriteAllText(msnOut,
                        """
                        name = -Random- Descent: First Strike
                        type = normal
                        num_levels = 27
                        level01.rdl
                        level02.rdl
                        level03.rdl
                        level04.rdl
                        level05.rdl
                        level06.rdl
                        level07.rdl
                        level08.rdl
                        level09.rdl
                        level10.rdl
                        level11.rdl
                        level12.rdl
                        level13.rdl
                        level14.rdl
                        level15.rdl
                        level16.rdl
                        level17.rdl
                        level18.rdl
                        level19.rdl
                        level20.rdl
                        level21.rdl
                        level22.rdl
                        level23.rdl
                        level24.rdl
                        level25.rdl
                        level26.rdl
                        level27.rdl
                        num_secrets = 3
                        levels1.rdl,10
                        levels2.rdl,21
                        levels3.rdl,24
                        ; Auto-generated by Descent Randomizer by Sample Author
                        """);
                }
            }
        }

        /// <summary>
        /// Only Descent 1 levels are handled; the level is cast to D1Level and the D1Logic pass is
        /// run on it.
        /// </summary>
        private void RunLogic(ILevel level)
        {
            if (isD2)
                throw new NotSupportedException("Descent 2 levels not yet supported");
            else
            {
                new D1Logic(settings, (D1Level)level).Execute();
            }
        }
    }
}
