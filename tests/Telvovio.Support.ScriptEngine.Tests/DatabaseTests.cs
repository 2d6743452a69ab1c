/*
 * Integration tests that run scripts against a live database opened through TestUtil. They cover
 * connecting and the change callback, and SQL commands with bound :Var values. They also cover
 * select output, LET into variables and row objects, and transaction commands, where a second
 * connection shows what is visible outside the engine's session. Each test recreates its table
 * first, so reruns start empty.
 */
using System.Collections.Generic;
using System.Data.Common;
using Telvovio.Support.AdtScriptSourceManager;
using Telvovio.Support.Database;
using Telvovio.Support.EvaluationEngine;
using Xunit;

namespace Telvovio.Support.ScriptEngine.Tests
{
    public class DatabaseTests
    {
        /// <summary>
        /// Returns the first column of the first row and disposes the reader; the query is expected
        /// to return a row.
        /// </summary>
        private static object Scalar(GDatabase a_db, string a_sql)
        {
            using (DbDataReader r = a_db.ExecuteReader(a_sql, null))
            {
                r.Read();
                return r.GetValue(0);
            }
        }

        [Fact]
        public void DbConnect_connects_and_tells_the_caller_and_wrong_credentials_fail()
        {
            GScriptEngine engine = TestUtil.Engine(("main.adt", ""));
            List<string> changed = new List<string>();
            // Collects each profile/login pair the engine reports after it changes database.
            engine.AfterDatabaseChanged = (profile, login) => changed.Add(profile + "/" + login);

            // A wrong password returns false rather than throwing. It leaves the engine
            // disconnected and fires no callback, as the single entry checked below shows.
            Assert.False(engine.DbConnect("local", "adt", "wrong"));
            Assert.False(engine.Database.Connected);
            Assert.True(engine.DbConnect("local", "adt", "adt"));
            Assert.True(engine.Database.Connected);
            Assert.Equal(new[] { "local/adt" }, changed);
            // A successful connect also exposes the profile and login as script variables.
            Assert.Equal("local", engine.AdtEvalEng.GetVar("Var.profile"));
            Assert.Equal("adt", engine.AdtEvalEng.GetVar("Var.login"));

            using (GDatabase db = TestUtil.Connect())
            {
                // The static Run binds dictionary entry a as Var.a, so the select gives 1 + 2 = 3.
                // The result dictionary is keyed by the name without its Var. prefix.
                Assert.Equal(3L, System.Convert.ToInt64(GScriptEngine.Run("--##DEFINE Var.n vOINT8;;\n--##LET Var.n = (select 1 + :Var.a);;\n", new Dictionary<string, object> { { "a", 2 } }, db)["n"]));
                // A database passed in from outside stays open after Run, so the caller keeps
                // owning it.
                Assert.True(db.Connected);

                GAdtScriptSourceManagerMemory manager = new GAdtScriptSourceManagerMemory(new Dictionary<string, string> { { "main.adt", "--##LET Var.n = (select :Var.a * 2);;\n" } });
                GScriptEngine engine2 = new GScriptEngine(manager, manager.MakeAdtScriptReader("main.adt"), System.Threading.CancellationToken.None, new Dictionary<string, object> { { "a", 4 } }, db);
                Assert.True(engine2.Run());
                Assert.Equal(8L, System.Convert.ToInt64(engine2.AdtEvalEng.GetVar("Var.n")));
                // Disposing an engine built on a passed-in database likewise leaves that
                // connection open.
                engine2.Dispose();
                Assert.True(db.Connected);
            }
        }

        [Fact]
        public void Sql_commands_run_with_bound_values()
        {
            // The first drop can fail on a fresh database, so errors are ignored only around it
            // and STOP is restored before create.
            GScriptEngine engine = TestUtil.Connected("--##ERROR IGNORE;;\ndrop table t_cmd;;\n--##ERROR STOP;;\ncreate table t_cmd (id int, name varchar(20));;\n"
                + "insert into t_cmd values (:Var.x, 'it''s') -- first row\n;;\ninsert into t_cmd values (:VAL.(Var.x + 1), \"b\");;\n"
                + "--##LET Var.ins = Var.last_sql_cmd;;\n--##LET Var.sq = (select name from t_cmd where name = 'it''s');;\nupdate t_cmd set name = 'u' where id >= :Var.x;;\n--##LET Var.upd = Var.sqlnrows;;\n"
                + "delete from t_cmd where id = 6;;\n--##LET Var.del = Var.sqlnrows;;\n--##LET Var.n = (select count(*) from t_cmd);;\ndrop table t_cmd;;\n");
            // Set before Run, so :Var.x binds 5 and :VAL.(Var.x + 1) evaluates to 6.
            engine.AdtEvalEng.SetVar("Var.x", 5);

            Assert.True(engine.Run());
            // Var.last_sql_cmd holds the second insert as sent. The bound expression appears as
            // parameter @Bin_cv000001, while "b" stays literal.
            Assert.Equal("insert into t_cmd values (@Bin_cv000001, \"b\")", engine.AdtEvalEng.GetVar("Var.ins"));
            Assert.Equal("it's", engine.AdtEvalEng.GetVar("Var.sq"));
            // Ids 5 and 6 both satisfy id >= 5, so the update counts 2. Deleting id 6 counts 1,
            // leaving one row, which count(*) returns as a long.
            Assert.Equal(2, engine.AdtEvalEng.GetVar("Var.upd"));
            Assert.Equal(1, engine.AdtEvalEng.GetVar("Var.del"));
            Assert.Equal(1L, engine.AdtEvalEng.GetVar("Var.n"));
        }

        [Fact]
        public void Select_prints_and_let_fills_variables_and_rows()
        {
            // Var.r is declared as VTADODB_CONNECTION and then receives a one-row select, which
            // the asserts read back as a GAdtDataRow.
            GScriptEngine engine = TestUtil.Connected("--##DEFINE Var.r VTADODB_CONNECTION;;\nselect 1 as a, 'x' as b union select 2, null;;\n"
                + "--##LET Var.a, Var.b = (select 7, 'seven');;\n--##LET Var.r = (select 3 as id, 'three' as Name);;\n--##LET Var.name = Var.r.name;;\n"
                + "--##LET Var.r.name = 'changed';;\n--##LET Var.c = (select 1 from dual where 1 = 0);;\n--##LET Var.code = Var.sqlcode;;\n");
            string out_file = System.IO.Path.Combine(TestUtil.TempDir(), "out.txt");
            // With Var.out_file set, the plain select's output goes to that file.
            engine.AdtEvalEng.SetVar("Var.out_file", out_file);

            Assert.True(engine.Run());
            // The output is a header line, then one line per row joined by |, with NULL as an
            // empty field. Carriage returns are stripped so the check ignores line-ending style.
            Assert.Equal("a|b\n1|x\n2|\n", System.IO.File.ReadAllText(out_file).Replace("\r", ""));
            Assert.Equal(7L, System.Convert.ToInt64(engine.AdtEvalEng.GetVar("Var.a")));
            Assert.Equal("seven", engine.AdtEvalEng.GetVar("Var.b"));
            // The column was aliased Name, yet Var.r.name finds it, so field lookup ignores case.
            Assert.Equal("three", engine.AdtEvalEng.GetVar("Var.name"));
            Assert.Equal("changed", ((GAdtDataRow)engine.AdtEvalEng.GetVar("Var.r"))["name"]);
            // A select with no rows leaves Var.c null and sets Var.sqlcode to 100.
            Assert.Null(engine.AdtEvalEng.GetVar("Var.c"));
            Assert.Equal(100, engine.AdtEvalEng.GetVar("Var.code"));

            // Two targets against one selected column raise GAdtInvalidArgumentException.
            Assert.Throws<GAdtInvalidArgumentException>(() => TestUtil.Connected("--##LET Var.a, Var.b = (select 1);;\n").Run());
        }

        [Fact]
        public void Work_is_kept_until_commit_and_undone_by_rollback()
        {
            using (GDatabase other = TestUtil.Connect())
            {
                // A separate connection sees only what the engine's session has committed.
                other.ExecuteNonQuery("drop table if exists t_tx", null);
                other.ExecuteNonQuery("create table t_tx (id int)", null);
                GScriptEngine engine = TestUtil.Connected("begin work;;\ninsert into t_tx values (1);;\n--##ROLLBACK;;\ninsert into t_tx values (2);;\n"
                    + "--##LET Var.cid = (select connection_id());;\n--##COMMIT;;\ninsert into t_tx values (3);;\nrollback;;\n"
                    + "insert into t_tx values (4);;\ncommit;;\n--##RECONNECT;;\n--##LET Var.cid2 = (select connection_id());;\n");
                List<object> seen = new List<object>();
                // This runs before each command, so every snapshot shows the table just before the
                // COMMIT or RECONNECT takes effect. The plain SQL commit also counts as COMMIT,
                // which gives three snapshots.
                engine.BeforCommandExecute = c =>
                {
                    if (c.command_type == "COMMIT" || c.command_type == "RECONNECT")
                        seen.Add(Scalar(other, "select group_concat(id order by id) from t_tx"));
                };

                Assert.True(engine.Run());
                // Trace: --##ROLLBACK undoes 1. Before --##COMMIT nothing is visible, so
                // group_concat gives null. The plain rollback undoes 3. Before the plain commit
                // only 2 is visible, and before RECONNECT both 2 and 4 are.
                Assert.Equal(new object[] { System.DBNull.Value, "2", "2,4" }, seen);
                // RECONNECT opens a new session, so connection_id() differs.
                Assert.NotEqual(engine.AdtEvalEng.GetVar("Var.cid"), engine.AdtEvalEng.GetVar("Var.cid2"));
                other.ExecuteNonQuery("drop table t_tx", null);
            }
        }
    }
}
