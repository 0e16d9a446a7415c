using System;
using System.IO;
using System.Text;

namespace ZaldeFen.Core;

/// Writes JSON without ever exposing a half-written file.
static class AtomicJsonFile
{
    /// Writes `json` to a sibling temporary file, then replaces `path` with it (or moves it into
    /// place when `path` does not exist yet). The temporary file is always cleaned up.
    public static void Write(string path, string json)
    {
        // The GUID keeps two writers from picking the same temp name, and the sibling path keeps
        // Replace and Move on one volume.
        string temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";

        try
        {
            File.WriteAllText(temp, json, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));

            if (File.Exists(path))
                File.Replace(temp, path, null);
            else
                File.Move(temp, path);
        }
        finally
        {
            try { if (File.Exists(temp)) File.Delete(temp); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        }
    }
}
