/*
 * Runs the RunScript example project in a separate `dotnet` process and checks the text it prints.
 * The first run uses the bundled example script with a database. The second uses a temporary
 * script that needs none. RunExample builds the command line, reads both output streams, fails the
 * test on a non-zero exit code and returns standard output.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Telvovio.Support.ScriptEngine.Tests
{
    public class ExampleTests
    {
        private static string RunExample(params string[] a_args)
        {
            // The repository root is taken as two directories above TestUtil.SourceDir, and the
            // examples folder is looked up under it.
            string repo = Path.GetFullPath(Path.Combine(TestUtil.SourceDir, "..", ".."));
            ProcessStartInfo psi = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true };
            // The `--` ends the options for `dotnet run`, so every argument added after it goes to
            // the example program itself.
            foreach (string arg in new[] { "run", "--project", Path.Combine(repo, "examples", "RunScript"), "--" })
                psi.ArgumentList.Add(arg);
            foreach (string arg in a_args)
                psi.ArgumentList.Add(arg);
            using (Process p = Process.Start(psi))
            {
                string output = p.StandardOutput.ReadToEnd();
                string error = p.StandardError.ReadToEnd();
                p.WaitForExit();
                // Output and error text together form the assertion message, so a failed run shows
                // what the process printed.
                Assert.True(p.ExitCode == 0, output + error);
                // Carriage returns are removed so the expected strings, written with `\n` only,
                // also match Windows line endings.
                return output.Replace("\r", "");
            }
        }

        [Fact]
        public void Example_prints_the_output_variables_with_and_without_a_database()
        {
            string repo = Path.GetFullPath(Path.Combine(TestUtil.SourceDir, "..", ".."));
            // The three words after the script path are handed to the example unchanged.
            Assert.Equal("total = 6\nnames = six,seven\n", RunExample(Path.Combine(repo, "examples", "RunScript", "example.adt"), "local", "adt", "adt"));

            string script = Path.Combine(TestUtil.TempDir(("plain.adt", "--##DEFINE Var.t vOTXT;;\n--##LET Var.t = 'no ' + 'database';;\n")), "plain.adt");
            Assert.Equal("t = no database\n", RunExample(script));
        }
    }
}
