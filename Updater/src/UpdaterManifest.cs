/*
 * Describes the JSON update manifest that MainWindow deserializes with Json.NET: the program
 * folder, edition, client executable and the files to swap in. Each file lists a staged source, a
 * target path and an optional SHA-256.
 */
using System.Collections.Generic;

namespace Updater
{
    public class UpdaterManifest
    {
        public string app_id { get; set; }
        public string display_name { get; set; }
        public string edition { get; set; }

        public string program_dir { get; set; }
        public string client_exe { get; set; }
        public string created_at { get; set; }

        public List<UpdaterPendingFileInfo> files { get; set; }
    }

    public class UpdaterPendingFileInfo
    {
        public string name { get; set; }
        public string type { get; set; }
        public string latest_version { get; set; }
        public string sha256 { get; set; }
        public long size { get; set; }

        public string source_path { get; set; }
        public string target_path { get; set; }
    }
}
