/*
 * Tests how the script engine handles SQL failures against the local database. They cover error
 * settings that let a failing statement be passed over or stop the run, TRY/CATCH, errors
 * signalled by a stored procedure, reconnecting after a killed connection, and SQL with no
 * database. Each test builds an engine through TestUtil.Connected, runs it, then reads script
 * variables back through AdtEvalEng.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Telvovio.Support.Database;
using Telvovio.Support.EvaluationEngine;
using Xunit;

namespace Telvovio.Support.ScriptEngine.Tests
{
    public class SqlErrorTests
    {
        [Theory]
        [InlineData("--##ERROR IGNORE;;\n", true)]
        [InlineData("--##IGNORE(-1050;-1146);;\n", true)]
        [InlineData("", false)]
        public void A_failing_statement_sets_the_sql_variables_and_stops_or_is_passed_over(string a_setting, bool a_goes_on)
        {
            // The inline setting sits just before the insert into the missing table. The LET lines
            // after it copy the sql variables so the test can read them once the run ends.
            GScriptEngine engine = TestUtil.Connected("create temporary table t_err (id int);;\ninsert into t_err values (1);;\n" + a_setting
                + "insert into t_missing values (1);;\n--##LET Var.code = Var.sqlcode;;\n--##LET Var.dbcode = Var.sqldbcode;;\n--##LET Var.text = Var.sqlerrtext;;\n"
                + "--##LET Var.n = (select count(*) from t_err);;\n");

            if (a_goes_on)
            {
                Assert.True(engine.Run());
                // The engine's code is the negated database error number: -1146 against 1146.
                Assert.Equal(-1146, engine.AdtEvalEng.GetVar("Var.code"));
                Assert.Equal(1146, engine.AdtEvalEng.GetVar("Var.dbcode"));
                Assert.Contains("t_missing", (string)engine.AdtEvalEng.GetVar("Var.text"));
                // A count of 1 shows the run went on past the failure, and the earlier insert into
                // t_err was kept.
                Assert.Equal(1L, engine.AdtEvalEng.GetVar("Var.n"));
            }
            else
            {
                GDBException exc = Assert.Throws<GDBException>(() => engine.Run());
                Assert.Equal(-1146, exc.SqlErrNumber);
                // With no setting, Run throws, yet sqlcode is already set when the exception
                // leaves.
                Assert.Equal(-1146, engine.AdtEvalEng.GetVar("Var.sqlcode"));
            }
        }

        [Fact]
        public void A_failing_statement_lands_in_catch_and_a_signal_comes_through_the_spl_error()
        {
            GScriptEngine engine = TestUtil.Connected("--##TRY\nselect * from t_missing;;\n--##CATCH(e)\n--##LET Var.caught = Var.error_number;;\n--##ENDTRY\n"
                + "drop procedure if exists p_signal;;\ncreate procedure p_signal() begin signal sqlstate '45000' set message_text = 'own error', mysql_errno = 30001; end;;\n"
                + "call p_signal();;\n");

            // The CATCH block handles the first failure. The procedure call after ENDTRY has no
            // handler, so its mysql_errno and message_text come out through the SPL error.
            GDBException exc = Assert.Throws<GDBSplException>(() => engine.Run());
            Assert.Equal(-1146, engine.AdtEvalEng.GetVar("Var.caught"));
            GSplError spl = ((IGSplException)exc).SplError;
            Assert.Equal(30001, spl.ErrCode);
            Assert.Equal("own error", spl.TxtErr);
        }

        [Fact]
        public void A_lost_connection_is_restored_and_the_command_runs_again()
        {
            GScriptEngine engine = TestUtil.Connected("--##LET Var.cid = (select connection_id());;\n--##LET Var.cid2 = (select connection_id());;\n");
            using (GDatabase other = TestUtil.Connect())
            {
                bool killed = false;
                engine.BeforCommandExecute = c =>
                {
                    // The assignment inside the condition sets the flag, so the kill happens only
                    // once, before the command that reads cid2.
                    if (c.command_text.Contains("cid2") && !killed && (killed = true))
                        other.ExecuteNonQuery("kill " + engine.AdtEvalEng.GetVar("Var.cid"), null);
                };
                Assert.True(engine.Run());
            }
            // Different ids show that the second LET ran on a new connection.
            Assert.NotEqual(Convert.ToInt64(engine.AdtEvalEng.GetVar("Var.cid")), Convert.ToInt64(engine.AdtEvalEng.GetVar("Var.cid2")));

            // A command that loses its connection each time fails after the reconnects are used up.
            Task<Exception> killing = Task.Run(() => Record.Exception(() => TestUtil.Connected("kill connection_id();;\n").Run()));
            // The 30-second wait makes the test fail instead of hanging if the reconnects never
            // run out.
            Assert.True(killing.Wait(30000));
            Assert.IsType<GDBException>(killing.Result);

            // A MULTITASK worker restores its own connection, and the caller's open work stays.
            engine = TestUtil.Connected("create or replace table t_once (id int);;\ncreate or replace table t_keep (id int);;\n"
                + "create or replace procedure p_once() begin if not exists (select 1 from t_once) then insert into t_once values (1); kill connection_id(); end if; end;;\n"
                + "insert into t_keep values (1);;\n--##MULTITASK START 1;;\ncall p_once();;\n--##MULTITASK STOP;;\n--##LET Var.kept = (select count(*) from t_keep);;\n");
            // p_once kills its connection only on the first call, because it inserts into t_once
            // first. The rerun finds that row and returns.
            Assert.True(engine.Run());
            Assert.Equal(1L, engine.AdtEvalEng.GetVar("Var.kept"));
        }

        [Fact]
        public void A_sql_command_with_no_database_fails()
        {
            // No database is passed, so the SQL line has no connection to run on.
            Assert.Throws<GAdtSqlNoConnectException>(() => GScriptEngine.Run("select 1;;\n", new Dictionary<string, object>()));
        }
    }
}
