/*
 * Filters zipped text feeds so only records of configured suppliers remain, then starts another
 * loader on the result. Main reads the supplier ids and three folders from app settings into
 * static fields, returning -1 if any is unusable, and only then calls DoWork. DoWork passes each
 * zip in HostprocDir, in name order, to ProcessFile. ProcessFile copies every entry line by line
 * into a text file in FilteredDir, drops records by section and supplier code, rezips what remains
 * and moves the source zip to OriginalDir. After processing, CTS_Hostproc.exe beside the entry
 * assembly is started and awaited.
 */
using System;
using System.Collections.Generic;
using System.Configuration;
using System.Data.SqlClient;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Text;
using Ionic.Zip;
using Ionic.Zlib;
using Serilog;
using Serilog.Events;
using CydeRex.Core;
using CydeRex.Core.Configurations;
using CydeRex.Settings;

namespace CydeRex
{
    internal class Program
    {
        /// <summary>
        /// Built from the application connection string in Main; DoWork opens one connection from
        /// it and holds it for the whole pass over the files.
        /// </summary>
        static SqlConnectionStringBuilder _appDb = null;

        /// <summary>
        /// Supplier codes from KeepSuppliers. A record line is kept only when the code cut from it
        /// equals one of these exactly, with case counting, since List.Contains uses the default
        /// string comparison.
        /// </summary>
        static List<string> _supplierIds = null;
        /// <summary>
        /// Folder polled for incoming zips; each zip found here is moved out by ProcessFile once it
        /// has been filtered.
        /// </summary>
        static string _hostprocDir = null;
        /// <summary>
        /// Archive folder for the source zips; a name that already exists gets a numeric suffix
        /// rather than being overwritten.
        /// </summary>
        static string _originalDir = null;
        /// <summary>
        /// Holds the filtered text files only while they are zipped, and then the rebuilt zip that
        /// carries the source zip's name.
        /// </summary>
        static string _filteredDir = null;

        /// <summary>
        /// Returns 0 after a run. Returns -1 when another instance holds the mutex, the install
        /// type is Store, a setting is missing or invalid, or any exception escapes, including one
        /// thrown while filtering a file.
        /// </summary>
        static int Main(string[] args)
        {
            try
            {
                using (ConsoleApp app = new ConsoleApp(args, false))
                {
                    // Only one instance may run at a time; a second one exits at once without
                    // touching any folder.
                    if (!app.AcquireMutex())
                        return -1;

                    if (Licensing.StoreType == StoreType.Store)
                    {
                        Log.Warning("HostprocFilter only works for InstallType 'SS' or 'HQ'");
                        return -1;
                    }

                    // Ids are split on commas and trimmed, as the supplier codes read from records
                    // are. A missing key makes Split throw; Main catches that and returns -1.
                    _supplierIds = ConfigurationManager.AppSettings["KeepSuppliers"].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries).ToList();
                    // A setting of only commas or blanks gives an empty list after
                    // RemoveEmptyEntries, which is rejected because no supplier-filtered record
                    // could ever be kept.
                    if (_supplierIds.Count == 0)
                    {
                        Log.Error("No supplier ids configured in 'KeepSuppliers' config file entry");
                        return -1;
                    }
                    Log.Debug("KeepSuppliers: '{0}'", ConfigurationManager.AppSettings["KeepSuppliers"]);

                    // Each folder is checked before any work starts, so no file is moved or
                    // written while part of the setup is missing; a missing key yields null, for
                    // which Directory.Exists returns false.
                    _hostprocDir = ConfigurationManager.AppSettings["HostprocDir"];
                    if (!Directory.Exists(_hostprocDir))
                    {
                        Log.Error("Configured HostprocDir '{0}' not found", _hostprocDir);
                        return -1;
                    }

                    _originalDir = ConfigurationManager.AppSettings["OriginalDir"];
                    if (!Directory.Exists(_originalDir))
                    {
                        Log.Error("Configured OriginalDir '{0}' not found", _originalDir);
                        return -1;
                    }

                    _filteredDir = ConfigurationManager.AppSettings["FilteredDir"];
                    if (!Directory.Exists(_filteredDir))
                    {
                        Log.Error("Configured FilteredDir '{0}' not found", _filteredDir);
                        return -1;
                    }

                    _appDb = new SqlConnectionStringBuilder();
                    _appDb.PersistSecurityInfo = true;
                    _appDb.ConnectionString = App.Instance.Connection.AppConnectString;

                    return DoWork();
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged through the shared handler at Error level and turned into
                // the -1 exit code.
                ExceptionHandler.Handle(ex, null, LogEventLevel.Error);
                return -1;
            }
        }

        /// <summary>
        /// If ProcessFile throws, the loop stops, that zip stays in HostprocDir to be found again
        /// on a later run, and the exception reaches Main. Returns 0 both when there were no zips
        /// and after a full pass.
        /// </summary>
        static int DoWork()
        {
            using (SqlConnection conn = new SqlConnection(_appDb.ConnectionString))
            {
                conn.Open();

                DirectoryInfo d = new DirectoryInfo(_hostprocDir);
                // Only the top level of HostprocDir is searched; sorting by name fixes the order,
                // e.g. a.zip before b.zip, whatever order the file system lists them in.
                List<FileSystemInfo> files = d.GetFileSystemInfos("*.zip").OrderBy(x => x.Name).ToList();

                Log.Debug("{0} new files found", files.Count);
                if (files.Count == 0)
                    return 0; // nothing to do

                int filesProcessed = 0;
                foreach (FileSystemInfo f in files)
                {
                    ProcessFile(f);
                    filesProcessed++;
                }
                Log.Debug("{0} files processed", filesProcessed);

                // If we processed files, run another load.
                if (filesProcessed > 0)
                {
                    // The loader is looked for beside the entry assembly, not in the working
                    // directory; if it is absent, a warning is logged and the run still returns 0.
                    string myPath = Assembly.GetEntryAssembly().Location;
                    string myDir = Path.GetDirectoryName(myPath);

                    string cts_hostproc_path = Path.Combine(myDir, @"CTS_Hostproc.exe");
                    if (!File.Exists(cts_hostproc_path))
                    {
                        Log.Warning("{0} not found", cts_hostproc_path);
                    }
                    else
                    {
                        Log.Debug("running {0}", cts_hostproc_path);
                        using (Process p = new Process())
                        {
                            p.StartInfo = new ProcessStartInfo(cts_hostproc_path);
                            p.Start();
                            // Waiting keeps this process, and with it the mutex held by
                            // ConsoleApp, alive until the load ends; the loader's exit code is not
                            // checked.
                            p.WaitForExit();
                        }
                    }
                }
            }
            return 0;
        }

        /// <summary>
        /// Throws unless path, once made absolute, lies under baseDir, ignoring case. A separator
        /// is appended to the root first, so a sibling such as C:\Filtered2 does not pass as inside
        /// C:\Filtered; an entry named ..\x.txt resolves above the root and throws.
        /// </summary>
        private static void EnsureInsideDirectory(string baseDir, string path)
        {
            string root = Path.GetFullPath(baseDir);
            if (!root.EndsWith(Path.DirectorySeparatorChar.ToString()))
                root += Path.DirectorySeparatorChar;
            string full = Path.GetFullPath(path);
            if (!full.StartsWith(root, StringComparison.OrdinalIgnoreCase))
                throw new IOException($"Zip entry path '{path}' is outside of '{baseDir}'");
        }

        /// <summary>
        /// Each zip entry becomes a text file in FilteredDir holding only the kept lines. Entries
        /// that keep no records are deleted again, the rest are zipped under the source name, and
        /// the source is then moved to OriginalDir. An exception leaves the source zip where it
        /// was.
        /// </summary>
        static void ProcessFile(FileSystemInfo f)
        {
            List<string> filteredPaths = new List<string>();
            Log.Debug("Processing {0}:", f.FullName);
            using (ZipFile zip = ZipFile.Read(f.FullName))
            {
                foreach (ZipEntry e in zip.Entries)
                {
                    // kept and skipped count record lines across the whole entry, unlike
                    // sectionKept and sectionSkipped which reset at each header; kept alone
                    // decides whether the entry's file survives.
                    int kept = 0;
                    int skipped = 0;
                    string supplierId = null;
                    string filteredPath = Path.Combine(_filteredDir, e.FileName);
                    // Checked before the file is created, so an entry name leading out of
                    // FilteredDir throws without writing anything.
                    EnsureInsideDirectory(_filteredDir, filteredPath);
                    using (StreamWriter sw = File.CreateText(filteredPath))
                    {
                        Log.Debug("filtering to {0}", filteredPath);
                        using (MemoryStream ms = new MemoryStream())
                        {
                            // The entry is extracted into memory and rewound so the reader starts
                            // at its first byte.
                            e.Extract(ms);
                            ms.Seek(0, SeekOrigin.Begin);
                            using (StreamReader sr = new StreamReader(ms))
                            {
                                string line = null;
                                string section = null;
                                // Lines of the current section are held in sb rather than written,
                                // so a section that keeps no records can be dropped as a whole
                                // when the next header or the trailer arrives.
                                string sectionHeader = null;
                                // Write filtered file.
                                StringBuilder sb = new StringBuilder();
                                int sectionKept = 0;
                                int sectionSkipped = 0;
                                // Line kinds are told apart by prefix: *HEADER starts a section,
                                // *TRAILER ends the entry, *DATA lines are copied into the current
                                // section uncounted, and any other line is a record filtered by
                                // the current section's name.
                                while ((line = sr.ReadLine()) != null)
                                {
                                    // Find start of a section
                                    if (line.StartsWith("*HEADER"))
                                    {
                                        // section is null only before the first header, so nothing
                                        // is flushed then; later, the buffered section is written
                                        // when its name is blank or it kept a record, and dropped
                                        // otherwise.
                                        if (section != null) // write out filtered section
                                        {
                                            if (section.Trim() == "")
                                            {
                                                // this is a valid empty section from Hostproc but with no records, just pass it along
                                                sw.Write(sb.ToString());
                                            }
                                            else if (sectionKept > 0) // write out default
                                            {
                                                sw.Write(sb.ToString());
                                                Log.Debug("KEPT {0:n0}, skipped {1:n0} from {2}", sectionKept, sectionSkipped, sectionHeader);
                                            }
                                            else
                                            {
                                                Log.Debug("skipped empty filtered section {0}", sectionHeader);
                                            }
                                            sb.Clear(); // clear the buffer
                                        }
                                        // A header spans two lines, the *HEADER line and the one
                                        // after it; both go into the buffer, and the second
                                        // carries the section name as 14 characters from offset
                                        // 35.
                                        sb.AppendLine(line);

                                        line = sr.ReadLine();
                                        sb.AppendLine(line);

                                        // get section name
                                        section = line.Substring(35, 14);

                                        // The name line is kept only for log messages. section
                                        // keeps its padding and is trimmed wherever it is
                                        // compared, so 'LOAD  ITEM' plus four pad spaces matches
                                        // the case 'LOAD  ITEM' with its two inner spaces intact.
                                        sectionHeader = line;
                                        sectionKept = 0;
                                        sectionSkipped = 0;
                                    }
                                    // Find end of file
                                    else if (line.StartsWith("*TRAILER"))
                                    {
                                        // The trailer ends the last buffered section, which is
                                        // written if it kept at least one record or, as at a
                                        // header, if its name is blank.
                                        if (sectionKept > 0 || section?.Trim() == "") // write out default
                                        {
                                            sw.Write(sb.ToString());
                                            Log.Debug("KEPT {0:n0}, skipped {1:n0} from {2}", sectionKept, sectionSkipped, sectionHeader);
                                        }
                                        else
                                        {
                                            Log.Debug("skipped empty filtered section {0}", sectionHeader);
                                        }
                                        sb.Clear(); // clear the buffer

                                        // write out trailer
                                        sw.WriteLine(line);
                                        // One more line after *TRAILER is copied, then break ends
                                        // the loop, so anything further in the entry is ignored.
                                        // If no *TRAILER line appears, the last buffered section
                                        // is never written.
                                        line = sr.ReadLine();
                                        sw.WriteLine(line);
                                        break;
                                    }
                                    // Find a rec
                                    else if (line.StartsWith("*DATA"))
                                    {
                                        sb.AppendLine(line);
                                    }
                                    else
                                    {
                                        // A record line before any header leaves section null and
                                        // throws here. A blank-named section reaches default and
                                        // throws too, so such a section may hold only *DATA lines.
                                        // Any other name must be one listed below, or the whole
                                        // file fails.
                                        switch (section.Trim())
                                        {
                                            //
                                            // Write these lines regardless of SUPPLIER
                                            //
                                            case "ADDRPLCATCLS":
                                            case "ADDRPLMDSECL":
                                            case "ADDRPLPRODNT":
                                            case "LOAD  PRODNT":
                                            case "REMOVEPRODNT":
                                            case "REMOVEMDSECL":
                                                {
                                                    // These sections are kept whatever the supplier and
                                                    // count toward kept, so an entry holding only such
                                                    // records is never deleted.
                                                    sb.AppendLine(line);
                                                    kept++;
                                                    sectionKept++;
                                                }
                                                break;

                                            //
                                            // Write lines where RECORD  TYPE  + DIVISION + SUPPLIER match config
                                            //
                                            case "ADDRPLITEM":
                                            case "LOAD  ITEM":
                                            case "REMOVEITEM":
                                                {
                                                    // Every record line must be long enough for its
                                                    // offset plus length, here at least 33 characters,
                                                    // or Substring throws and the whole file fails.
                                                    // Trimming lets a one-character code padded with a
                                                    // space match a configured id of one character.
                                                    supplierId = line.Substring(31, 2).Trim();
                                                    if (_supplierIds.Contains(supplierId))
                                                    {
                                                        sb.AppendLine(line);
                                                        kept++;
                                                        sectionKept++;
                                                    }
                                                    else
                                                    {
                                                        skipped++;
                                                        sectionSkipped++;
                                                    }
                                                }
                                                break;
                                            case "ADDRPLFCOST":
                                            case "LOAD  FCOST":
                                            case "REMOVEFCOST":
                                                {
                                                    // Cost records hold the code as two characters at
                                                    // offset 21; keeping and counting follow the item
                                                    // case above.
                                                    supplierId = line.Substring(21, 2).Trim();
                                                    if (_supplierIds.Contains(supplierId))
                                                    {
                                                        sb.AppendLine(line);
                                                        kept++;
                                                        sectionKept++;
                                                    }
                                                    else
                                                    {
                                                        skipped++;
                                                        sectionSkipped++;
                                                    }
                                                }
                                                break;
                                            case "ADDRPLCSTBRK":
                                            case "LOAD  CSTBRK":
                                            case "REMOVECSTBRK":
                                            case "ADDRPLALLOW":
                                            case "LOAD  ALLOW":
                                            case "REMOVEALLOW":
                                                {
                                                    //
                                                    // *DATA     ADDRPLCSTBRK       010000513383663820231231202312310000029.990020230305
                                                    // *DATA     ADDRPLALLOW        010000513283667120230521202305210000013.330020230305
                                                    //                                0123456789012345678901234567890123456789012345678
                                                    //                                          1         2         3         4
                                                    // substring 58 - 2 = 0020
                                                    // 
                                                    supplierId = line.Substring(58, 2).Trim();
                                                    // Cost break and allowance sections share one
                                                    // layout, so a single offset serves all six section
                                                    // names.
                                                    if (_supplierIds.Contains(supplierId))
                                                    {
                                                        sb.AppendLine(line);
                                                        kept++;
                                                        sectionKept++;
                                                    }
                                                    else
                                                    {
                                                        skipped++;
                                                        sectionSkipped++;
                                                    }
                                                }
                                                break;
                                            case "ADDRPLFPRICE":
                                            case "ADDRPLFFSPRICE":
                                            case "LOAD  FPRICE":
                                                {
                                                    // Price sections take the code from offset 62, so
                                                    // each record line needs at least 64 characters.
                                                    supplierId = line.Substring(62, 2).Trim();
                                                    if (_supplierIds.Contains(supplierId))
                                                    {
                                                        sb.AppendLine(line);
                                                        kept++;
                                                        sectionKept++;
                                                    }
                                                    else
                                                    {
                                                        skipped++;
                                                        sectionSkipped++;
                                                    }
                                                }
                                                break;
                                            case "ADD   DELSCHED":
                                                {
                                                    // Delivery schedule records give a single character
                                                    // at offset 11, so only configured ids of one
                                                    // character can match them.
                                                    supplierId = line.Substring(11, 1).Trim();
                                                    if (_supplierIds.Contains(supplierId))
                                                    {
                                                        sb.AppendLine(line);
                                                        kept++;
                                                        sectionKept++;
                                                    }
                                                    else
                                                    {
                                                        skipped++;
                                                        sectionSkipped++;
                                                    }
                                                }
                                                break;
                                            default:
                                                // Section names form a closed set; an unknown one
                                                // aborts this file instead of silently passing or
                                                // dropping its records.
                                                throw new Exception($"Unknown section '{section}'");
                                        }
                                    }
                                }
                            }
                        }
                    }
                    Log.Debug("kept {0:n0}, skipped {1:n0} for entire file {2}", kept, skipped, filteredPath);
                    // An entry that kept no records, even one whose only sections were
                    // blank-named, has its file removed here and is left out of the new zip.
                    if (kept == 0)
                    {
                        Log.Warning("deleting {0} because all records were skipped", filteredPath);
                        File.Delete(filteredPath);
                    }
                    else
                    {
                        filteredPaths.Add(filteredPath);
                    }
                }
            }
            // filteredPaths holds the text file of every entry that kept records. If there is
            // none, no new zip is written, but the original is still archived below.
            if (filteredPaths.Count > 0)
            {
                // The rebuilt zip takes the source file's name, so a leftover with that name in
                // FilteredDir is deleted first instead of being added to.
                string filteredNewZip = Path.Combine(_filteredDir, Path.GetFileNameWithoutExtension(f.Name) + ".zip");
                if (File.Exists(filteredNewZip))
                {
                    Log.Warning("delete {0} before re-zipping", filteredNewZip);
                    File.Delete(filteredNewZip);
                }
                Log.Debug("zipping to {0}", filteredNewZip);
                using (ZipFile z2 = new ZipFile(filteredNewZip))
                {
                    z2.CompressionLevel = CompressionLevel.Default;
                    // A value of -1 turns off DotNetZip's parallel deflate, so each entry is
                    // compressed on a single thread.
                    z2.ParallelDeflateThreshold = -1;
                    // An empty directory path puts each text file at the root of the archive.
                    foreach (string path in filteredPaths)
                        z2.AddFile(path, "");
                    z2.Save();
                }
                // The text files are deleted only after Save returns, so a failed save leaves them
                // in FilteredDir and the source zip in HostprocDir.
                foreach (string path in filteredPaths)
                    File.Delete(path);
            }

            // Moving, not copying, takes the zip out of HostprocDir so the next run does not
            // filter it again. If the name is taken, the first free numeric suffix is used: with
            // a.zip and a.zip.1 already present, the file becomes a.zip.2.
            string originalPath = Path.Combine(_originalDir, f.Name);
            if (File.Exists(originalPath))
            {
                int i = 1;
                while (File.Exists($"{originalPath}.{i}"))
                {
                    i++;
                }
                originalPath = $"{originalPath}.{i}";
            }

            File.Move(f.FullName, originalPath);
            Log.Debug("saved original file to {0}", originalPath);
        }
    }
}
