/*
 * Serves scripts from the file system on top of the memory manager, which looks in its in-memory
 * scripts before it calls FindOwnScript and ReadOwnScript here. The main script's full path
 * anchors relative names. A name is tried as given from the current directory, then joined to the
 * main script's folder, then matched by file name within that folder, ignoring case.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Telvovio.Support.AdtScriptSourceManager
{
    /// <summary>
    /// Scripts on disk: a name is looked up as given, then beside the main script, ignoring case.
    /// </summary>
    public class GAdtScriptSourceManagerDisk : GAdtScriptSourceManagerMemory
    {
        public GAdtScriptSourceManagerDisk(string a_file_name)
            : base(new Dictionary<string, string>())
        {
            MainFileScriptName = Path.GetFullPath(a_file_name);
        }

        public override string ScriptSource
        {
            get { return "file"; }
        }

        protected override byte[] ReadOwnScript(string a_script_name, string a_found, out string a_reader_name)
        {
            a_reader_name = a_found;
            return File.ReadAllBytes(a_found);
        }

        protected override string FindOwnScript(string a_script_name)
        {
            // A relative name that exists here is resolved against the current directory, not
            // against the main script's folder.
            if (File.Exists(a_script_name))
                return Path.GetFullPath(a_script_name);
            string dir = Path.GetDirectoryName(MainFileScriptName);
            string path = Path.Combine(dir, a_script_name);
            if (File.Exists(path))
                return path;
            // A missing folder returns null, meaning not found, instead of letting GetFiles throw.
            if (!Directory.Exists(Path.GetDirectoryName(path)))
                return null;
            return Directory.GetFiles(Path.GetDirectoryName(path)).FirstOrDefault(f => string.Equals(Path.GetFileName(f), Path.GetFileName(path), StringComparison.OrdinalIgnoreCase));
        }
    }
}
