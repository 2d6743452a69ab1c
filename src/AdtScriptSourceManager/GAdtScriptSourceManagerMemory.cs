using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using Telvovio.Support.EvaluationEngine;

namespace Telvovio.Support.AdtScriptSourceManager
{
    /// <summary>
    /// Scripts held in memory, keyed by name (ignoring case). The disk and resource managers
    /// derive from it: scripts loaded with ScriptToMem live here for them too.
    /// </summary>
    public class GAdtScriptSourceManagerMemory : IGAdtScriptSourceManager
    {
        protected Dictionary<string, string> _files;

        public GAdtScriptSourceManagerMemory(Dictionary<string, string> a_files)
        {
            _files = new Dictionary<string, string>(a_files, StringComparer.OrdinalIgnoreCase);
            MainFileScriptName = a_files.Keys.FirstOrDefault() ?? "";
        }

        public virtual string ScriptSource
        {
            get { return "memory"; }
        }

        public string AdzFileName
        {
            get { return ""; }
        }

        public string MainFileScriptName { get; protected set; }

        public bool ScriptExists(string a_script_name)
        {
            return _files.ContainsKey(a_script_name) || FindOwnScript(a_script_name) != null;
        }

        /// <summary>
        /// Where a derived manager's own source holds the script; null when it does not.
        /// </summary>
        protected virtual string FindOwnScript(string a_script_name)
        {
            return null;
        }

        /// <summary>
        /// The bytes of a script found by FindOwnScript, and the name its reader reports.
        /// </summary>
        protected virtual byte[] ReadOwnScript(string a_script_name, string a_found, out string a_reader_name)
        {
            throw new NotSupportedException();
        }

        /// <summary>
        /// The script's bytes and the name its reader reports: from memory first, then from the
        /// manager's own source.
        /// </summary>
        private byte[] ReadScript(string a_script_name, out string a_reader_name)
        {
            if (_files.ContainsKey(a_script_name))
            {
                a_reader_name = a_script_name;
                return Encoding.UTF8.GetBytes(_files[a_script_name]);
            }
            string found = FindOwnScript(a_script_name);
            if (found == null)
                throw new GAdtInvalidScriptException(21370034, 21300096, null, a_script_name);
            return ReadOwnScript(a_script_name, found, out a_reader_name);
        }

        public IGAdtScriptReader MakeAdtScriptReader(string a_script_name)
        {
            byte[] bytes = ReadScript(a_script_name, out string name);
            return new GAdtScriptReader(name, bytes);
        }

        public TextReader MakeStreamReader(string a_script_name)
        {
            return new StreamReader(new MemoryStream(ReadScript(a_script_name, out _)), Encoding.UTF8, true);
        }

        public bool ScriptToMem(string a_script_name, string a_file_name)
        {
            _files[a_script_name] = File.ReadAllText(a_file_name);
            return true;
        }

        public bool ScriptTextToMem(string a_script_name, string a_script_text)
        {
            _files[a_script_name] = a_script_text;
            return true;
        }

        public bool ScriptFromMem(string a_script_name)
        {
            return _files.Remove(a_script_name);
        }

        public bool ScriptToEditor(string a_file_name)
        {
            return ScriptToMem(a_file_name, a_file_name);
        }

        /// <summary>
        /// Writes the script to a new file in the temp folder and returns its path.
        /// </summary>
        public string ScriptToDisc(string a_script_name)
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            string path = Path.Combine(dir, Path.GetFileName(a_script_name));
            File.WriteAllBytes(path, ReadScript(a_script_name, out _));
            return path;
        }

        public virtual void Dispose()
        {
        }
    }
}
