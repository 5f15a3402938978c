/*
 * Checks a web host for a newer DiningManagerSk build and, if one exists, installs it and
 * relaunches the program. Main reads the install path and version from the HKLM key, then fetches
 * version.txt with HttpClient and compares it with the registry version. When the host's version
 * is higher, it downloads the zip patch into AppData and stops running instances. It then extracts
 * the zip over the install folder, writes the new version back to the registry and starts the
 * program again. The "patchUpdater" and "restart" arguments take shorter paths, and failures log
 * and exit with a non-zero code.
 */
using log4net;
using Microsoft.Win32;
using System;
using System.Configuration;
using System.Collections.Specialized;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Threading.Tasks;

using System.Windows.Forms;

namespace DiningManagerSkUpdater
{
    class Program
    {

        private static readonly ILog log = LogManager.GetLogger(typeof(Program).Name);

        private static readonly String PATCH_FILE_NAME = "DiningManagerSk.zip";
        private static readonly String VERSION_FILE_NAME = "version.txt";
        private static readonly String REG_KEY = @"Software\DiningManager\DiningManagerSk";

        /// <summary>
        /// Opened read-only when the type initializes and null if the key is absent; the using
        /// block in Main disposes it, so the helper methods open their own handles.
        /// </summary>
        private static RegistryKey key = Registry.LocalMachine.OpenSubKey(REG_KEY);
        /// <summary>
        /// Holds 0.0.0 until version.txt is parsed, and is then written back to the registry after
        /// a successful install.
        /// </summary>
        private static Version distVersion = new Version(0, 0, 0);

        private static WebClient downloadClient = new WebClient();

        static void Main(string[] args)
        {
            //if Patch Updater then exceute code to kill and update
            if (args.Length > 0 && args[0] == "patchUpdater")
            {
                // This path runs before the registry is read; it stops instances and relaunches
                // the installed exe elevated with the same "patchUpdater" argument.
                PatchDiningManagerSk();
                Environment.Exit(0);
            }

            Version installedVersion = new Version(0, 0, 0);
            String installedExe = "";
            string registryVersion = "0.0.0";
            try
            {
                //Reading registry entires
                using (key)
                {
                    if (key != null)
                    {
                        object installedValue = key.GetValue("Installed");
                        if (installedValue != null)
                        {
                            installedExe = (String)installedValue;
                        }
                        else
                        {
                            // Without an "Installed" value there is no exe to patch or restart, so
                            // the updater quits with success.
                            Environment.Exit(0);
                        }


                        object registryVersionValue = key.GetValue("Version");
                        if (registryVersionValue != null)
                        {
                            registryVersion = (String)registryVersionValue;
                        }
                    }
                }

                //Kill and Start DiningManagerSk if goes restart option
                if (args.Length > 0 && args[0] == "restart")
                {
                    // "restart" only cycles the running program and skips the version check
                    // entirely.
                    KillDiningManagerSk();
                    StartDiningManagerSk();
                    Environment.Exit(0);
                }

                NameValueCollection nvc = ConfigurationManager.GetSection("hostSection") as NameValueCollection;
                var host = nvc.Get("host");

                var client = new HttpClient();
                client.BaseAddress = new Uri("http://" + host + "/dist/skb/");
                HttpRequestMessage message = new HttpRequestMessage(HttpMethod.Get, VERSION_FILE_NAME);
                try
                {

                    // The continuation's lambda is async, so ContinueWith yields a Task<Task>;
                    // Unwrap plus GetResult blocks Main until the inner work finishes, and its
                    // exceptions reach the ex2 handler.
                    client.SendAsync(message).ContinueWith(async (responseTask) =>
                    {
                        HttpResponseMessage response = responseTask.Result;
                        if (response.StatusCode != HttpStatusCode.OK)
                        {
                            log.Info("http error : " + response.StatusCode.ToString());
                            Environment.Exit(-1);
                        }
                        // The response body must parse as a Version, for example "1.4.2";
                        // otherwise the constructor throws and the install handler exits with -1.
                        distVersion = new Version(await response.Content.ReadAsStringAsync());
                        Console.WriteLine("version:{0}", distVersion);
                        installedVersion = new Version(registryVersion);
                        // Version compares each component numerically, so 1.4.10 from the registry
                        // is newer than 1.4.2 from the host, and the updater exits without
                        // downloading.
                        if (distVersion <= installedVersion)
                        {
                            log.Info("Version is lastest");
                            Environment.Exit(0);
                        }
                            
                        Uri baseUrl = new Uri("http://" + host + "/dist/skb/");

                        String patchDirName = Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData) + Path.DirectorySeparatorChar + @"DiningManagerSk\patch";
                        String patchFileFullPath = patchDirName + Path.DirectorySeparatorChar + PATCH_FILE_NAME;
                        if (!Directory.Exists(patchDirName))
                        {
                            Directory.CreateDirectory(patchDirName);
                        }

                        try
                        {
                            // The download is synchronous and writes over any zip left from an
                            // earlier run at the same path.
                            downloadClient.DownloadFile(new Uri(baseUrl?.ToString() + PATCH_FILE_NAME), patchFileFullPath);
                        }
                        catch (Exception ex)
                        {
                            log.Error("Error ocurred in patch downloading...");
                            log.Error(baseUrl?.ToString() + PATCH_FILE_NAME);
                            log.Error(ex.Message);
                            Environment.Exit(1);
                        }

                        //Kill and go to update
                        KillDiningManagerSk();


                        // The registry value may hold a quoted path, so quotes are stripped before
                        // its folder is taken as the extraction root.
                        string maruDirName = Path.GetDirectoryName(installedExe.Replace(@"""", ""));
                        string maruDirRoot = Path.GetFullPath(maruDirName);
                        // A trailing separator keeps the prefix check below from accepting a
                        // sibling folder, for example C:\App would otherwise match
                        // C:\AppOld\x.dll.
                        if (!maruDirRoot.EndsWith(Path.DirectorySeparatorChar.ToString()))
                        {
                            maruDirRoot += Path.DirectorySeparatorChar;
                        }
                        using (ZipArchive archive = ZipFile.OpenRead(patchFileFullPath))
                        foreach (ZipArchiveEntry file in archive.Entries)
                        {
                            // GetFullPath resolves ".." segments, so an entry such as "../x.dll"
                            // resolves outside the root and fails the check.
                            string completeFileName = Path.GetFullPath(Path.Combine(maruDirRoot, file.FullName));
                            if (!completeFileName.StartsWith(maruDirRoot, StringComparison.OrdinalIgnoreCase))
                            {
                                log.Error("Skipping patch entry outside installation folder: " + file.FullName);
                                continue;
                            }
                            // Zip directory entries have names ending in "/" and carry no data, so
                            // only the folder is created.
                            if (file.FullName.EndsWith("/"))
                            {
                                if (!Directory.Exists(completeFileName))
                                {
                                    Directory.CreateDirectory(completeFileName);
                                }
                            }
                            else
                            {
                                // Parent folders are created because an archive can list files
                                // without separate directory entries; passing true overwrites
                                // existing files.
                                Directory.CreateDirectory(Path.GetDirectoryName(completeFileName));
                                file.ExtractToFile(completeFileName, true);
                            }
                        }

                        // ToString(3) prints major.minor.build, for example 1.4.2.
                        log.InfoFormat("Version:{0} installed successfully...", distVersion.ToString(3));
                        //Write Back Registry
                        RegistryKey key = Registry.LocalMachine.OpenSubKey(REG_KEY, true);
                        // Opening HKLM for writing needs administrator rights; if that fails, the
                        // exception reaches the install handler. The Version object is stored as
                        // its string form.
                        key.SetValue("Version", distVersion);
                        key.Close();

                        StartDiningManagerSk();
                        Environment.Exit(0);
                    }).Unwrap().GetAwaiter().GetResult();
                }
                catch (Exception ex2)
                {
                    log.Info("Error ocurred in installing");
                    log.Info(ex2.StackTrace);
                    Environment.Exit(-1);
                }
            }
            catch (Exception ex1)
            {
                log.Info("Error ocurred in reading registry");
                log.Info(ex1.StackTrace);
                Environment.Exit(-1);
            }
            Application.Run();
        }

        private static Version GetVersion(String assemblyPath)
        {
            AssemblyName assembly = AssemblyName.GetAssemblyName(assemblyPath);
            return assembly.Version;
        }

        private static void PatchDiningManagerSk()
        {
            KillDiningManagerSk();
            StartDiningManagerSkByAdmin();
        }

        private static void StartDiningManagerSk()
        {
            // A fresh handle is opened because the static key was disposed in Main.
            RegistryKey key = Registry.LocalMachine.OpenSubKey(REG_KEY);
            object installedValue = key?.GetValue("Installed");
            key?.Close();
            if (installedValue != null)
            {
                String installedExe = ((String)installedValue).Replace("\"", "");

                Process process = new Process();
                process.StartInfo.FileName = installedExe;
                // The program is started with "skipupdate" after an update or restart.
                process.StartInfo.Arguments = "skipupdate";
                process.Start();
            }
        }

        private static void StartDiningManagerSkByAdmin()
        {
            RegistryKey key = Registry.LocalMachine.OpenSubKey(REG_KEY);
            object installedValue = key?.GetValue("Installed");
            key?.Close();
            if (installedValue != null)
            {
                String installedExe = ((String)installedValue).Replace("\"", "");

                ProcessStartInfo processInfo = new ProcessStartInfo(installedExe);
                processInfo.UseShellExecute = true;
                processInfo.Arguments = "patchUpdater";
                // The "runas" verb, which only works through the shell (UseShellExecute true),
                // asks Windows to start the exe elevated.
                processInfo.Verb = "runas";
                // Start the process with the info we specified.
                Process.Start(processInfo);
            }
        }

        private static void KillDiningManagerSk()
        {
            // Repeats until no process named DiningManagerSk remains. Each round forces
            // termination with taskkill and then waits a second before checking again.
            while (true)
            {
                if (Process.GetProcessesByName("DiningManagerSk").Length == 0)
                {
                    break;
                }

                try
                {
                    Process process = new Process();
                    process.StartInfo.FileName = @"taskkill";
                    process.StartInfo.Arguments = @"/F /IM DiningManagerSk.exe";
                    process.StartInfo.WindowStyle = ProcessWindowStyle.Hidden;
                    process.Start();
                    process.WaitForExit();
                }
                catch (Exception)
                {
                }
                System.Threading.Thread.Sleep(1000);
            }
        }
    }

}
