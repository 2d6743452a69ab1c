/*
 * Checks for either one argument or four, and builds a GDatabase only in the four-argument form.
 * It passes the script path, that database or null, and an empty dictionary to GScriptEngine.Run,
 * then prints each returned pair as "key = value". Exit code 2 means a wrong argument count.
 */
using System;
using System.Collections.Generic;
using Telvovio.General;
using Telvovio.Support.Database;
using Telvovio.Support.ScriptEngine;

namespace RunScript
{
    /// <summary>
    /// Runs a script file and prints its output variables:
    /// RunScript script.adt [profile login password]
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            if (args.Length != 1 && args.Length != 4)
            {
                Console.Error.WriteLine("usage: RunScript <script file> [<profile> <login> <password>]");
                return 2;
            }
            GDatabase database = null;
            if (args.Length == 4)
            {
                database = new GDatabase();
                database.Connect(new GDatabaseSetup(args[1], args[2], new GSecureString(args[3])));
            }
            // A using statement on a null variable is allowed and disposes nothing, so the
            // one-argument form runs without any database.
            using (database)
            {
                foreach (KeyValuePair<string, object> output in GScriptEngine.Run(args[0], database, new Dictionary<string, object>()))
                    Console.WriteLine(output.Key + " = " + output.Value);
            }
            return 0;
        }
    }
}
