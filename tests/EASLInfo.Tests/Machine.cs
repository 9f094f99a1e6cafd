/*
 * Sets up one user's machine under a fresh temporary root for a single run of the program. The
 * constructor copies the build output into App. Write, and Registry through it, lay down files and
 * the file-backed registry that Mono reads, and these must come before Run. Run starts the program
 * with HOME and MONO_REGISTRY_PATH pointing into Root. It then answers each message box with
 * xdotool keys, waits for the exit and keeps the output, exit code and box count. Run returns the
 * same Machine, so a setup can end with it.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;

namespace EASLInfo.Tests
{
    // A user's machine for one run of EASLInfo.exe under Mono: its registry,
    // its folders and files, and the answers given to its message boxes.
    public class Machine
    {
        /// <summary>
        /// FindRepo walks up from the test's base directory until it finds a folder that contains
        /// src/EASLInfo.
        /// </summary>
        public static readonly string Repo = FindRepo();
        public readonly string Root = Directory.CreateTempSubdirectory("easlinfo-").FullName;
        public string App => Path.Combine(Root, "app");
        public string Outbox => Path.Combine(Root, "outbox");
        public string Output = "";
        /// <summary>
        /// The value stays -1 when the program is killed after the timeout.
        /// </summary>
        public int ExitCode = -1;
        public int Boxes;

        public Machine()
        {
            Directory.CreateDirectory(App);
            // The program must already be built into Debug/net48, because that folder is copied as
            // it is.
            foreach (string file in Directory.GetFiles(Path.Combine(Repo, "src/EASLInfo/bin/Debug/net48")))
                File.Copy(file, Path.Combine(App, Path.GetFileName(file)));
        }

        public string At(string name) => Path.Combine(Root, name);

        public void Write(string name, string text = "x")
        {
            Directory.CreateDirectory(Path.GetDirectoryName(At(name)));
            File.WriteAllText(At(name), text);
        }

        // hive: "CurrentUser" under HOME, "LocalMachine" under MONO_REGISTRY_PATH
        public void Registry(string hive, params (string Name, string Value)[] values)
        {
            // These folders match the HOME and MONO_REGISTRY_PATH that Run sets, so Mono finds the
            // values there.
            string folder = hive == "CurrentUser" ? "home/.mono/registry/CurrentUser" : "registry/LocalMachine";
            Write(folder + "/software/belrerex/ease speakerlab/values.xml", "<values>" + string.Concat(
                values.Select(v => $"<value name=\"{v.Name}\" type=\"string\">{v.Value}</value>")) + "</values>");
        }

        // answers: xdotool keys for each message box in turn
        public Machine Run(bool outbox, params string[] answers)
        {
            Directory.CreateDirectory(Outbox);
            var start = new ProcessStartInfo("mono", Path.Combine(App, "EASLInfo.exe")) { RedirectStandardOutput = true };
            start.Environment["HOME"] = At("home");
            start.Environment["MONO_REGISTRY_PATH"] = At("registry");
            start.Environment["MONO_IOMAP"] = "all";
            start.Environment["PATH"] = Path.Combine(Repo, "stubs/bin") + ":" + start.Environment["PATH"];
            // The variable is removed so that one inherited from the test's own environment cannot
            // give Bare an outbox.
            start.Environment.Remove("MAPI_OUTBOX");
            if (outbox)
                start.Environment["MAPI_OUTBOX"] = Outbox;
            using var program = Process.Start(start);
            // Standard output is read asynchronously while the boxes are answered, so a full pipe
            // cannot stall the program.
            var output = program.StandardOutput.ReadToEndAsync();
            string box = null;
            foreach (string keys in answers)
            {
                // The id of the last box answered is passed in, so the same window is not answered
                // twice.
                box = NextBox(box);
                if (box == null)
                    break;
                Boxes++;
                Thread.Sleep(1000);
                Xdotool("key " + keys);
            }
            // If the program is still running after 30 seconds it is killed, and ExitCode stays
            // -1.
            if (program.WaitForExit(30000))
                ExitCode = program.ExitCode;
            else
                program.Kill();
            // Result waits until the program's output has been read to its end.
            Output = output.Result;
            return this;
        }

        // waits for a "Send E-Mail" box other than the one answered last
        static string NextBox(string last)
        {
            // 150 tries 200 ms apart give a box about 30 seconds to appear. After that null is
            // returned and Run stops answering.
            for (int i = 0; i < 150; i++)
            {
                // When xdotool finds several matching windows, the last id it lists is taken.
                string box = Xdotool("search --name \"Send E-Mail\"").Split('\n', StringSplitOptions.RemoveEmptyEntries).LastOrDefault();
                if (box != null && box != last)
                    return box;
                Thread.Sleep(200);
            }
            return null;
        }

        static string Xdotool(string arguments)
        {
            using var xdotool = Process.Start(new ProcessStartInfo("xdotool", arguments) { RedirectStandardOutput = true });
            string text = xdotool.StandardOutput.ReadToEnd();
            xdotool.WaitForExit();
            return text;
        }

        static string FindRepo()
        {
            string folder = AppContext.BaseDirectory;
            // The loop climbs one parent folder on each pass.
            while (!Directory.Exists(Path.Combine(folder, "src/EASLInfo")))
                folder = Path.GetDirectoryName(folder);
            return folder;
        }
    }
}
