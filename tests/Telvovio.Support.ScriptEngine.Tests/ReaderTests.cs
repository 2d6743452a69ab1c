/*
 * Tests how scripts are read into commands without running them. ReadNextCommand sorts directive
 * and SQL commands and rewrites SQL text into placeholders, with a symbol table for each command.
 * It also replaces `@(...)` attributes and hands syntax errors to the display handler. The memory,
 * disk and resource source managers are checked to yield the same commands from the same script.
 */
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using Telvovio.Support.AdtScriptSourceManager;
using Telvovio.Support.EvaluationEngine;
using Xunit;
using static Telvovio.Support.EvaluationEngine.GAdtCommand;

namespace Telvovio.Support.ScriptEngine.Tests
{
    public class ReaderTests
    {
        /// <summary>
        /// Calls ReadNextCommand until it returns null, collecting every command of the script
        /// without executing any.
        /// </summary>
        private static List<GAdtCommand> ReadAll(GScriptEngine a_engine)
        {
            List<GAdtCommand> result = new List<GAdtCommand>();
            GAdtCommand c;
            while ((c = a_engine.ReadNextCommand()) != null)
                result.Add(c);
            return result;
        }

        [Fact]
        public void Script_is_read_into_directives_and_sql_with_symbols()
        {
            string script = "--##LET Var.x = 1;;\n--##IF Var.x = 1 THEN\n--##DO_WHILE Var.x < 3 LOOP\n--##END_LOOP\n--##ELSE\n--##ENDIF\n"
                + "--##TRY\n--##CATCH(e)\n--##ENDTRY\ninsert into t -- note\n values (:Var.x, 'a');;\nselect N'b', \"c\", :VAL.(Var.x + 1) from t;;\n"
                + "select :Vab;;\nselect 12";
            List<GAdtCommand> commands = ReadAll(TestUtil.Engine(("main.adt", script)));

            // DO_WHILE is reported as WHILE and END_LOOP as ENDLOOP, while SQL commands take their
            // first keyword in upper case.
            Assert.Equal(new[] { "LET", "IF", "WHILE", "ENDLOOP", "ELSE", "ENDIF", "TRY", "CATCH", "ENDTRY", "INSERT", "SELECT", "SELECT", "SELECT" }, commands.ConvertAll(c => c.command_type));
            Assert.All(commands.GetRange(0, 9), c => Assert.Equal(CommandBaseTypeEnum.AdtCommand, c.command_base_type));
            // Directive text keeps its `--##` prefix but loses the `;;` that ended it.
            Assert.Equal("--##IF Var.x = 1 THEN", commands[1].command_text);
            Assert.Equal("--##DO_WHILE Var.x < 3 LOOP", commands[2].command_text);
            Assert.Equal("--##CATCH(e)", commands[7].command_text);

            GAdtCommand insert = commands[9];
            Assert.Equal(CommandBaseTypeEnum.SqlCommand, insert.command_base_type);
            // The comment becomes a Com. symbol holding " note", `:Var.x` a Bin. symbol holding
            // the variable name, and 'a' a Con. symbol holding the unquoted text.
            Assert.Equal("insert into t Com._cp000001\n values (Bin._ca000001, Con._csa00003)", insert.command_text);
            Assert.Equal(" note", insert.symbols["Com._cp000001"]);
            Assert.Equal("Var.x", insert.symbols["Bin._ca000001"]);
            Assert.Equal("a", insert.symbols["Con._csa00003"]);

            GAdtCommand select = commands[10];
            // N'b' keeps its N outside the Con. placeholder, the double-quoted "c" also becomes a
            // Con. symbol, and `:VAL.(...)` becomes a Bin. symbol holding the whole expression.
            Assert.Equal("select NCon._csn00001, Con._csu00002, Bin._cv000001 from t", select.command_text);
            Assert.Equal("VAL.(Var.x + 1)", select.symbols["Bin._cv000001"]);
            // A three-letter name after ':' stays text and the ';;' after it still ends the
            // command; the last command needs no separator and keeps its last character.
            Assert.Equal("select :Vab", commands[11].command_text);
            Assert.Equal("select 12", commands[12].command_text);
        }

        [Fact]
        public void Attribute_is_replaced_by_the_variable_and_an_unknown_one_is_a_hard_error()
        {
            GScriptEngine engine = TestUtil.Engine(("main.adt", "--##LET Var.y = @(name) + 1;;\n--##LET Var.z = @(nope);;\n"));
            engine.AdtEvalEng.SetVar("Var.name", 41);

            // The attribute is replaced by the current value of Var.name while reading, so the
            // text reads "41 + 1" and is not yet evaluated.
            Assert.Equal("--##LET Var.y = 41 + 1", engine.ReadNextCommand().command_text);
            // No Var.nope exists, so reading the next command throws with HardError set.
            GAdtInvalidArgumentException exc = Assert.Throws<GAdtInvalidArgumentException>(() => engine.ReadNextCommand());
            Assert.True(exc.HardError);
        }

        [Theory]
        [InlineData("--##LET Var.x = 'abc;;\n", 21300101)]
        [InlineData("--##LET Var.x = 1;;\n--#FOO x;;\n", 21300195)]
        [InlineData("--##LET Var.x = 1;;\n - x;;\n", 21300105)]
        public void Syntax_errors_reach_the_display_handler_with_their_position(string a_script, int a_number)
        {
            GScriptEngine engine = TestUtil.Engine(("main.adt", a_script));
            GAdtDisplayRequest shown = null;
            // The handler stores the request and returns an empty response. The exception is still
            // thrown, and the request holds the same command object as the exception.
            engine.OnDisplayRequred = r => { shown = r; return new GAdtDisplayResponse(); };

            GAdtInvalidSyntaxException exc = Assert.Throws<GAdtInvalidSyntaxException>(() => ReadAll(engine));
            Assert.Equal(a_number, exc.AdtErrNumber);
            Assert.Equal(GRequrementEnum.ERROR, shown.type);
            Assert.Same(exc.AdtCommand, shown.command);
            Assert.Equal(1, exc.AdtCommand.to_line);
        }

        [Fact]
        public void The_three_source_managers_give_the_same_commands()
        {
            string script = File.ReadAllText(Path.Combine(TestUtil.SourceDir, "Scripts", "res_main.adt"));
            string dir = TestUtil.TempDir(("disk.adt", script));
            GAdtScriptSourceManagerMemory memory = new GAdtScriptSourceManagerMemory(new Dictionary<string, string> { { "mem.adt", script } });
            GAdtScriptSourceManagerDisk disk = new GAdtScriptSourceManagerDisk(Path.Combine(dir, "disk.adt"));
            GAdtScriptSourceManagerResource resource = new GAdtScriptSourceManagerResource(Assembly.GetExecutingAssembly(), "Telvovio.Support.ScriptEngine.Tests", "Scripts", "res_main.adt");

            List<string> expected = null;
            foreach (IGAdtScriptSourceManager manager in new IGAdtScriptSourceManager[] { memory, disk, resource })
            {
                // Each manager starts from its own MainFileScriptName, and the texts read through
                // the first manager become the expected list for the other two.
                GScriptEngine engine = new GScriptEngine(manager, manager.MakeAdtScriptReader(manager.MainFileScriptName), CancellationToken.None);
                List<string> texts = ReadAll(engine).ConvertAll(c => c.command_text);
                expected = expected ?? texts;
                Assert.Equal(expected, texts);
                // Var.script_source is already set from the manager's ScriptSource when the engine
                // is built, before any command is read.
                Assert.Equal(manager.ScriptSource, engine.AdtEvalEng.GetVar("Var.script_source"));
            }
            // res_main.adt reads as six commands.
            Assert.Equal(6, expected.Count);
            // For the disk manager, Var.file_name holds the file name alone, without its
            // directory.
            Assert.Equal("disk.adt", new GScriptEngine(disk, disk.MakeAdtScriptReader(disk.MainFileScriptName), CancellationToken.None).AdtEvalEng.GetVar("Var.file_name"));
        }
    }
}
