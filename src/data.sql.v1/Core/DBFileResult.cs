/*
 * Holds a file's bytes and name, and either writes the bytes to a new folder under the app's base
 * directory or exposes them as an in-memory stream.
 */
using System;
using System.IO;

namespace data.sql.v1.Core
{
    public class DBFileResult
    {
        public double length;
        public byte[] content;
        public String token = "";
        public String nameFile = "";
        public String blobUrl = "";
        public String SaveTemporal()
        {
            // Each call gets its own new GUID folder, so saving the same file name twice does not
            // overwrite the earlier copy.
            String folder = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Temporal", Guid.NewGuid().ToString());
            if (!Directory.Exists(folder))
            {
                Directory.CreateDirectory(folder);
            }
            // GetFileName keeps only the last path segment of nameFile, so the file lands inside
            // the new folder.
            String path = Path.Combine(folder, Path.GetFileName(this.nameFile ?? ""));
            System.IO.File.WriteAllBytes(path, content);

            return path;
        }
        public System.IO.MemoryStream GetStream()
        {
            return new MemoryStream(content);
        }


    }
}
