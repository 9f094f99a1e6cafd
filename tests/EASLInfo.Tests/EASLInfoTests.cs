/*
 * Runs the program through Machine in three setups, Sent, Kept and Bare, and checks the log, the
 * zip, the mail and the console output each leaves behind. Each setup is built in a Lazy, so it
 * runs once at the first fact that reads it and then serves every later fact. Sent answers Yes
 * with an outbox. Kept answers No and also sets the user data path under LocalMachine. Bare has
 * missing folders and no outbox, and its log and zip end up in the App folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using Xunit;

namespace EASLInfo.Tests
{
    // Runs EASLInfo.exe as a user does and reads what it leaves behind.
    public class EASLInfoTests
    {
        // a machine with EASE SpeakerLab set up under HKEY_CURRENT_USER
        static Machine Installed()
        {
            var m = new Machine();
            // Every registry value points into this machine's Root, so the expected log lines can
            // be built with At.
            m.Registry("CurrentUser", ("Program Path", m.At("prog")), ("AppData Path", m.At("appdata")),
                ("UserData Path", m.At("userdata")), ("Licence Files Path", m.At("lic")), ("Licencing DLL", m.At("lic/licence.dll")));
            Directory.CreateDirectory(m.At("prog"));
            // This copied library gives the program folder one file that has a file version, which
            // ProgramFolderIsListed compares against.
            File.Copy(Path.Combine(m.App, "ICSharpCode.SharpZipLib.dll"), m.At("prog/ICSharpCode.SharpZipLib.dll"));
            m.Write("prog/readme.txt");
            // The fixed time is what the 03:04:05 in ProgramFolderIsListed relies on, and the year
            // 2020 is matched in whatever date format the log uses.
            foreach (string file in Directory.GetFiles(m.At("prog")))
                File.SetLastWriteTime(file, new DateTime(2020, 1, 2, 3, 4, 5));
            // These six files are the ones LogAndFilesAreZipped expects after EASLInfo.log, in the
            // same order.
            foreach (string name in new[] { "lic/sdaeasl1.ckn", "lic/sdaeasl1.llg", "lic/sdaeasl1.euf",
                "userdata/SysTune_errors.log", "appdata/SysTune.config", "appdata/SysTune.local.config" })
                m.Write(name);
            return m;
        }

        // answered Yes to the e-mail question
        static readonly Lazy<Machine> Sent = new Lazy<Machine>(() => Installed().Run(true, "Return"));
        // answered No, with UserData Path set under HKEY_LOCAL_MACHINE too
        static readonly Lazy<Machine> Kept = new Lazy<Machine>(() =>
        {
            var m = Installed();
            // The LocalMachine value points somewhere other than the CurrentUser one, so the
            // folder the log appears in shows which hive was read.
            m.Registry("LocalMachine", ("UserData Path", m.At("machinedata")));
            Directory.CreateDirectory(m.At("machinedata"));
            // Tab then Return is the No answer in this setup.
            return m.Run(true, "Tab Return");
        });
        // no such folders, one licence file, no mail profile: Yes, OK, No
        static readonly Lazy<Machine> Bare = new Lazy<Machine>(() =>
        {
            var m = new Machine();
            // The missing and nouserdata folders are never created, and only one of the three
            // licence files is written.
            m.Registry("CurrentUser", ("Program Path", m.At("missing")), ("UserData Path", m.At("nouserdata")),
                ("AppData Path", m.At("appdata")), ("Licence Files Path", m.At("lic")));
            m.Write("lic/sdaeasl1.ckn");
            // Passing false leaves MAPI_OUTBOX unset. The three answers cover the e-mail question,
            // the box after the failed send, and the question that ends the run.
            return m.Run(false, "Return", "Return", "Tab Return");
        });

        static string[] Log(string folder) => File.ReadAllLines(Path.Combine(folder, "EASLInfo.log"));

        static string[] Zipped(string folder)
        {
            using var zip = ZipFile.OpenRead(Path.Combine(folder, "EASLInfo.zip"));
            return zip.Entries.Select(e => e.FullName).ToArray();
        }

        [Fact]
        public void RegistrySettingsAreLogged()
        {
            var m = Sent.Value;
            // Only the first six log lines are compared, and they must be exactly the heading and
            // the five values in the order the registry names them.
            Assert.Equal(new[] { "Registry keys", "Program Path : " + m.At("prog"), "AppData Path : " + m.At("appdata"),
                "UserData Path : " + m.At("userdata"), "Licence Files Path : " + m.At("lic"),
                "Licencing DLL : " + m.At("lic/licence.dll") }, Log(m.At("userdata")).Take(6));
        }

        [Fact]
        public void SystemInformationIsLogged()
        {
            var log = Log(Sent.Value.At("userdata"));
            Assert.Contains("SYSTEM", log);
            // The processor line must have a non-space character right after the colon, so an
            // empty processor name fails.
            Assert.Matches(@"^Processor 1: \S", log.Single(l => l.StartsWith("Processor 1:")));
        }

        [Fact]
        public void ProgramFolderIsListed()
        {
            var m = Sent.Value;
            var log = Log(m.At("userdata"));
            string version = FileVersionInfo.GetVersionInfo(m.At("prog/ICSharpCode.SharpZipLib.dll")).FileVersion;
            // The dots of the version are escaped so the version matches literally. The readme
            // line ends after the time and spaces because a text file has no file version.
            Assert.Matches(@"^ICSharpCode\.SharpZipLib\.dll +\S*2020\S* 03:04:05 +" + version.Replace(".", @"\.") + "$",
                log.Single(l => l.StartsWith("ICSharpCode.SharpZipLib.dll")));
            Assert.Matches(@"^readme\.txt +\S*2020\S* 03:04:05 +$", log.Single(l => l.StartsWith("readme.txt")));
        }

        [Fact]
        public void LogAndFilesAreZipped()
        {
            // The error log is expected in the zip as SysTune_errors.tmp and not under its .log
            // name.
            Assert.Equal(new[] { "EASLInfo.log", "sdaeasl1.ckn", "sdaeasl1.llg", "sdaeasl1.euf", "SysTune_errors.tmp",
                "SysTune.config", "SysTune.local.config" }, Zipped(Sent.Value.At("userdata")));
        }

        [Fact]
        public void YesMailsTheZipToSupport()
        {
            var m = Sent.Value;
            Assert.Equal(0, m.ExitCode);
            // Single fails unless the outbox holds exactly one file.
            string mail = File.ReadAllText(Directory.GetFiles(m.Outbox).Single());
            Assert.StartsWith("To: support@belrerex.example\nSubject: EASE SpeakerLab Infos\nAttachment: "
                + m.At("userdata/EASLInfo.zip") + "\n", mail);
        }

        [Fact]
        public void NoShowsTheZipInExplorer()
        {
            var m = Kept.Value;
            Assert.Equal(0, m.ExitCode);
            // (?m) makes ^ and $ match at each line of the output and not only at its ends.
            Assert.Matches(@"(?m)^explorer\.exe /e,/select,\S*EASLInfo\.zip$", m.Output);
            Assert.Empty(Directory.GetFiles(m.Outbox));
        }

        [Fact]
        public void LocalMachineWinsOverCurrentUser()
        {
            var m = Kept.Value;
            Assert.Contains("UserData Path : " + m.At("machinedata"), Log(m.At("machinedata")));
            Assert.Contains("EASLInfo.log", Zipped(m.At("machinedata")));
        }

        [Fact]
        public void MissingProgramPathIsLogged()
        {
            // The log is read from App because the user data folder of Bare does not exist.
            Assert.Contains(Bare.Value.At("missing") + " not found!", Log(Bare.Value.App));
        }

        [Fact]
        public void WithoutUserDataFolderLogAndZipGoBesideTheProgram()
        {
            var m = Bare.Value;
            Assert.Contains("UserData Path : " + m.At("nouserdata"), Log(m.App));
            // The program prints its path with a backslash even under Mono.
            Assert.Contains("easlInfo.zip written to: " + m.App + "\\EASLInfo.zip", m.Output);
        }

        [Fact]
        public void MissingFilesAreLeftOutOfTheZip()
        {
            // Only the log and the one licence file that exists are zipped; the other listed files
            // are absent.
            Assert.Equal(new[] { "EASLInfo.log", "sdaeasl1.ckn" }, Zipped(Bare.Value.App));
        }

        [Fact]
        public void MapiFailureOffersTheSimplifiedMethodAndNoEndsIt()
        {
            var m = Bare.Value;
            // Exactly three boxes were seen and answered, which means the run offered a further
            // choice after the failed send.
            Assert.Equal(3, m.Boxes);
            Assert.Equal(0, m.ExitCode);
            Assert.DoesNotContain("explorer.exe", m.Output);
            Assert.Empty(Directory.GetFiles(m.Outbox));
        }
    }
}
