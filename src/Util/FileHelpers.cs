/*
 * Static helpers for file and folder tasks: reading a text file as UTF-8, letting the user pick a
 * file or folder in a dialog, testing whether a folder is writable, telling local paths from web
 * addresses, and mapping OneDrive web addresses to the synced local folder. They also make and
 * remove throwaway temp copies of a drawing file. The methods share no state. DeleteTempFile takes
 * the path that CreateTempCopyOfVsdx returns and does nothing when that path is null. Path-mapping
 * and temp-file failures are logged through Flogger instead of thrown.
 */
using System;
using System.IO;
using System.Deployment.Application;
using System.Text;
using System.Windows;
using Microsoft.Win32;
using System.Windows.Forms; // Changed from System.Windows due to duplicates


namespace MellaLor.Util
{
    public static class FileHelpers
    {
        public static string ReadXmlFileAsString(string filePath)
        {
            // The existence check turns a missing file into FileNotFoundException carrying the
            // path; other read errors, such as denied access, still come from ReadAllText.
            if (File.Exists(filePath))
            {
                return File.ReadAllText(filePath, Encoding.UTF8);
            }
            throw new FileNotFoundException("The specified file was not found.", filePath);
        }

        public static string SelectFile(string previousFolder, string previousFile, string defaultExt, string filter, string title)
        {
            string selectedFile = previousFile;

            Microsoft.Win32.OpenFileDialog openFileDialog = new Microsoft.Win32.OpenFileDialog
            {
                Title = title,
                InitialDirectory = previousFolder,
                DefaultExt = defaultExt,
                Filter = filter,
                FileName = selectedFile,
                FilterIndex = 0,
                Multiselect = false
            };

            if (!string.IsNullOrEmpty(previousFolder) && Directory.Exists(previousFolder))
            {
                openFileDialog.InitialDirectory = previousFolder;
                if (!string.IsNullOrEmpty(previousFile))
                {
                    openFileDialog.FileName = previousFile;
                }
            }
            else
            {
                // Falls back to the user's Documents folder when no usable previous folder is
                // given, while FileName keeps the previous file from the initializer.
                openFileDialog.InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.Personal);
            }

            // ShowDialog returns a nullable bool, so both false and null count as no choice; a
            // cancel returns an empty string, not the previous file.
            if (openFileDialog.ShowDialog() == true)
            {
                return openFileDialog.FileName;
            }

            return "";
        }

        public static string SelectFolder(string previousFolder)
        {
            string selectedFolder = previousFolder;
            FolderBrowserDialog folderBrowserDialog = new FolderBrowserDialog();
            folderBrowserDialog.RootFolder = Environment.SpecialFolder.MyComputer;
            if (previousFolder.Length > 0)
            {
                // A previous folder that no longer exists is ignored and the dialog opens at the
                // My Computer root.
                if (Directory.Exists(selectedFolder))
                {
                    DirectoryInfo directoryInfo = new DirectoryInfo(selectedFolder);
                    folderBrowserDialog.SelectedPath = directoryInfo.FullName;
                }
            }
            folderBrowserDialog.ShowNewFolderButton = false;
            // Show the FolderBrowserDialog.
            DialogResult result = folderBrowserDialog.ShowDialog();
            // Unlike SelectFile, a cancelled dialog returns the previous folder unchanged.
            if (result == DialogResult.OK)
            {
                selectedFolder = folderBrowserDialog.SelectedPath;
            }

            return selectedFolder;
        }


        public static bool CanWriteToFolder(string folderPath)
        {
            try
            {
                // The GUID name avoids clashing with an existing file; any failure, such as a
                // missing folder or denied access, ends in the catch and returns false.
                string testFilePath = Path.Combine(folderPath, Guid.NewGuid().ToString() + ".tmp");
                using (var fs = File.Create(testFilePath)) { }
                File.Delete(testFilePath);
                return true;
            }
            catch
            {
                return false;
            }
        }

        public static bool IsLocal(string fullName)
        {
            // Only checks that the path is rooted, so a drive path or one starting with a
            // backslash counts as local, while a web address does not.
            return Path.IsPathRooted(fullName);
        }

        public static bool IsUrl(string fullName)
        {
            if (string.IsNullOrEmpty(fullName))
            {
                return false; // Null or empty strings cannot be URLs
            }

            // Check for HTTP or HTTPS scheme directly in the string
            if (fullName.StartsWith("http:") || fullName.StartsWith("https:"))
            {
                return true;
            }

            // Optionally, you can attempt to parse it as a URI to catch URLs without typical schemes
            Uri uriCheck;
            return Uri.TryCreate(fullName, UriKind.Absolute, out uriCheck) &&
                   (uriCheck.Scheme == Uri.UriSchemeHttp || uriCheck.Scheme == Uri.UriSchemeHttps);
        }

        public static string GetPossibleLocalFullName(string urlPath)
        {
            //Do the fast local check first. Just return the local path. 
            //Otherwise convert it to possible local file name
            try
            {
                if (IsLocal(urlPath))
                {
                    return urlPath;
                }

                string localName = urlPath;
                // Remove protocol
                if (urlPath.StartsWith("https://"))
                {
                    string searchToken = "/d.docs.live.net/";
                    if (urlPath.Contains(searchToken))
                    {
                        // Personal OneDrive address: the first segment after the host token is
                        // skipped and the rest becomes a path under OneDriveConsumer, with slashes
                        // turned into backslashes.
                        int slashPos = urlPath.IndexOf("/", (urlPath.IndexOf(searchToken) + searchToken.Length));
                        localName = Path.Combine(Environment.GetEnvironmentVariable("OneDriveConsumer"), urlPath.Substring(slashPos + 1).Replace("/", "\\"));
                    }
                    else
                    {
                        // Otherwise the address is treated as a business one, and everything after
                        // /Documents/ goes under OneDriveCommercial; for example,
                        // .../Documents/Team/plan.docx becomes Team\plan.docx in that folder.
                        searchToken = "/Documents/";
                        int slashPos = urlPath.IndexOf(searchToken);
                        if (slashPos > 0)
                        {
                            localName = Path.Combine(Environment.GetEnvironmentVariable("OneDriveCommercial"), urlPath.Substring(slashPos + searchToken.Length).Replace("/", "\\").Replace("\\\\", "\\"));
                        }
                        else
                        {
                            // An https address that matches neither pattern has no known local
                            // mapping, shown by the empty string.
                            return "";
                        }
                    }
                }
                // Non-https input, such as an http address, reaches here unchanged.
                return localName;
            }
            catch (Exception ex)
            {
                // An unset OneDrive environment variable makes Path.Combine throw on null and
                // lands here, so the error is logged and an empty string returned.
                Logging.Flogger.WriteError(Logging.Flogger.GetFlogDetail("FileHelper.GetPossibleLocalFullName", ex));
            }
            return "";
        }

        /// <summary>
        /// Creates a uniquely-named temp copy of the given .vsdx file.
        /// Returns the full path to the new temp file, or null if it fails.
        /// </summary>
        public static string CreateTempCopyOfVsdx(string originalPath)
        {
            try
            {
                // Missing input returns null without logging; only exceptions are logged.
                if (string.IsNullOrEmpty(originalPath) || !File.Exists(originalPath))
                    return null;

                string tempFolder = Path.GetTempPath();
                string fileNameNoExt = Path.GetFileNameWithoutExtension(originalPath);
                string extension = Path.GetExtension(originalPath);

                // Construct a guaranteed unique filename: e.g. "MyDrawing_{GUID}.vsdx"
                string tempFileName = $"{fileNameNoExt}_{Guid.NewGuid():N}{extension}";
                // The N format gives 32 hex digits without hyphens, so Plan.vsdx becomes Plan_
                // plus those digits plus .vsdx in the user temp folder.
                string tempFilePath = Path.Combine(tempFolder, tempFileName);

                // Overwrite set to 'true' so no conflicts
                File.Copy(originalPath, tempFilePath, true);

                return tempFilePath;
            }
            catch (Exception ex)
            {
                Logging.Flogger.WriteError(Logging.Flogger.GetFlogDetail("FileHelper.CreateTempCopyOfVsdx", ex));
                return null;
            }
        }

        /// <summary>
        /// Attempts to delete the specified temporary file, ignoring errors.
        /// </summary>
        public static void DeleteTempFile(string tempPath)
        {
            try
            {
                // A null, empty or already deleted path is a silent no-op, and a delete error,
                // such as a locked file, is logged instead of thrown.
                if (!string.IsNullOrEmpty(tempPath) && File.Exists(tempPath))
                {
                    File.Delete(tempPath);
                }
            }
            catch (Exception ex)
            {
                Logging.Flogger.WriteError(Logging.Flogger.GetFlogDetail("FileHelper.DeleteTempFile", ex));
            }

        }
    }
}
