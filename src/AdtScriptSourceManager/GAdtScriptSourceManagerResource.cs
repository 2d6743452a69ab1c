/*
 * Serves scripts embedded as manifest resources of an assembly, on top of the memory manager,
 * which looks in its in-memory scripts first. The constructor builds a name prefix from the
 * namespace and the optional folder. FindOwnScript matches the prefix plus the script name against
 * the assembly's resource names, ignoring case, and ReadOwnScript copies that resource stream into
 * a byte array.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;

namespace Telvovio.Support.AdtScriptSourceManager
{
    /// <summary>
    /// Scripts embedded in an assembly: a name is the resource namespace.folder.name, ignoring
    /// case.
    /// </summary>
    public class GAdtScriptSourceManagerResource : GAdtScriptSourceManagerMemory
    {
        private readonly Assembly _assembly;
        private readonly string _prefix;

        public GAdtScriptSourceManagerResource(Assembly a_assembly, string a_namespace, string a_folder, string a_script)
            : base(new Dictionary<string, string>())
        {
            _assembly = a_assembly;
            // With namespace "App" and folder "Scripts", the script "main.adt" is looked up as
            // "App.Scripts.main.adt"; an empty folder gives "App.main.adt".
            _prefix = string.IsNullOrEmpty(a_folder) ? a_namespace + "." : a_namespace + "." + a_folder + ".";
            MainFileScriptName = a_script;
        }

        public override string ScriptSource
        {
            get { return "resource"; }
        }

        protected override byte[] ReadOwnScript(string a_script_name, string a_found, out string a_reader_name)
        {
            // The reader reports the name as asked, not the full resource name that was found.
            a_reader_name = a_script_name;
            using (Stream s = _assembly.GetManifestResourceStream(a_found))
            using (MemoryStream ms = new MemoryStream())
            {
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        protected override string FindOwnScript(string a_script_name)
        {
            return _assembly.GetManifestResourceNames().FirstOrDefault(r => string.Equals(r, _prefix + a_script_name, StringComparison.OrdinalIgnoreCase));
        }
    }
}
