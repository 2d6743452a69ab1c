/*
 * Tests the file and list script commands against a live database. UNLOAD and OUTPUT write a table
 * to delimited files, and LOAD reads one back. List_From_Select collects a first column from one
 * or more schemas, and MULTITASK spreads a block of commands over worker connections. Each test
 * builds the script as a string and sets engine variables with SetVar before Run. It then checks
 * results through GetVar or the files the script wrote.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Telvovio.Support.Database;
using Telvovio.Support.EvaluationEngine;
using Xunit;

namespace Telvovio.Support.ScriptEngine.Tests
{
    public class FileListTaskTests
    {
        [Fact]
        public void Unload_and_output_write_rows_and_load_reads_them_back()
        {
            string dir = TestUtil.TempDir();
            // The `@(dir)` attributes are filled from Var.dir when each command is read, which is
            // why Var.dir is set before Run.
            GScriptEngine engine = TestUtil.Connected("create temporary table t_unl (id int, name varchar(20));;\ninsert into t_unl values (1, 'a'), (2, null);;\n"
                + "UNLOAD TO '@(dir)/a.unl' select * from t_unl order by id;;\nOUTPUT TO '@(dir)/b.unl' DELIMITER ';' select * from t_unl order by id;;\n"
                + "create temporary table t_load (id int, name varchar(20));;\nLOAD FROM '@(dir)/a.unl' INSERT INTO t_load;;\n--##LET Var.loaded = Var.sqlnrows;;\n"
                + "--##LET Var.ids, Var.names = (select group_concat(id order by id), group_concat(coalesce(name, 'NULL') order by id) from t_load);;\n");
            engine.AdtEvalEng.SetVar("Var.dir", dir);

            Assert.True(engine.Run());
            // With the default `|` delimiter every field is followed by the delimiter, the last
            // one too, and NULL is written as an empty field. So row (2, null) becomes `2||`.
            Assert.Equal("1|a|\n2||\n", File.ReadAllText(Path.Combine(dir, "a.unl")));
            // OUTPUT produces the same layout with the delimiter given by DELIMITER.
            Assert.Equal("1;a;\n2;;\n", File.ReadAllText(Path.Combine(dir, "b.unl")));
            // After LOAD, Var.sqlnrows holds the number of rows inserted, here 2.
            Assert.Equal(2, engine.AdtEvalEng.GetVar("Var.loaded"));
            Assert.Equal("1,2", engine.AdtEvalEng.GetVar("Var.ids"));
            // The empty name field of `2||` is loaded as NULL, which coalesce turns into 'NULL'.
            Assert.Equal("a,NULL", engine.AdtEvalEng.GetVar("Var.names"));
        }

        [Fact]
        public void List_from_select_gives_the_first_column_from_each_listed_database()
        {
            using (GDatabase db = TestUtil.Connect())
            {
                foreach (string schema in new[] { "adt", "adt2" })
                {
                    // Both schemas get a t_list table: adt holds 1 and 2, adt2 holds 3. The values
                    // in the results therefore show which schemas were queried.
                    db.ExecuteNonQuery("create or replace table " + schema + ".t_list (id int)", null);
                    db.ExecuteNonQuery("insert into " + schema + ".t_list values (" + (schema == "adt" ? "1), (2" : "3") + ")", null);
                }
                // The rows are committed so the engine's own connection can see them.
                db.Commit();
            }
            // With an empty list `()`, only the current schema is read, giving [1, 2], so Var.b is
            // 2. With `(adt, adt2)` the lists are joined as [1, 2, 3]. The bare directive writes 3
            // * 10 to the file named by Var.out_file.
            GScriptEngine engine = TestUtil.Connected("--##LET Var.l = List_From_Select((), select id from t_list order by id);;\n--##LET Var.a, Var.b = Var.l;;\n"
                + "--##LET Var.both = List_From_Select((adt, adt2), select id from t_list order by id);;\n--## List_From_Select((adt2), select id * 10 from t_list);;\n");
            string out_file = Path.Combine(TestUtil.TempDir(), "out.txt");
            engine.AdtEvalEng.SetVar("Var.out_file", out_file);

            Assert.True(engine.Run());
            Assert.Equal(2, engine.AdtEvalEng.GetVar("Var.b"));
            Assert.Equal(new List<object> { 1, 2, 3 }, engine.AdtEvalEng.GetVar("Var.both"));
            Assert.Equal("30\n", File.ReadAllText(out_file).Replace("\r", ""));
        }

        [Fact]
        public void Multitask_runs_the_block_on_workers_with_their_own_connections()
        {
            StringBuilder script = new StringBuilder("create or replace table t_task (id int, task int, conn bigint);;\ncommit;;\n--##MULTITASK START 2;;\n");
            // Each insert waits a little, so both workers take some of them.
            for (int i = 1; i <= 10; i++)
                script.Append("insert into t_task select " + i + ", :Var.task_id, connection_id() from dual where sleep(0.3) = 0;;\n");
            // The final query counts only rows written by connections other than the main one.
            script.Append("--## Print_Ln('task ' + Var.task_id);;\n--##MULTITASK STOP;;\n--##LET Var.n, Var.conns = (select count(*), count(distinct conn) from t_task where conn <> connection_id());;\n");
            GScriptEngine engine = TestUtil.Connected(script.ToString());
            string out_file = Path.Combine(TestUtil.TempDir(), "out.txt");
            engine.AdtEvalEng.SetVar("Var.out_file", out_file);

            Assert.True(engine.Run());
            // The file holds exactly one line, so the Print_Ln in the block ran once, on worker 1
            // or 2.
            Assert.Matches("^task [12]\n$", File.ReadAllText(out_file).Replace("\r", ""));
            // The result is 10 when every insert ran on a worker connection, and conns is 2 when
            // both workers took part. Both counts come back as long.
            Assert.Equal(10L, engine.AdtEvalEng.GetVar("Var.n"));
            Assert.Equal(2L, engine.AdtEvalEng.GetVar("Var.conns"));

            // An SQL error inside a worker ends Run with a GDBException that carries the server's
            // error number.
            Exception exc = Assert.ThrowsAny<Exception>(() => TestUtil.Connected("--##MULTITASK START 2;;\ninsert into t_missing values (1);;\n--##MULTITASK STOP;;\n").Run());
            Assert.Equal(-1146, ((GDBException)exc).SqlErrNumber);

            // RETURN in a worker stops the block, also with the queue full, and the script after
            // it; a read error ends the block with that error.
            script = new StringBuilder("--##MULTITASK START 1;;\n--##RETURN;;\n");
            // 150 commands follow the RETURN, so the block still has commands waiting when the
            // worker returns.
            for (int i = 0; i < 150; i++)
                script.Append("--##LET Var.i = 1;;\n");
            engine = TestUtil.Engine(("main.adt", script + "--##MULTITASK STOP;;\n--##LET Var.after = 1;;\n"));
            // Run is started on a separate task and waited on for at most 30 seconds, so a hang
            // fails the test instead of blocking it.
            Task<bool> returning = Task.Run(() => engine.Run());
            Assert.True(returning.Wait(30000));
            // Run returns false after RETURN, and the LET after MULTITASK STOP never runs.
            Assert.False(returning.Result);
            Assert.False(engine.AdtEvalEng.TestVar("Var.after"));

            engine = TestUtil.Engine(("main.adt", "--##MULTITASK START 2;;\n--##LET Var.i = 1;;\n--#FOO x;;\n--##MULTITASK STOP;;\n"));
            // The display handler answers the syntax-error request for `--#FOO x` with an empty
            // response, and Run still ends with GAdtInvalidSyntaxException.
            engine.OnDisplayRequred = r => new GAdtDisplayResponse();
            Task<Exception> failing = Task.Run(() => Record.Exception(() => engine.Run()));
            Assert.True(failing.Wait(30000));
            Assert.IsType<GAdtInvalidSyntaxException>(failing.Result);
        }
    }
}
