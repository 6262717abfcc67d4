/*
 * Writes structured log records through Serilog to four separate text files for performance,
 * usage, errors and diagnostics. The folder is resolved once, when the class is first used. The
 * static constructor searches user and shared system folders for a Company\Product folder taken
 * from the assembly attributes, then builds one file logger per file. Each Write method serializes
 * a FlogDetail into its own file, and GetFlogDetail builds such a record with user, machine and
 * assembly details. CloseAndFlush disposes the loggers, and ClearLogs truncates the four files in
 * place.
 */
using Serilog;
using Serilog.Configuration;
using Serilog.Core;
using Serilog.Sinks.File;
using System;
using System.IO;
using System.Reflection;

namespace MellaLor.Logging

{
    public static class Flogger
    {

        /// <summary>
        /// Each logger owns one file in the data folder. They are assigned only in the static
        /// constructor.
        /// </summary>
        private static readonly ILogger _perflogger;
        private static readonly ILogger _usagelogger;
        private static readonly ILogger _errorlogger;
        private static readonly ILogger _diagnosticlogger;
        /// <summary>
        /// Set by GetApplicationDataFolder only when it finds or creates a Company\Product folder.
        /// An empty string means none has been found.
        /// </summary>
        private static string _applicationDataFolder;

        static Flogger()
        {
            _applicationDataFolder = "";

            if (_applicationDataFolder.Length == 0)
            {
                // Only the field side effect is used here. If the search falls back to the temp
                // path or fails, the field stays empty, and Path.Combine then yields bare names
                // such as perf.txt, which are relative to the current directory.
                GetApplicationDataFolder();
                Console.WriteLine("ApplicationDataFolder set to : " + _applicationDataFolder);
            }

            _perflogger = new LoggerConfiguration()
                .WriteTo.File(Path.Combine(_applicationDataFolder, "perf.txt"))
                .CreateLogger();
            _usagelogger = new LoggerConfiguration()
                .WriteTo.File(Path.Combine(_applicationDataFolder, "usage.txt"))
                .CreateLogger();
            _errorlogger = new LoggerConfiguration()
                .WriteTo.File(Path.Combine(_applicationDataFolder, "error.txt"))
                .CreateLogger();
            _diagnosticlogger = new LoggerConfiguration()
                .WriteTo.File(Path.Combine(_applicationDataFolder, "diagnostic.txt"))
                .CreateLogger();
        }
        public static void CloseAndFlush()
        {
            // The loggers are cast to IDisposable because ILogger does not expose Dispose.
            // Disposing a Serilog logger flushes pending events and releases its file.
            try
            {
                (_perflogger as IDisposable)?.Dispose();
                (_usagelogger as IDisposable)?.Dispose();
                (_errorlogger as IDisposable)?.Dispose();
                (_diagnosticlogger as IDisposable)?.Dispose();
            }
            catch (Exception ex)
            {
                Console.WriteLine("Flogger.CloseAndFlush error: " + ex.Message);
            }
        }
        public static void ClearLogs()
        {
            // Resolves the folder only when nothing is cached, so the same rules used by the
            // constructor pick the paths below.
            if (_applicationDataFolder.Length == 0)
            {
                GetApplicationDataFolder();
                Console.WriteLine("ApplicationDataFolder set to : " + _applicationDataFolder);
            }

            try
            {
                // These names must match the ones used in the static constructor, or the wrong
                // files are truncated.
                var files = new[]
                {
                    Path.Combine(_applicationDataFolder, "perf.txt"),
                    Path.Combine(_applicationDataFolder, "usage.txt"),
                    Path.Combine(_applicationDataFolder, "error.txt"),
                    Path.Combine(_applicationDataFolder, "diagnostic.txt")
                };

                foreach (var path in files)
                {
                    // FileMode.Create truncates an existing file to zero length or creates a
                    // missing one. The try wraps the whole loop, so an exception on one file
                    // leaves the remaining files untouched.
                    using (File.Open(path, FileMode.Create, FileAccess.Write, FileShare.Read))
                    {
                        // no-op: just truncating
                    }
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("ClearLogs error: " + ex.Message);
            }
        }

        public static void WritePerf(FlogDetail infoToLog)
        {
            // The @ tells Serilog to destructure the FlogDetail, storing its properties as
            // structured data instead of its ToString text.
            _perflogger.Information("{@FlogDetail}", infoToLog);
        }
        public static void WriteUsage(FlogDetail infoToLog)
        {
            _usagelogger.Information("{@FlogDetail}", infoToLog);
        }
        public static void WriteError(FlogDetail infoToLog)
        {
            // Errors are logged at Information level, so only the separate file marks them as
            // errors.
            _errorlogger.Information("{@FlogDetail}", infoToLog);
        }
        public static void WriteDiagnostic(FlogDetail infoToLog)
        {
            // The EnableDiagnostics setting is read on every call, so a change to it takes effect
            // on the next write without rebuilding the logger.
            if (!Convert.ToBoolean(Properties.Settings.Default.EnableDiagnostics)) { return; }
            _diagnosticlogger.Information("{@FlogDetail}", infoToLog);
        }

        /// <summary>
        /// Recurses down InnerException to the innermost exception and returns its message. For A
        /// wrapping B wrapping C, C's message comes back.
        /// </summary>
        private static string GetMessageFromException(Exception ex)
        {
            if (ex.InnerException != null)
            {
                return GetMessageFromException(ex.InnerException);
            }
            else
            {
                return ex.Message;
            }
        }

        /// <summary>
        /// Returns the first existing Company\Product folder under the candidate base folders and
        /// caches it. If none is found, it returns the temp path, or an empty string on failure.
        /// </summary>
        internal static string GetApplicationDataFolder()
        {
            try
            {
                // A cached folder is reused only while it still exists, so a deleted folder
                // triggers a fresh search.
                if (!string.IsNullOrEmpty(_applicationDataFolder) && Directory.Exists(_applicationDataFolder))
                {
                    return _applicationDataFolder;
                }

                Assembly assembly = Assembly.GetExecutingAssembly();
                string locationOfLibrary = assembly.GetModules()[0].FullyQualifiedName;
                // If the Product or Company attribute is absent, indexing [0] throws, and the
                // outer catch returns an empty string.
                AssemblyProductAttribute productAttribute =
                        (AssemblyProductAttribute)assembly.GetCustomAttributes(
                               typeof(AssemblyProductAttribute), false)[0];
                AssemblyCompanyAttribute companyAttribute =
                        (AssemblyCompanyAttribute)assembly.GetCustomAttributes(
                               typeof(AssemblyCompanyAttribute), false)[0];
                // An empty string is returned when the executing module has no file on disk.
                if (!File.Exists(locationOfLibrary))
                {
                    return "";
                }


                FileInfo fileInfo = new FileInfo(locationOfLibrary);
                if (fileInfo.DirectoryName != null)
                {
                    bool createSubDirs = false;
                    // Base folders in order of preference: personal documents, local and roaming
                    // app data, shared documents, then shared app data.
                    var folders = new[]
                    {
                            Environment.GetFolderPath(Environment.SpecialFolder.Personal),
                            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                            Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
                            Environment.GetFolderPath(Environment.SpecialFolder.CommonDocuments),
                            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData)
                        };
                    // The loop makes two passes. The first only looks for an existing
                    // Company\Product folder, so one already in roaming app data wins over
                    // creating a new one in documents. The second creates the folders under the
                    // first base where creation succeeds.
                    do
                    {
                        foreach (string folder in folders)
                        {
                            try
                            {
                                var companyPath = Path.Combine(folder, companyAttribute.Company);
                                var applicationDataFolder = Path.Combine(companyPath, productAttribute.Product);
                                // Base folders that do not exist on this machine are skipped on
                                // both passes.
                                if (Directory.Exists(folder))
                                {
                                    if (createSubDirs)
                                    {
                                        if (!Directory.Exists(companyPath))
                                        {
                                            Directory.CreateDirectory(companyPath);
                                        }
                                        if (!Directory.Exists(applicationDataFolder))
                                        {
                                            Directory.CreateDirectory(applicationDataFolder);
                                        }
                                    }

                                    if (Directory.Exists(applicationDataFolder))
                                    {
                                        _applicationDataFolder = applicationDataFolder;
                                        return applicationDataFolder;
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // A failure under one base folder, such as being unable to create
                                // a subfolder, only moves the search on to the next base.
                                Console.WriteLine("GetApplicationDataFolder returned empty string : " + ex.Message);
                            }
                        }
                        if (createSubDirs)
                        {
                            // After both passes fail, the temp path is returned but not cached, so
                            // the next call searches again.
                            return Path.GetTempPath();
                        }
                        else
                        {
                            createSubDirs = true;
                        }
                    } while (true);
                }
            }
            catch (Exception ex)
            {
                Console.WriteLine("GetApplicationDataFolder returned empty string : " + ex.Message);
            }
            return "";
        }

        /// <summary>
        /// Builds a log record stamped with product name, assembly location, user name and machine
        /// name. Layer is fixed text, and the optional exception is attached as is.
        /// </summary>
        internal static FlogDetail GetFlogDetail(string message, Exception ex = null)
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            string locationOfLibrary = assembly.GetModules()[0].FullyQualifiedName;
            AssemblyProductAttribute productAttribute =
                    (AssemblyProductAttribute)assembly.GetCustomAttributes(
                           typeof(AssemblyProductAttribute), false)[0];
            AssemblyCompanyAttribute companyAttribute =
                    (AssemblyCompanyAttribute)assembly.GetCustomAttributes(
                           typeof(AssemblyCompanyAttribute), false)[0];


            return new FlogDetail()
            {
                Product = productAttribute.Product,
                Location = assembly.Location,
                Layer = "ThisAddin",
                Username = System.Environment.UserName,
                Hostname = System.Environment.MachineName,
                Message = message,
                Exception = ex
            };
        }


    }

}
