using System.Collections.Generic;
using System.IO;
using System.Threading;
using Telvovio.General;
using Telvovio.Support.AdtScriptSourceManager;
using Telvovio.Support.Database;
using Telvovio.Support.ScriptEngine;

namespace Telvovio.Support.ScriptEngine.Tests
{
    public static class TestUtil
    {
        /// <summary>
        /// The folder of the test sources (the scripts beside them).
        /// </summary>
        public static string SourceDir
        {
            get { return Path.GetFullPath(Path.Combine(System.AppContext.BaseDirectory, "..", "..", "..")); }
        }

        /// <summary>
        /// A new folder in the temp folder holding the given files; returns the folder.
        /// </summary>
        public static string TempDir(params (string name, string text)[] a_files)
        {
            string dir = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(dir);
            foreach ((string name, string text) in a_files)
                File.WriteAllText(Path.Combine(dir, name), text);
            return dir;
        }

        /// <summary>
        /// An engine over scripts held in memory; the first one is the main script.
        /// </summary>
        public static GScriptEngine Engine(params (string name, string text)[] a_files)
        {
            Dictionary<string, string> files = new Dictionary<string, string>();
            foreach ((string name, string text) in a_files)
                files.Add(name, text);
            GAdtScriptSourceManagerMemory manager = new GAdtScriptSourceManagerMemory(files);
            return new GScriptEngine(manager, manager.MakeAdtScriptReader(manager.MainFileScriptName), CancellationToken.None);
        }

        /// <summary>
        /// Runs a script with Print_Ln going to a temp file; returns what it printed.
        /// </summary>
        public static string RunPrinting(string a_script, GDatabase a_database = null)
        {
            string out_file = Path.Combine(TempDir(), "out.txt");
            File.WriteAllText(out_file, "");
            GScriptEngine.Run(a_script, new Dictionary<string, object> { { "out_file", out_file } }, a_database);
            return File.ReadAllText(out_file).Replace("\r", "");
        }

        /// <summary>
        /// An engine over one script in memory, connected to the local profile.
        /// </summary>
        public static GScriptEngine Connected(string a_script)
        {
            GScriptEngine engine = Engine(("main.adt", a_script));
            Xunit.Assert.True(engine.DbConnect("local", "adt", "adt"));
            return engine;
        }

        public static GDatabase Connect()
        {
            GDatabase db = new GDatabase();
            db.Connect(new GDatabaseSetup("local", "adt", new GSecureString("adt")));
            return db;
        }
    }
}
