/*
 * Checks INCLUDE, TRY_INCLUDE, MACRO, RETURN and HALT over one shared set of scripts, run once
 * from memory and once from disk. It also covers the script functions that load, unload, read and
 * copy scripts. Results are checked through the output variables, and through GetVar and TestVar
 * on the evaluation engine.
 */
using System.Collections.Generic;
using System.IO;
using Telvovio.Support.EvaluationEngine;
using Xunit;

namespace Telvovio.Support.ScriptEngine.Tests
{
    public class IncludeTests
    {
        /// <summary>
        /// Trace: seen = 2, so sub.adt gets arguments 1 and 'x' and returns 1 + 1 = 2 and 'x',
        /// making r = "2x". The missing scripts do not stop the run. MACRO('MAC.adt', 2) finds
        /// mac.adt and sets m = 2 * 2 = 4, so r = "2x4". halt.adt then stops the script before
        /// 'after halt' is assigned.
        /// </summary>
        private static readonly (string, string)[] Scripts = new[]
        {
            ("main.adt", "--##DEFINE Var.r vOTXT;;\n--##LET Var.seen = 2;;\n--##LET Var.a, Var.b = INCLUDE('sub.adt', Var.seen - 1, 'x');;\n"
                + "--##LET Var.r = Var.a + Var.b;;\n--##INCLUDE('missing.adt');;\n--##TRY_INCLUDE('Missing.adt');;\n"
                + "--##MACRO('MAC.adt', 2);;\n--##LET Var.r = Var.r + Var.m;;\n--##INCLUDE('halt.adt');;\n--##LET Var.r = 'after halt';;\n"),
            ("sub.adt", "--##RETURN((Var.in_arg_0 + 1), Var.in_arg_1);;\n--##LET Var.never = 1;;\n"),
            ("mac.adt", "--##LET Var.m = Var.in_arg_0 * Var.seen;;\n"),
            ("halt.adt", "--##HALT\n")
        };

        [Fact]
        public void Include_macro_and_return_through_the_memory_manager()
        {
            GScriptEngine engine = TestUtil.Engine(Scripts);
            // A run ended by HALT returns false and sets IsHalt.
            Assert.False(engine.Run());
            Assert.True(engine.IsHalt);
            Assert.Equal("2x4", engine.OutputVariables["r"]);
            Assert.Equal(4, engine.AdtEvalEng.GetVar("Var.m"));
            // The LET after RETURN in sub.adt never runs.
            Assert.False(engine.AdtEvalEng.TestVar("Var.never"));
        }

        [Fact]
        public void Include_macro_and_return_through_the_disk_manager()
        {
            string dir = TestUtil.TempDir(Scripts);
            // The disk form of Run takes the main script's path and returns the output variables
            // keyed by name.
            Assert.Equal("2x4", GScriptEngine.Run(Path.Combine(dir, "main.adt"), null, new Dictionary<string, object>())["r"]);
        }

        [Fact]
        public void Missing_macro_and_a_wrong_count_of_returned_values_are_errors()
        {
            // A macro whose script does not exist is an error.
            Assert.Throws<GAdtInvalidScriptException>(() => TestUtil.Engine(("main.adt", "--##MACRO('nomac.adt');;\n")).Run());
            // sub.adt returns two values, so assigning them to three variables fails with this
            // number.
            GAdtException exc = Assert.Throws<GAdtInvalidArgumentException>(() => TestUtil.Engine(("main.adt", "--##LET Var.a, Var.b, Var.c = INCLUDE('sub.adt', 1, 2);;\n"), Scripts[1]).Run());
            Assert.Equal(21300115, exc.AdtErrNumber);
        }

        [Fact]
        public void Scripts_are_loaded_unloaded_read_and_copied_by_script_functions()
        {
            string dir = TestUtil.TempDir(("file.adt", "--##RETURN(7);;\n"));
            // LoadScript with a third argument registers that text, with its doubled quotes, as
            // script dyn.adt. UnLoadScript gives true the first time and false once the script is
            // gone. VarReadFromSql reads the value of the `--Author:` header line.
            GScriptEngine engine = TestUtil.Engine(("main.adt",
                "--## LoadScript('dyn.adt', '', '--##RETURN(''from memory'');;');;\n--##LET Var.v = INCLUDE('dyn.adt');;\n"
                + "--##LET Var.u1 = UnLoadScript('dyn.adt');;\n--##LET Var.u2 = UnLoadScript('dyn.adt');;\n"
                + "--## LoadScript('f.adt', @(file));;\n--##LET Var.f = INCLUDE('f.adt');;\n"
                + "--##LET Var.author = VarReadFromSql('hdr.adt', 'author');;\n--##LET Var.copy = GetFile('hdr.adt');;\n"),
                ("hdr.adt", "--NAME: x\n--Author: me\n"));
            // The attribute text is pasted into the command as it stands, so the path is wrapped
            // in quotes here to become a string literal.
            engine.AdtEvalEng.SetVar("Var.file", "'" + Path.Combine(dir, "file.adt") + "'");

            Assert.True(engine.Run());
            Assert.Equal("from memory", engine.AdtEvalEng.GetVar("Var.v"));
            Assert.Equal(true, engine.AdtEvalEng.GetVar("Var.u1"));
            Assert.Equal(false, engine.AdtEvalEng.GetVar("Var.u2"));
            Assert.Equal(7, engine.AdtEvalEng.GetVar("Var.f"));
            Assert.Equal("me", engine.AdtEvalEng.GetVar("Var.author"));
            string copy = (string)engine.AdtEvalEng.GetVar("Var.copy");
            // GetFile returns the path of a copy made under the system temp directory.
            Assert.StartsWith(Path.GetTempPath(), copy);
            Assert.Equal("--NAME: x\n--Author: me\n", File.ReadAllText(copy));
        }
    }
}
