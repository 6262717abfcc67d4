/*
 * Saves and loads the stencil list as indented JSON with System.Text.Json. Loading returns an
 * empty list when the file is missing or fails to read or parse.
 */
using MellaLor.Logging;
using MellaLor.Model;
using System;
using System.Collections.Generic;
using System.IO;
using System.Text.Json;

namespace MellaLor.Util
{
    public class JsonHelpers
    {
        /// <summary>
        /// Serializer and write errors reach the caller, and an existing file is overwritten.
        /// </summary>
        public static void SaveStencils(string path, List<nicStencil> stencils)
        {
            var options = new JsonSerializerOptions { WriteIndented = true };
            string json = JsonSerializer.Serialize(stencils, options);
            File.WriteAllText(path, json);
        }

        public static List<nicStencil> LoadStencils(string path)
        {
            try
            {
                if (!File.Exists(path))
                {
                    Flogger.WriteDiagnostic(Flogger.GetFlogDetail($"JsonHelpers.LoadStencils missing : {path}", null));
                    return new List<nicStencil>();
                }

                string json = File.ReadAllText(path);
                // A file holding only the JSON literal null deserializes to null, not to an empty
                // list.
                return JsonSerializer.Deserialize<List<nicStencil>>(json);
            }
            catch (Exception ex)
            {
                Flogger.WriteError(Flogger.GetFlogDetail($"JsonHelpers.LoadStencils failed for {path}", ex));
                return new List<nicStencil>();
            }
        }


    }
}
