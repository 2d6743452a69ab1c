/*
 * Tests how scripts fail and recover: TRY/CATCH/THROW, the ERROR STOP and IGNORE settings, and the
 * display handler's answers. They also cover ON_ERROR handler scripts, MESSAGEBOX and STOP, log
 * and error files, and callback order. Most tests use TwoFailures, where two LETs read an
 * undefined variable (error 21300125) before Var.done is set. Whether Var.done exists then shows
 * how far the script ran.
 */
using System.Collections.Generic;
using System.IO;
using Telvovio.Support.EvaluationEngine;
using Xunit;

namespace Telvovio.Support.ScriptEngine.Tests
{
    public class ErrorTests
    {
        private const string TwoFailures = "--##LET Var.x = Var.missing;;\n--##LET Var.y = Var.missing;;\n--##LET Var.done = 1;;\n";

        [Fact]
        public void Throw_lands_in_catch_and_a_clean_try_skips_it()
        {
            // THROW's text reaches e with the doubled quote undone. The second TRY succeeds,
            // appending '+ok' and skipping its CATCH, which gives can't+ok.
            Dictionary<string, object> result = GScriptEngine.Run("--##DEFINE Var.r vOTXT;;\n--##TRY\n--##THROW('can''t');;\n--##LET Var.r = 'not reached';;\n"
                + "--##CATCH(e)\n--##LET Var.r = Var.e;;\n--##ENDTRY\n--##TRY\n--##LET Var.r = Var.r + '+ok';;\n--##CATCH(e)\n--##LET Var.r = 'caught';;\n--##ENDTRY\n",
                new Dictionary<string, object>());
            Assert.Equal("can't+ok", result["r"]);

            // Without a surrounding TRY, THROW escapes Run as a GAdtException carrying the thrown
            // text.
            GAdtException exc = Assert.Throws<GAdtException>(() => GScriptEngine.Run("--##THROW('alone');;\n--##LET Var.x = 1;;\n", null));
            Assert.Equal("alone", exc.AdtErrText);
        }

        /// <summary>
        /// Cases: IGNORE for all errors, IGNORE naming error 21300125, and IGNORE followed by STOP,
        /// where the later setting wins.
        /// </summary>
        [Theory]
        [InlineData("--##ERROR IGNORE;;\n", true)]
        [InlineData("--##IGNORE(1;21300125);;\n", true)]
        [InlineData("--##ERROR IGNORE;;\n--##ERROR STOP;;\n", false)]
        public void Error_stop_and_ignore_decide_whether_a_failure_stops_the_script(string a_setting, bool a_goes_on)
        {
            GScriptEngine engine = TestUtil.Engine(("main.adt", a_setting + TwoFailures));
            if (a_goes_on)
                Assert.True(engine.Run());
            else
                Assert.Equal(21300125, Assert.Throws<GAdtInvalidArgumentException>(() => engine.Run()).AdtErrNumber);
            // TestVar tells whether Var.done exists, that is, whether the third command ran.
            Assert.Equal(a_goes_on, engine.AdtEvalEng.TestVar("Var.done"));
        }

        /// <summary>
        /// a_asked counts handler calls, and a_done says whether Run returned true and Var.done was
        /// set.
        /// </summary>
        [Theory]
        [InlineData(GErrorUserResponseEnum.Continue, 2, true)]
        [InlineData(GErrorUserResponseEnum.Stop, 1, false)]
        [InlineData(GErrorUserResponseEnum.ContinueAndIgnore, 1, true)]
        [InlineData(GErrorUserResponseEnum.ContinueAndIgnoreAll, 1, true)]
        [InlineData(GErrorUserResponseEnum.MainLoop, 1, true)]
        [InlineData(GErrorUserResponseEnum.ErrorStop, 1, false)]
        public void Each_answer_of_the_display_handler_does_what_it_says(GErrorUserResponseEnum a_answer, int a_asked, bool a_done)
        {
            GScriptEngine engine = TestUtil.Engine(("main.adt", TwoFailures));
            int asked = 0;
            engine.OnDisplayRequred = r =>
            {
                Assert.Equal(GRequrementEnum.Display_Error, r.type);
                // MainLoop runs the command again, which now finds the variable.
                if (++asked == 1 && a_answer == GErrorUserResponseEnum.MainLoop)
                    engine.AdtEvalEng.SetVar("Var.missing", 5);
                // The second call always answers Continue, so only Continue reaches two calls. The
                // other answers stop, skip or fix the second failure after one call.
                return new GAdtDisplayResponse { ErrorUserResponse = asked == 2 ? GErrorUserResponseEnum.Continue : a_answer };
            };

            // ErrorStop turns the failure into an exception out of Run instead of a false result.
            if (a_answer == GErrorUserResponseEnum.ErrorStop)
                Assert.Throws<GAdtInvalidArgumentException>(() => engine.Run());
            else
                Assert.Equal(a_done, engine.Run());
            Assert.Equal(a_asked, asked);
            Assert.Equal(a_done, engine.AdtEvalEng.TestVar("Var.done"));
            if (a_answer == GErrorUserResponseEnum.MainLoop)
                Assert.Equal(5, engine.AdtEvalEng.GetVar("Var.x"));
        }

        [Theory]
        [InlineData(true, false)]
        [InlineData(false, false)]
        [InlineData(true, true)]
        public void On_error_handler_swallows_or_rethrows_the_error(bool a_swallow, bool a_out)
        {
            // The handler records the error number and returns Var.swallow; a later ON_ERROR(OUT)
            // switches it off again.
            GScriptEngine engine = TestUtil.Engine(("main.adt", "--##ON_ERROR(IN) INCLUDE handler.adt;;\n" + (a_out ? "--##ON_ERROR(OUT);;\n" : "") + "--##LET Var.x = Var.missing;;\n"),
                ("handler.adt", "--##LET Var.got = Var.error_number;;\n--##RETURN(Var.swallow);;\n"));
            engine.AdtEvalEng.SetVar("Var.swallow", a_swallow);

            if (a_swallow && !a_out)
            {
                Assert.False(engine.MainRun(new GAdtRunContext { revize = "1.2.3.4" }));
                Assert.Equal(21300125, engine.AdtEvalEng.GetVar("Var.got"));
                Assert.Equal("1.2.3", engine.AdtEvalEng.GetVar("Var.app_verze"));
            }
            else
            {
                // A null context is accepted, and the error reaches the caller when the handler
                // does not swallow it or is switched off.
                Assert.Throws<GAdtInvalidArgumentException>(() => engine.MainRun(null));
            }
        }

        [Fact]
        public void Messagebox_and_stop_go_to_the_display_handler_in_a_gui_and_print_or_end_without_one()
        {
            string script = "--##MESSAGEBOX('hello ' + 1);;\n--##STOP\n--##LET Var.after = 1;;\n";
            foreach (GErrorUserResponseEnum answer in new[] { GErrorUserResponseEnum.Continue, GErrorUserResponseEnum.Stop })
            {
                GScriptEngine engine = TestUtil.Engine(("main.adt", script));
                List<string> shown = new List<string>();
                // In GUI mode both the box, as type OK, and STOP go to the handler, and its answer
                // decides whether the script goes on.
                engine.is_gui = true;
                engine.OnDisplayRequred = r => { shown.Add(r.type + ":" + r.text); return new GAdtDisplayResponse { ErrorUserResponse = answer }; };
                Assert.Equal(answer == GErrorUserResponseEnum.Continue, engine.Run());
                Assert.Equal("OK:hello 1", shown[0]);
                Assert.Equal(2, shown.Count);
                Assert.Equal(answer == GErrorUserResponseEnum.Continue, engine.AdtEvalEng.TestVar("Var.after"));
            }

            // Without a GUI the box text is printed and STOP ends the script, so 'after' is never
            // printed.
            Assert.Equal("hello 1\n", TestUtil.RunPrinting(script + "--## Print_Ln('after');;\n"));
        }

        /// <summary>
        /// Columns: the setting, whether the first LET is logged, and whether the error file gets
        /// the error number and the failing command.
        /// </summary>
        [Theory]
        [InlineData("", true, true, true)]
        [InlineData("--##LET Var.log_all = FALSE;;\n", false, true, true)]
        [InlineData("--##ERROR NEPIS;;\n", true, false, false)]
        [InlineData("--##NEPIS(21300217);;\n", true, false, true)]
        public void Commands_and_errors_are_logged_as_the_settings_say(string a_setting, bool a_all, bool a_number, bool a_text)
        {
            string dir = TestUtil.TempDir();
            string log = Path.Combine(dir, "log.txt"), err = Path.Combine(dir, "err.txt");
            // Assigning Var.today fails as invalid syntax with number 21300217, so every case
            // throws after writing its log.
            Assert.Throws<GAdtInvalidSyntaxException>(() => GScriptEngine.Run(a_setting + "--##LET Var.a = 1;;\n--##LET Var.today = 2;;\n",
                new Dictionary<string, object> { { "log_file", log }, { "err_file", err } }));

            // The error file may never be created, so a missing file counts as empty.
            string log_text = File.ReadAllText(log), err_text = File.Exists(err) ? File.ReadAllText(err) : "";
            Assert.Equal(a_all, log_text.Contains("--##LET Var.a = 1"));
            // The failing command is logged even with log_all off.
            Assert.Contains("--##LET Var.today = 2", log_text);
            Assert.Equal(a_number, err_text.Contains("ADT-21300217"));
            Assert.Equal(a_text, err_text.Contains("Var.today"));
        }

        [Fact]
        public void Callbacks_reach_the_caller()
        {
            GScriptEngine engine = TestUtil.Engine(("main.adt", "--##LET Var.x = 1;;\n--##LET Var.y = Var.missing;;\n"));
            List<string> seen = new List<string>();
            engine.BeforCommandExecute = c => seen.Add("before " + c.command_text);
            engine.AfterCommandExecuted = c => seen.Add("after " + c.command_text);
            // c.Error holds the GAdtException, whose number is appended.
            engine.AfterCommandExecutedWithError = c => seen.Add("error " + c.command_text + " " + (c.Error as GAdtException).AdtErrNumber);
            engine.AfterVarValueChanged = v => seen.Add("var " + v.name + "=" + v.value + " " + v.scope);
            // Continue lets Run return true after the second command fails.
            engine.OnDisplayRequred = r => new GAdtDisplayResponse { ErrorUserResponse = GErrorUserResponseEnum.Continue };

            Assert.True(engine.Run());
            // The order is before, the variable change with its scope, then after. The failing
            // command gets before and error but no after. Bookkeeping variables named Var.akt*,
            // Var.last* and Var.total* are filtered out.
            Assert.Equal(new[] { "before --##LET Var.x = 1", "var Var.x=1 LOCAL", "after --##LET Var.x = 1", "before --##LET Var.y = Var.missing", "error --##LET Var.y = Var.missing 21300125" },
                seen.FindAll(s => !s.StartsWith("var Var.akt") && !s.StartsWith("var Var.last") && !s.StartsWith("var Var.total")));
        }
    }
}
