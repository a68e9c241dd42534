using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;

namespace CydeRex.Tests
{
    /// <summary>
    /// The SQL Server stand-in, started once on a free port; it accepts user hostproc, password secret.
    /// </summary>
    public sealed class Database : IDisposable
    {
        public readonly int Port;
        readonly Process _process;

        public Database()
        {
            TcpListener probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            Port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            string dll = Path.Combine(Install.Built("stubs/SqlServer"), "SqlServer.dll");
            _process = Process.Start(new ProcessStartInfo("dotnet", $"{dll} {Port} hostproc secret") { RedirectStandardOutput = true });
            // Its first line says that it listens.
            _process.StandardOutput.ReadLine();
        }

        public void Dispose()
        {
            _process.Kill();
            _process.Dispose();
        }
    }

    /// <summary>
    /// The built program copied into a folder of its own with its own config, as an installer
    /// would place it, beside the folders hostproc, original and filtered.
    /// </summary>
    public sealed class Install : IDisposable
    {
        public readonly string Root = Directory.CreateTempSubdirectory("hostproc").FullName;
        public string Bin => Path.Combine(Root, "bin");
        public string Hostproc => Path.Combine(Root, "hostproc");
        public string Original => Path.Combine(Root, "original");
        public string Filtered => Path.Combine(Root, "filtered");

        /// <summary>
        /// The build folder of the project in dir, beside this test project's own.
        /// </summary>
        public static string Built(string dir)
        {
            return AppContext.BaseDirectory.Replace(Path.Combine("tests", "HostprocFilter.Tests"), dir);
        }

        public Install(int port, string installType = "HQ", string keep = "05,7", string hostprocDir = "hostproc", string password = "secret")
        {
            string built = Built("src");
            // A loader stand-in that the start script left in the build folder is not taken along.
            foreach (string file in Directory.GetFiles(built, "*", SearchOption.AllDirectories).Where(f => !f.EndsWith("CTS_Hostproc.exe")))
            {
                string target = Path.Combine(Bin, Path.GetRelativePath(built, file));
                Directory.CreateDirectory(Path.GetDirectoryName(target));
                File.Copy(file, target);
            }
            Directory.CreateDirectory(Hostproc);
            Directory.CreateDirectory(Original);
            Directory.CreateDirectory(Filtered);
            File.WriteAllText(Path.Combine(Bin, "HostprocFilter.dll.config"), $@"<configuration>
  <appSettings>
    <add key=""InstallType"" value=""{installType}"" />
    <add key=""KeepSuppliers"" value=""{keep}"" />
    <add key=""HostprocDir"" value=""{Path.Combine(Root, hostprocDir)}"" />
    <add key=""OriginalDir"" value=""{Original}"" />
    <add key=""FilteredDir"" value=""{Filtered}"" />
  </appSettings>
  <connectionStrings>
    <add name=""AppDb"" connectionString=""Data Source=127.0.0.1,{port};User ID=hostproc;Password={password}"" />
  </connectionStrings>
</configuration>");
        }

        /// <summary>
        /// Puts the loader stand-in beside the program.
        /// </summary>
        public void AddLoader()
        {
            string repo = AppContext.BaseDirectory.Split(Path.Combine("tests", "HostprocFilter.Tests"))[0];
            File.Copy(Path.Combine(repo, "stubs", "CTS_Hostproc.exe"), Path.Combine(Bin, "CTS_Hostproc.exe"));
        }

        /// <summary>
        /// Adds entry to the zip name in Hostproc, creating the zip when it is not there.
        /// </summary>
        public void AddZip(string name, string entry, string[] lines)
        {
            using (ZipArchive zip = ZipFile.Open(Path.Combine(Hostproc, name), ZipArchiveMode.Update))
            using (StreamWriter w = new StreamWriter(zip.CreateEntry(entry).Open()))
            {
                foreach (string line in lines)
                    w.WriteLine(line);
            }
        }

        /// <summary>
        /// Runs the program once in Root and returns its exit code; output holds all it printed.
        /// </summary>
        public int Run(out string output)
        {
            ProcessStartInfo start = new ProcessStartInfo("dotnet", Path.Combine(Bin, "HostprocFilter.dll"))
            {
                WorkingDirectory = Root,
                RedirectStandardOutput = true,
                RedirectStandardError = true
            };
            using (Process p = Process.Start(start))
            {
                var error = p.StandardError.ReadToEndAsync();
                output = p.StandardOutput.ReadToEnd() + error.Result;
                p.WaitForExit();
                return p.ExitCode;
            }
        }

        public void Dispose()
        {
            Directory.Delete(Root, true);
        }
    }
}
