/*
 * Exercises the script language through GScriptEngine's static Run forms and its StepOne method.
 * It covers LET, DEFINE, ZUDPARAM, IF/ELSEIF/ELSE, DO_WHILE with EXIT and CONTINUE, HALT, KONEC
 * and the separator switch. Scripts run from text, from a disk file and from an embedded resource,
 * with plain or IGDbType parameters, and AddComputeField is tested as well. Parameters are passed
 * and results returned as dictionaries keyed by variable name without the `Var.` prefix.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Reflection;
using System.Threading;
using Telvovio.General;
using Telvovio.Support.AdtScriptSourceManager;
using Telvovio.Support.EvaluationEngine;
using Xunit;

namespace Telvovio.Support.ScriptEngine.Tests
{
    public class LanguageTests
    {
        private static Dictionary<string, object> Run(string a_script, Dictionary<string, object> a_params = null)
        {
            // The two-argument Run takes the script text itself; the file forms below take a path
            // and a database argument.
            return GScriptEngine.Run(a_script, a_params ?? new Dictionary<string, object>());
        }

        [Fact]
        public void Run_returns_the_output_variables_of_a_script()
        {
            // Trace with a = 5: total = 5 * 2 + 1 - (-1) = 12, text = "x 12", ok = (12 >= 12) AND
            // NOT (false OR false) AND (2 < 10.5) = true, half = 5 / 4 = 1.25 as a decimal.
            // Var.tmp, declared VARIANT, is not in the result.
            Dictionary<string, object> result = Run(
                "--##DEFINE Var.total vOINT4;;\n--##DEFINE Var.text vOTXT;;\n--##DEFINE Var.ok vOBOOL;;\n--##DEFINE Var.half vONUMERIC;;\n--##DEFINE Var.tmp VARIANT;;\n"
                + "--##LET Var.total = Var.a * 2 + 1 - -1;;\n--##LET Var.text = Var.name + ' ' + Var.total;;\n"
                + "--##LET Var.ok = Var.total >= 12 AND NOT (Var.name <> 'x' OR Var.total = NULL) AND 2 < 10.5;;\n--##LET Var.half = Var.a / 4;;\n",
                new Dictionary<string, object> { { "a", 5 }, { "name", "x" } });

            Assert.Equal(new Dictionary<string, object> { { "total", 12 }, { "text", "x 12" }, { "ok", true }, { "half", 1.25m } }, result);
        }

        [Fact]
        public void Let_assigns_lists_attributes_and_refuses_constants_and_system_variables()
        {
            // The list in Var.l is spread over Var.a and Var.b in order. The LET through
            // `@(Fresh)` ends up setting Var.fresh, which Var.c then reads.
            Dictionary<string, object> result = Run("--##DEFINE Var.a vOINT4;;\n--##DEFINE Var.b vOTXT;;\n--##DEFINE Var.c vOTXT;;\n"
                + "--##LET Var.a, Var.b = Var.l;;\n--##LET @(Fresh) = 'via attribute';;\n--##LET Var.c = Var.fresh;;\n",
                new Dictionary<string, object> { { "l", new List<object> { 1, "two" } } });
            Assert.Equal(new Dictionary<string, object> { { "a", 1 }, { "b", "two" }, { "c", "via attribute" } }, result);

            // Three targets for a two-item list fail with 21300182. Several targets for a single
            // value fail with 21300114. A `Con.` target fails with 21300216, Var.today with
            // 21300217, and reading an undefined variable fails as well.
            GAdtException count = Assert.Throws<GAdtInvalidArgumentException>(() => Run("--##LET Var.a, Var.b, Var.c = Var.l;;\n",
                new Dictionary<string, object> { { "l", new List<object> { 1, 2 } } }));
            Assert.Equal(21300182, count.AdtErrNumber);
            Assert.Equal(21300114, Assert.Throws<GAdtInvalidSyntaxException>(() => Run("--##LET Var.a, Var.b = 1;;\n")).AdtErrNumber);
            Assert.Equal(21300216, Assert.Throws<GAdtInvalidSyntaxException>(() => Run("--##LET Con.x = 1;;\n")).AdtErrNumber);
            Assert.Equal(21300217, Assert.Throws<GAdtInvalidSyntaxException>(() => Run("--##LET Var.today = 1;;\n")).AdtErrNumber);
            Assert.Throws<GAdtInvalidArgumentException>(() => Run("--##LET Var.a = Var.missing;;\n"));
        }

        [Fact]
        public void Define_refuses_a_redefinition_and_zudparam_keeps_the_callers_value()
        {
            // ZUDPARAM keeps the caller's p = 7 and declares q, which the script sets. Both come
            // back as outputs.
            Dictionary<string, object> result = Run("--##ZUDPARAM Var.p vOINT4;;\n--##ZUDPARAM Var.q vOTXT;;\n--##LET Var.q = 'set';;\n",
                new Dictionary<string, object> { { "p", 7 } });
            Assert.Equal(new Dictionary<string, object> { { "p", 7 }, { "q", "set" } }, result);

            // DEFINE of a variable the caller already passed is an error, and so is an unknown
            // type name.
            Assert.Throws<GAdtInvalidArgumentException>(() => Run("--##DEFINE Var.p vOINT4;;\n", new Dictionary<string, object> { { "p", 7 } }));
            Assert.Throws<GAdtInvalidArgumentException>(() => Run("--##DEFINE Var.x NOTYPE;;\n"));
        }

        [Fact]
        public void If_elseif_else_choose_one_branch_even_when_nested()
        {
            string script = "--##DEFINE Var.r vOTXT;;\n--##LET Var.r = '';;\n"
                + "--##IF Var.a = 1 THEN\n--##LET Var.r = 'one';;\n"
                + "--##ELSEIF Var.a = 2 THEN\n--##IF Var.b THEN\n--##LET Var.r = 'two-b';;\n--##ELSE\n--##LET Var.r = 'two';;\n--##ENDIF\n"
                + "--##ELSE\n--##LET Var.r = 'other';;\n--##ENDIF\n--##LET Var.r = Var.r + '.';;\n";

            // Each case picks exactly one branch: a = 2 goes into the nested IF, which picks by b.
            // Every case then gets the trailing '.'.
            foreach ((int a, bool b, string expected) in new[] { (1, true, "one."), (2, true, "two-b."), (2, false, "two."), (3, true, "other.") })
                Assert.Equal(expected, Run(script, new Dictionary<string, object> { { "a", a }, { "b", b } })["r"]);

            // An IF condition must be boolean; the number 1 fails with 21300083.
            Assert.Equal(21300083, Assert.Throws<GAdtInvalidTypeException>(() => Run("--##IF 1 THEN\n--##ENDIF\n")).AdtErrNumber);
            // A false IF whose ENDIF is missing skips to the end of the script.
            GScriptEngine engine = TestUtil.Engine(("main.adt", "--##IF FALSE THEN\n--##LET Var.x = 1;;\n"));
            Assert.True(engine.Run());
            Assert.False(engine.AdtEvalEng.TestVar("Var.x"));
        }

        [Fact]
        public void Do_while_loops_with_exit_and_continue()
        {
            // Trace: i = 1 runs the inner loop to j = 1 and appends "1č". i = 2 hits CONTINUE and
            // appends nothing. i = 3 and i = 4 append "3č" and "4č". i = 5 hits EXIT, after which
            // "!" is added.
            Dictionary<string, object> result = Run("--##DEFINE Var.s vOTXT;;\n--##LET Var.s = '';;\n--##LET Var.i = 0;;\n"
                + "--##DO_WHILE Var.i < 10 LOOP\n--##LET Var.i = Var.i + 1;;\n"
                + "--##IF Var.i = 2 THEN\n--##CONTINUE\n--##ENDIF\n"
                + "--##IF Var.i = 5 THEN\n--##EXIT\n--##ENDIF\n"
                + "--##LET Var.j = 0;;\n--##DO_WHILE Var.j < Var.i LOOP\n--##LET Var.j = Var.j + 1;;\n--##END_LOOP\n"
                + "--##LET Var.s = Var.s + Var.j + 'č';;\n--##END_LOOP\n--##LET Var.s = Var.s + '!';;\n");

            Assert.Equal("1č3č4č!", result["s"]);
            // A vOBOOL that was defined but never assigned is refused as a loop condition.
            Assert.Throws<GAdtInvalidTypeException>(() => Run("--##DEFINE Var.b vOBOOL;;\n--##DO_WHILE Var.b LOOP\n--##END_LOOP\n"));
        }

        [Fact]
        public void Konec_halt_function_and_single_separator()
        {
            // After `SEPAR ZNAK1` a single `;` ends a command, so Print_Ln('b') still runs. KONEC
            // ends the script before 'c' is printed.
            Assert.Equal("a\nb\n", TestUtil.RunPrinting("--## Print_Ln('a');;\n--##SEPAR ZNAK1;;\n--## Print_Ln('b');\n--##KONEC\n--## Print_Ln('c');\n"));

            // HALT, unlike KONEC, makes Run return false and sets IsHalt.
            GScriptEngine engine = TestUtil.Engine(("main.adt", "--##HALT\n--##LET Var.x = 1;;\n"));
            Assert.False(engine.Run());
            Assert.True(engine.IsHalt);
            Assert.False(engine.AdtEvalEng.TestVar("Var.x"));
        }

        [Fact]
        public void StepOne_runs_one_command_at_a_time()
        {
            GAdtScriptSourceManagerMemory manager = new GAdtScriptSourceManagerMemory(new Dictionary<string, string> { { "main.adt", "--##LET Var.x = Var.start;;\n--##LET Var.x = Var.x + 1;;\n" } });
            // Variables given to the constructor are keyed with the `Var.` prefix, unlike the
            // static Run forms.
            GScriptEngine engine = new GScriptEngine(manager, manager.MakeAdtScriptReader("main.adt"), CancellationToken.None, new Dictionary<string, object> { { "Var.start", 1 } });
            // StepOne runs one command and returns true, and returns false once no command is
            // left.
            Assert.True(engine.StepOne());
            Assert.Equal(1, engine.AdtEvalEng.GetVar("Var.x"));
            Assert.True(engine.StepOne());
            Assert.Equal(2, engine.AdtEvalEng.GetVar("Var.x"));
            Assert.False(engine.StepOne());
        }

        [Fact]
        public void File_forms_run_a_script_from_disk()
        {
            // The resource script is copied to a temporary file so the file forms read it from
            // disk. With a = 2 it gives total 3, and its other outputs stay null.
            string file = Path.Combine(TestUtil.TempDir(("main.adt", File.ReadAllText(Path.Combine(TestUtil.SourceDir, "Scripts", "res_main.adt")))), "main.adt");
            Dictionary<string, object> expected = new Dictionary<string, object> { { "total", 3 }, { "text_out", null }, { "when", null }, { "when_t", null } };

            Assert.Equal(expected, GScriptEngine.Run(file, null, new Dictionary<string, object> { { "a", 2 } }));
            // RunScriptFile, with its extra object argument, gives the same result as Run.
            Assert.Equal(expected, GScriptEngine.RunScriptFile(file, null, new Dictionary<string, object> { { "a", 2 } }, new object()));
        }

        [Fact]
        public void Typed_file_run_converts_each_output_type()
        {
            DataTable table = new DataTable();
            string file = Path.Combine(TestUtil.TempDir(("typed.adt",
                "--##ZUDPARAM Var.d vODATE;;\n--##ZUDPARAM Var.dt vODATETIME;;\n--##ZUDPARAM Var.pic vOPICTURE;;\n--##ZUDPARAM Var.tab vOTABLE;;\n"
                + "--##DEFINE Var.nd vODATE;;\n--##DEFINE Var.ndt vODATETIME;;\n--##DEFINE Var.s vOTXT;;\n--##DEFINE Var.i2 vOINT2;;\n--##DEFINE Var.i4 vOINT4;;\n--##DEFINE Var.i24 vOINT2_4;;\n"
                + "--##DEFINE Var.i8 vOINT8;;\n--##DEFINE Var.num vONUMERIC;;\n--##DEFINE Var.b vOBOOL;;\n"
                + "--##LET Var.s = Var.i;;\n--##LET Var.i2 = Var.i;;\n--##LET Var.i4 = Var.i * 1.0;;\n--##LET Var.i24 = Var.i;;\n"
                + "--##LET Var.i8 = Var.i * 10000000000;;\n--##LET Var.num = Var.i / 2;;\n--##LET Var.b = Var.i > 1;;\n")), "typed.adt");
            DateTime now = new DateTime(2026, 12, 13, 10, 20, 30);

            // Trace with i = 3: s = "3", i2 = (short)3, i4 = 3 * 1.0 stored back as int 3, i8 = 3
            // * 10000000000 = 30000000000, num = 3 / 2 = 1.5 as a decimal, b = 3 > 1.
            Dictionary<string, IGDbType> result = GScriptEngine.Run(file, null, new Dictionary<string, IGDbType>
            {
                { "i", new GInt32(3) }, { "d", new GDateTime(now) }, { "dt", new GDateTime(now) }, { "pic", new GBlob(new byte[] { 1, 2 }) }, { "tab", new GTable(table) }
            });

            Assert.Equal("3", Assert.IsType<GString>(result["s"]).DbValue);
            Assert.Equal((short)3, Assert.IsType<GInt16>(result["i2"]).DbValue);
            Assert.Equal(3, Assert.IsType<GInt32>(result["i4"]).DbValue);
            Assert.Equal(3, Assert.IsType<GInt32>(result["i24"]).DbValue);
            Assert.Equal(30000000000L, Assert.IsType<GInt64>(result["i8"]).DbValue);
            Assert.Equal(1.5m, Assert.IsType<GDecimal>(result["num"]).DbValue);
            Assert.Equal(true, Assert.IsType<GBoolean>(result["b"]).DbValue);
            // A date-time passed into a vODATE parameter comes back as a GDate holding only the
            // date part.
            Assert.Equal(now.Date, Assert.IsType<GDate>(result["d"]).DbValue);
            Assert.Equal(now, Assert.IsType<GDateTime>(result["dt"]).DbValue);
            Assert.Equal(new byte[] { 1, 2 }, Assert.IsType<GBlob>(result["pic"]).DbValue);
            // The GTable output wraps the same DataTable instance that was passed in.
            Assert.Same(table, Assert.IsType<GTable>(result["tab"]).DbValue);
            // Output variables that were defined but never assigned still come back, typed, with a
            // null value.
            Assert.Null(Assert.IsType<GDate>(result["nd"]).DbValue);
            Assert.Null(Assert.IsType<GDateTime>(result["ndt"]).DbValue);
        }

        [Fact]
        public void Resource_forms_run_an_embedded_script_and_the_typed_one_sets_the_revision()
        {
            Assembly assembly = Assembly.GetExecutingAssembly();
            const string ns = "Telvovio.Support.ScriptEngine.Tests";
            // The resource form finds the script by namespace, folder and file name. With a = 4 it
            // gives total 5, matching the 3 given by a = 2.
            Assert.Equal(5, GScriptEngine.Run(assembly, ns, "Scripts", "res_main.adt", new Dictionary<string, object> { { "a", 4 } })["total"]);
            Dictionary<string, IGDbType> typed = GScriptEngine.Run(assembly, ns, "Scripts", "res_main.adt", null, new Dictionary<string, IGDbType> { { "a", new GInt32(4) } });
            Assert.Equal(5, typed["total"].DbValue);
            Assert.Null(typed["text_out"].DbValue);
            Assert.Null(Assert.IsType<GDate>(typed["when"]).DbValue);
            Assert.Null(Assert.IsType<GDateTime>(typed["when_t"]).DbValue);

            // The null database is cast so the overload that also takes GGdtContextData is chosen.
            // Its revize value is read by res_revize.adt.
            Func<string, object> verze = revize => GScriptEngine.Run(assembly, ns, "Scripts", "res_revize.adt", (Telvovio.Support.Database.GDatabase)null, new Dictionary<string, IGDbType>(), new GGdtContextData { revize = revize })["v"].DbValue;
            Assert.Equal("5.2.3", verze("5.2.3.1234"));
            Assert.NotEqual("5.2.3", verze("5.2.x.1234"));
        }

        [Fact]
        public void AddComputeField_computes_a_column_over_the_rows()
        {
            List<Dictionary<string, object>> rows = new List<Dictionary<string, object>>
            {
                new Dictionary<string, object> { { "name", "x" }, { "a", 1 } },
                new Dictionary<string, object> { { "name", "yy" }, { "a", 10 }, { "c", "old" } }
            };
            List<string> vars;

            // Trace with k = 3: row one gives "x" + '-' + 1 * 3 = "x-3", and row two gives
            // "yy-30", replacing its old "c". The out list holds the expression's variable names
            // in order of first use.
            Assert.Equal(5, GScriptEngine.AddComputeField(rows, "c", "name + '-' + a * k", out vars, new Dictionary<string, object> { { "k", 3 } }));
            Assert.Equal(new[] { "x-3", "yy-30" }, rows.ConvertAll(r => r["c"]));
            Assert.Equal(new[] { "name", "a", "k" }, vars);

            // Without the extra dictionary, the new column d is computed from each row alone: 1 +
            // 1 and 10 + 1.
            Assert.Equal(2, GScriptEngine.AddComputeField(rows, "d", "a + 1"));
            Assert.Equal(new object[] { 2, 11 }, rows.ConvertAll(r => r["d"]));
        }
    }
}
