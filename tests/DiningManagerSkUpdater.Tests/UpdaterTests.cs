/*
 * Runs the built updater under mono against a small program compiled from C and a dist folder
 * served over HTTP from a temporary directory, then checks the files, registry values and
 * processes the updater leaves behind. The constructor builds everything each test needs: the
 * program, a Mono registry file, a zip and a config pointing at a local port. RunUpdater starts
 * the updater with its environment redirected into that directory. StandIns reads /proc to find
 * which copies of the program are running and with which arguments, and Dispose kills them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading.Tasks;
using System.Xml.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace DiningManagerSkUpdater.Tests
{
    // Runs the built updater with mono, as a user does, against the stand-in program and a dist folder served here.
    public class UpdaterTests : IDisposable
    {
        /// <summary>
        /// Five levels up from the test output folder, which is the repository root holding stubs
        /// and src.
        /// </summary>
        private static readonly string Root = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../.."));

        private readonly string dir = Directory.CreateTempSubdirectory("dmsk").FullName;
        private readonly HttpListener server = new HttpListener();
        /// <summary>
        /// Starts as a finished empty read, so awaiting it never blocks before any run.
        /// </summary>
        private Task<string> output = Task.FromResult("");

        private string App => Path.Combine(dir, "app");
        private string StandIn => Path.Combine(App, "DiningManagerSk.exe");
        private string Dist => Path.Combine(dir, "dist", "skb");
        /// <summary>
        /// Matches the folder layout Mono uses for registry values under MONO_REGISTRY_PATH, which
        /// RunUpdater sets to dir/reg.
        /// </summary>
        private string RegFile => Path.Combine(dir, "reg", "LocalMachine", "software", "diningmanager", "diningmanagersk", "values.xml");

        public UpdaterTests()
        {
            Directory.CreateDirectory(App);
            Directory.CreateDirectory(Dist);
            Directory.CreateDirectory(Path.GetDirectoryName(RegFile)!);
            Process.Start("cc", new[] { "-o", StandIn, Path.Combine(Root, "stubs", "DiningManagerSk.c") })!.WaitForExit();
            WriteRegistry(true);
            using (var zip = ZipFile.Open(Path.Combine(Dist, "DiningManagerSk.zip"), ZipArchiveMode.Create))
            {
                using (var writer = new StreamWriter(zip.CreateEntry("a.txt").Open()))
                {
                    writer.Write("new");
                }
                // A directory entry, a file whose folder has no entry of its own, and a path with
                // "..", so the update test can check that each is handled and nothing lands
                // outside the install folder.
                zip.CreateEntry("sub/");
                zip.CreateEntry("lib/b.txt");
                zip.CreateEntry("../outside.txt");
            }

            // Binding port 0 makes the system choose a free port; the listener is stopped so
            // HttpListener can take that port.
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            var host = "127.0.0.1:" + ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            Directory.CreateDirectory(Path.Combine(dir, "bin"));
            foreach (var file in Directory.GetFiles(Path.Combine(Root, "src", "bin", "Debug", "net48")))
            {
                File.Copy(file, Path.Combine(dir, "bin", Path.GetFileName(file)));
            }
            var config = Path.Combine(dir, "bin", "DiningManagerSkUpdater.exe.config");
            // Points the copied updater config at this listener instead of localhost:8080.
            File.WriteAllText(config, File.ReadAllText(config).Replace("localhost:8080", host));
            server.Prefixes.Add("http://" + host + "/");
            server.Start();
            Task.Run(Serve);
        }

        private async Task Serve()
        {
            while (server.IsListening)
            {
                var context = await server.GetContextAsync();
                // Maps the URL path onto dir, so /dist/skb/version.txt reads the file in Dist;
                // anything missing gets a 404.
                var path = Path.Combine(dir, context.Request.Url!.AbsolutePath.Substring(1));
                if (File.Exists(path))
                {
                    context.Response.OutputStream.Write(File.ReadAllBytes(path));
                }
                else
                {
                    context.Response.StatusCode = 404;
                }
                context.Response.Close();
            }
        }

        private void WriteRegistry(bool installed)
        {
            // The path is written inside quotes, and with installed false the Installed value is
            // left out entirely.
            var installedValue = installed ? "<value name=\"Installed\" type=\"string\">\"" + StandIn + "\"</value>" : "";
            File.WriteAllText(RegFile, "<values>" + installedValue + "<value name=\"Version\" type=\"string\">1.0.0</value></values>");
        }

        private int RunUpdater(params string[] args)
        {
            var info = new ProcessStartInfo("mono", new[] { Path.Combine(dir, "bin", "DiningManagerSkUpdater.exe") }.Concat(args))
            {
                RedirectStandardOutput = true,
            };
            // Mono reads registry values from dir/reg, and HOME moves per-user files into
            // dir/home; removing XDG_CONFIG_HOME keeps them under that HOME.
            info.Environment["MONO_REGISTRY_PATH"] = Path.Combine(dir, "reg");
            info.Environment["HOME"] = Path.Combine(dir, "home");
            info.Environment.Remove("XDG_CONFIG_HOME");
            // Any command the updater runs by name is looked up in stubs first.
            info.Environment["PATH"] = Path.Combine(Root, "stubs") + ":" + info.Environment["PATH"];
            var process = Process.Start(info)!;
            // A program that the updater starts keeps this output open: await it only where none is started.
            output = process.StandardOutput.ReadToEndAsync();
            // A hung updater is killed after 60 seconds so the test fails instead of waiting
            // forever.
            if (!process.WaitForExit(60000))
            {
                process.Kill();
                Assert.Fail("the updater did not exit");
            }
            return process.ExitCode;
        }

        private Process StartStandIn()
        {
            var process = Process.Start(new ProcessStartInfo(StandIn) { RedirectStandardOutput = true })!;
            // Blocks until the program writes its first line, so it is running before the updater
            // looks for it.
            process.StandardOutput.ReadLine();
            return process;
        }

        // The arguments of each stand-in running from this test's folder, by process id.
        private Dictionary<int, string> StandIns()
        {
            var found = new Dictionary<int, string>();
            foreach (var proc in Directory.GetDirectories("/proc"))
            {
                try
                {
                    // Matches only processes whose executable is this test's copy; the arguments
                    // after the program name are joined with spaces.
                    if (new FileInfo(Path.Combine(proc, "exe")).LinkTarget == StandIn)
                    {
                        var cmdline = File.ReadAllText(Path.Combine(proc, "cmdline")).TrimEnd('\0').Split('\0');
                        found[int.Parse(Path.GetFileName(proc))] = string.Join(" ", cmdline.Skip(1));
                    }
                }
                catch (Exception)
                {
                }
            }
            return found;
        }

        public void Dispose()
        {
            foreach (var pid in StandIns().Keys)
            {
                Process.GetProcessById(pid).Kill();
            }
            // Closing the listener ends the Serve loop.
            server.Close();
            Directory.Delete(dir, true);
        }

        [Fact]
        public void UpdateUnpacksNewerZipIntoInstallFolderAndRestartsProgram()
        {
            var old = StartStandIn();
            File.WriteAllText(Path.Combine(Dist, "version.txt"), "1.1.0");

            // With the registry at 1.0.0 and version.txt at 1.1.0, the update runs: the zip is
            // unpacked, Version becomes 1.1.0, the old program ends and exactly one new copy runs
            // with skipupdate.
            Assert.Equal(0, RunUpdater());

            Assert.Equal("new", File.ReadAllText(Path.Combine(App, "a.txt")));
            Assert.True(Directory.Exists(Path.Combine(App, "sub")));
            Assert.True(File.Exists(Path.Combine(App, "lib", "b.txt")));
            Assert.False(File.Exists(Path.Combine(dir, "outside.txt")));
            Assert.Equal("1.1.0", XDocument.Load(RegFile).Descendants("value").Single(v => (string?)v.Attribute("name") == "Version").Value);
            Assert.True(old.HasExited);
            Assert.Equal("skipupdate", Assert.Single(StandIns()).Value);
        }

        [Fact]
        public async Task UpdateStopsWhenNotInstalledLatestMalformedOrMissing()
        {
            File.WriteAllText(Path.Combine(Dist, "version.txt"), "1.1.0");
            // Without an Installed value the updater exits with 0 before creating anything under
            // HOME.
            WriteRegistry(false);
            Assert.Equal(0, RunUpdater());
            Assert.False(Directory.Exists(Path.Combine(dir, "home")));

            WriteRegistry(true);
            File.WriteAllText(Path.Combine(Dist, "version.txt"), "1.0.0");
            Assert.Equal(0, RunUpdater());
            // An equal version stops the update with this message and the zip is not unpacked.
            Assert.Contains("Version is lastest", await output);
            Assert.False(File.Exists(Path.Combine(App, "a.txt")));

            // An empty version.txt and a missing one, which gets a 404, both give a nonzero exit.
            File.WriteAllText(Path.Combine(Dist, "version.txt"), "");
            Assert.NotEqual(0, RunUpdater());
            Assert.Contains("Error ocurred in installing", await output);

            File.Delete(Path.Combine(Dist, "version.txt"));
            Assert.NotEqual(0, RunUpdater());
            Assert.Contains("http error : NotFound", await output);

            File.WriteAllText(Path.Combine(Dist, "version.txt"), "1.1.0");
            File.Delete(Path.Combine(Dist, "DiningManagerSk.zip"));
            // A newer version whose zip is missing fails at the download with exit code 1.
            Assert.Equal(1, RunUpdater());
            Assert.Contains("Error ocurred in patch downloading...", await output);
        }

        [Theory]
        [InlineData("restart", "skipupdate")]
        [InlineData("patchUpdater", "patchUpdater")]
        public void RestartAndPatchUpdaterEndProgramAndStartIt(string job, string startedWith)
        {
            var old = StartStandIn();

            Assert.Equal(0, RunUpdater(job));

            Assert.True(old.HasExited);
            Assert.Equal(startedWith, Assert.Single(StandIns()).Value);
        }
    }
}
