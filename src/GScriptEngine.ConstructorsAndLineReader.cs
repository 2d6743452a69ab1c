/*
 * Sets up a script engine around a new evaluation engine, and reads the script one line at a time
 * while a block end is being searched for. The first constructor builds a top-level engine: it
 * wires the engine's callbacks, creates a private temp directory and seeds default variables for
 * file location, encoding, environment, SQL status, logging and date. Two overloads chain to it
 * and then apply caller-supplied values. The child-engine constructor instead inherits timers, the
 * script stack, task id and several callbacks from a parent, and resolves the file location
 * through the source manager. ReadNextCommand picks one of two readers and, on a syntax error,
 * logs and displays a message before rethrowing.
 */
using Telvovio.General;
using Telvovio.Support.AdtScriptSourceManager;
using Telvovio.Support.EvaluationEngine;
using System;
using System.IO;
using System.Text;
using System.Linq;
using System.Collections.Generic;
using System.Collections;
using System.Threading;
using static Telvovio.Support.EvaluationEngine.GAdtCommand;

using System.Runtime.Remoting;
using Telvovio.Support.Database;

namespace Telvovio.Support.ScriptEngine {
	public partial class GScriptEngine: IDisposable
  {

    private int _script_engine_version = 1;


    /// <summary>
    /// Not read anywhere in this part of the class.
    /// </summary>
    private int m_symbol_size = 9;


    /// <summary>
    /// Copied from the reader's script_name in every constructor shown and used to name the
    /// evaluation engine and its script stack.
    /// </summary>
    private string _script_name = "";

    /// <summary>
    /// Control-flow stacks start empty for each instance, including child engines built for nested
    /// scripts, so block nesting is never shared with a parent.
    /// </summary>
    private Stack<GWhilePoint> _while_stack = new Stack<GWhilePoint>();
    private Stack<GAdtCommand> _if_stack = new Stack<GAdtCommand>();

    private Stack<GTryCatchPoint> _try_stack = new Stack<GTryCatchPoint>();



    /// <summary>
    /// Constructor for a top-level engine: there is no parent, the command timers start at zero,
    /// and all default variables are seeded here before any overload applies its own values.
    /// </summary>
    public GScriptEngine(IGAdtScriptSourceManager a_scriptManager, IGAdtScriptReader a_AdtScriptReader, CancellationToken a_cancelation_token) 
    {
      this.total_command_time = new TimeSpan(0);
      this.total_sql_command_time = new TimeSpan(0);

      this._AdtScriptSourceManager = a_scriptManager;
      this._AdtScriptReader = a_AdtScriptReader;
      this._script_name = _AdtScriptReader.script_name;
      this._cancelation_token = a_cancelation_token;
      // A null parent marks this engine as top level; the child constructor stores its parent here
      // instead.
      this._ParentAdtScrEng = null;

      this._AdtEvalEng = new GEvaluationEngine(_cancelation_token, _script_name, false);
      this._AdtEvalEng.Script_engine_version = this.Script_engine_version;      
      this._AdtEvalEng.script_stack = this._script_name;

      this._AdtEvalEng.CacheExpressions = false;
      // The first three handlers are added with += while the rest are assigned with =; the child
      // constructor assigns all of them with =.
      this._AdtEvalEng.OnVarValueChanged += VarChanged;
      this._AdtEvalEng.OnDatabaseChanged += DatabaseChanged;
      this._AdtEvalEng.OnDisplayRequred += DisplayRequred;
      this._AdtEvalEng.OnIncludeRequred = IncludeRequred;
      this._AdtEvalEng.OnLoadScriptRequred = LoadRequred;
      this._AdtEvalEng.OnUnLoadScriptRequred = UnLoadRequred;
      this._AdtEvalEng.OnVarReadFromSqlRequred = VarReadFromSqlRequred;
      this._AdtEvalEng.OnGetFileRequred = GetFileRequred;

      // -- vytvoření jedinečného adresáře v rámci temp pro každý konkrétní skript a db spojení
      string temp_dir = Path.GetTempPath();
		  // Tries up to 50 random names under the system temp path and creates the first one that
		  // does not exist yet; the loop always runs at least once, so the initial temp path value
		  // is always replaced. If all 50 names already exist, temp_dir keeps the last candidate
		  // and no directory is created.
		  for (int i = 0; i < 50; i++)
      {
			  temp_dir = Path.GetFullPath(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName()));
			  if (!Directory.Exists(temp_dir))
        {
				  Directory.CreateDirectory(temp_dir);
				  break;
			  }
		  }

      // Real file location is used only for editor or file sources whose name is a valid, existing
      // path; for example "C:\s\a.sql" gives file_path "C:\s\" and file_name "a.sql". Any other
      // case points the variables into the new temp directory, where no such file exists yet.
      if (a_scriptManager.ScriptSource.In(new string[] {"editor", "file"}) && GFileUtils.IsValidPathCharacters(_script_name) && File.Exists(_script_name))
      {
			  _AdtEvalEng.SetVar("Var.full_file_path", _script_name);
			  _AdtEvalEng.SetVar("Var.file_path", Path.GetDirectoryName(_script_name) + "\\");
			  _AdtEvalEng.SetVar("Var.file_name", Path.GetFileName(_script_name));
		  }
      else
      {
			  _AdtEvalEng.SetVar("Var.file_path", temp_dir + "\\");
			  _AdtEvalEng.SetVar("Var.full_file_path", temp_dir + "\\" + Path.GetFileName(_script_name));
			  _AdtEvalEng.SetVar("Var.file_name", Path.GetFileName(_script_name));
		  }

      // Single-byte encodings are reported as ASCII; otherwise the body name is upper-cased with
      // hyphens removed, so "utf-8" becomes "UTF8".
      if (_AdtScriptReader.encoding.IsSingleByte == true)
      {
			  _AdtEvalEng.SetVar("Var.file_is_unicode", "false");
			  _AdtEvalEng.SetVar("Var.file_encoding", "ASCII");
		  }
      else
      {
			  _AdtEvalEng.SetVar("Var.file_is_unicode", "true");
			  _AdtEvalEng.SetVar("Var.file_encoding", _AdtScriptReader.encoding.BodyName.ToUpper().Replace("-", ""));
      }
      
			_AdtEvalEng.SetGVar("Var.script_source", _AdtScriptSourceManager.ScriptSource);
		  // adz_file_name is set in both branches; only is_adz depends on the source being "adz".
		  if (_AdtScriptSourceManager.ScriptSource == "adz")
      {
			  _AdtEvalEng.SetGVar("Var.is_adz", true);
			  _AdtEvalEng.SetGVar("Var.adz_file_name", _AdtScriptSourceManager.AdzFileName);
		  }
      else
      {
        _AdtEvalEng.SetGVar("Var.is_adz", false);
			  _AdtEvalEng.SetGVar("Var.adz_file_name", _AdtScriptSourceManager.AdzFileName);
		  }

      _AdtEvalEng.SetGVar("Var.temporary_dir", temp_dir);
		  _AdtEvalEng.SetGVar("Var.computer_name", Environment.MachineName);

		  _AdtEvalEng.SetGVar("Var.logon_name", Environment.UserName);

      // When the application parameters cannot be read (null), the three app variables are not
      // created at all rather than set to empty values.
      GRevize app_params = GAdtAppUtils.ReadAppParams();
      if (app_params != null)
      {
        _AdtEvalEng.SetGVar("Var.app_verze", app_params.VerzeTxtShort);
        _AdtEvalEng.SetGVar("Var.app_faze", app_params.Faze);
        _AdtEvalEng.SetGVar("Var.app_revize", app_params.Revize);
      }


      _AdtEvalEng.SetGVarByDatabase(null);
		  // Input and output separators both default to the two-character string ";;".
		  _AdtEvalEng.SetLVar("Var.separ_znak", ";;");
		  _AdtEvalEng.SetLVar("Var.out_separ_znak", ";;");

		  // SQL status variables start at zero or empty so scripts can read them before any SQL
		  // command has run.
		  _AdtEvalEng.SetLVar("Var.sqlcode", 0);
		  _AdtEvalEng.SetLVar("Var.sqldbcode", 0);
		  _AdtEvalEng.SetLVar("Var.sqlerrtext", "");
		  _AdtEvalEng.SetLVar("Var.sqlnrows", 0);
      // Run type and mode are stored as the enum member names, not as numbers.
      _AdtEvalEng.SetLVar("Var.run_type", VRUNTYPE.INTERPRET.ToString());
      _AdtEvalEng.SetLVar("Var.run_rezim", VRUNREZIM.ON_LINE.ToString());

		  _AdtEvalEng.SetLVar("Var.unl_unicode", true);
		  _AdtEvalEng.SetLVar("Var.unl_config", true);

      _AdtEvalEng.SetGVar("Var.akt_adt_cmd", "");
      _AdtEvalEng.SetGVar("Var.akt_sql_cmd", "");

      _AdtEvalEng.SetLVar("Var.last_cmd_duration", 0);
      _AdtEvalEng.SetLVar("Var.last_sql_cmd_duration", 0);
      // The running totals are stored as Int64 zero, while the last-command durations are plain
      // int zero.
      _AdtEvalEng.SetGVar("Var.total_cmd_duration", (Int64)0);
      _AdtEvalEng.SetGVar("Var.total_sql_cmd_duration", (Int64)0);

      _AdtEvalEng.SetLVar("Var.log_file", "");
      _AdtEvalEng.SetLVar("Var.out_file", "");
      _AdtEvalEng.SetLVar("Var.err_file", "");
      _AdtEvalEng.SetLVar("Var.s_log_file", "");
      _AdtEvalEng.SetLVar("Var.log_all", true);
		  _AdtEvalEng.SetLVar("Var.log_unicode", true);

      // Default error handling: err_stop and err_pis start true, and both ignore lists start
      // empty.
      _AdtEvalEng.SetLVar("Var.err_stop", true);
		  _AdtEvalEng.SetLVar("Var.err_pis", true);
		  _AdtEvalEng.SetLVar("Var.remove_comments", false);
		  _AdtEvalEng.SetLVar("Var.err_ignore", "");
		  _AdtEvalEng.SetLVar("Var.err_nepis", "");

      _AdtEvalEng.SetLVar("Var.task_id", 0);

		  // Date and time are captured once, when the engine is built, and are not refreshed here;
		  // the escaped colons keep ':' as the separator whatever the current culture uses.
		  _AdtEvalEng.SetLVar("Var.today", DateTime.Today.ToString("yyyy-MM-dd"));
		  _AdtEvalEng.SetLVar("Var.now", DateTime.Now.ToString("HH\\:mm\\:ss"));

    }




    /// <summary>
    /// The chained constructor runs first, so every default is already set; each supplied entry is
    /// then passed through SetVarFromParent.
    /// </summary>
    public GScriptEngine(IGAdtScriptSourceManager a_scriptManager
                       , IGAdtScriptReader a_AdtScriptReader
                       , CancellationToken a_cancelation_token
                       , Dictionary<string,object> a_values
                        ): this(a_scriptManager, a_AdtScriptReader, a_cancelation_token)
    {

      foreach (var item in a_values)
      {
        AdtEvalEng.SetVarFromParent(item.Key, item.Value);
      }
    }



    /// <summary>
    /// Same as the previous overload, except entries go through SetVar and a database is attached
    /// to the evaluation engine.
    /// </summary>
    public GScriptEngine(IGAdtScriptSourceManager a_scriptManager
                       , IGAdtScriptReader a_AdtScriptReader
                       , CancellationToken a_cancelation_token
                       , Dictionary<string, object> a_values
                       , GDatabase database
                        ) : this(a_scriptManager, a_AdtScriptReader, a_cancelation_token)
    {

      foreach (var item in a_values)
      {
        AdtEvalEng.SetVar(item.Key, item.Value);
      }

      // A null database leaves ExternalDatabase untouched.
      if (database != null)
      {
        AdtEvalEng.ExternalDatabase = database;
      }
      
    }



    /// <summary>
    /// Child-engine constructor for a script started from another engine; it does not chain to the
    /// first constructor, so it sets only the file and encoding variables itself. Both parent
    /// arguments are dereferenced immediately and must not be null.
    /// </summary>
    public GScriptEngine(IGAdtScriptSourceManager a_scriptManager
                       , IGAdtScriptReader a_AdtScriptReader
                       , CancellationToken a_cancelation_token
                       , GScriptEngine a_ParentAdtScrEng
                       , GEvaluationEngine a_ParentEventEngin
                       , bool a_is_macro) 
    {
      // The child starts its command timers from the parent's current totals instead of zero.
      this.total_command_time = a_ParentAdtScrEng.total_command_time;
      this.total_sql_command_time = a_ParentAdtScrEng.total_sql_command_time;

      this._AdtScriptSourceManager = a_scriptManager;
      this._AdtScriptReader = a_AdtScriptReader;
      this._script_name = _AdtScriptReader.script_name;
      this._cancelation_token = a_cancelation_token;
      this._ParentAdtScrEng = a_ParentAdtScrEng;

      this._AdtEvalEng = new GEvaluationEngine(_cancelation_token, _script_name, a_ParentEventEngin, a_is_macro);
      // Each nesting level appends a new line with its own name; a parent stack "main.sql" running
      // "inc.sql" gives "main.sql" and "inc.sql" on two lines.
      this._AdtEvalEng.script_stack = a_ParentEventEngin.script_stack + Environment.NewLine + _script_name;
      this._AdtEvalEng.task_id = a_ParentEventEngin.task_id;

      this._AdtEvalEng.CacheExpressions = false;
      this._AdtEvalEng.OnVarValueChanged = VarChanged;
      this._AdtEvalEng.OnDatabaseChanged = DatabaseChanged;
      // The display handler comes from the parent script engine, and the include, load, unload and
      // file handlers from the parent evaluation engine, so those requests are served by the
      // parent; the variable and database handlers stay bound to this instance.
      this._AdtEvalEng.OnDisplayRequred = a_ParentAdtScrEng.OnDisplayRequred;
      this._AdtEvalEng.OnIncludeRequred = a_ParentEventEngin.OnIncludeRequred;
      this._AdtEvalEng.OnLoadScriptRequred = a_ParentEventEngin.OnLoadScriptRequred;
      this._AdtEvalEng.OnUnLoadScriptRequred = a_ParentEventEngin.OnUnLoadScriptRequred;
      this._AdtEvalEng.OnVarReadFromSqlRequred = VarReadFromSqlRequred;
      this._AdtEvalEng.OnGetFileRequred = a_ParentEventEngin.OnGetFileRequred;

      this.is_gui = a_ParentAdtScrEng.is_gui;

      // Location is resolved in order: an existing disk file for a "file" source, then a script
      // the manager knows in the editor, then any script the manager knows, then any existing disk
      // file, else the script is rejected.
      if (a_scriptManager.ScriptSource == "file" && GFileUtils.IsValidPathCharacters(_script_name) && File.Exists(_script_name))
      {
        _AdtEvalEng.SetVar("Var.full_file_path", _script_name);
        _AdtEvalEng.SetVar("Var.file_path", Path.GetDirectoryName(_script_name) + "\\");
        _AdtEvalEng.SetVar("Var.file_name", Path.GetFileName(_script_name));
      }
      else if (a_scriptManager.ScriptSource == "editor" && a_scriptManager.ScriptExists(_script_name))
      {
        // Jsme v editoru-scriptu
        _AdtEvalEng.SetVar("Var.file_path", a_ParentEventEngin.GetVar("Var.file_path"));
        _AdtEvalEng.SetVar("Var.full_file_path", _script_name);
        _AdtEvalEng.SetVar("Var.file_name", Path.GetFileName(_script_name));
      }
      else if (a_scriptManager.ScriptExists(_script_name))
      {
        // Jsme v scriptu
        _AdtEvalEng.SetVar("Var.file_path", a_ParentEventEngin.GetVar("Var.file_path"));
        // A parent file_path "C:\s\" and name "sub\x.sql" give "C:\s\x.sql"; if the parent has no
        // file_path, the null-conditional call makes this just the file name.
        _AdtEvalEng.SetVar("Var.full_file_path", a_ParentEventEngin.GetVar("Var.file_path")?.ToString() + Path.GetFileName(_script_name));
        _AdtEvalEng.SetVar("Var.file_name", Path.GetFileName(_script_name));
      }
      else if (GFileUtils.IsValidPathCharacters(_script_name) && File.Exists(_script_name))
      {
        // File
        _AdtEvalEng.SetVar("Var.full_file_path", _script_name);
        _AdtEvalEng.SetVar("Var.file_path", Path.GetDirectoryName(_script_name) + "\\");
        _AdtEvalEng.SetVar("Var.file_name", Path.GetFileName(_script_name));

        // The exact type is compared, so any other manager, a subclass included, is replaced by a
        // disk manager for this file.
        if (this._AdtScriptSourceManager.GetType() != typeof(GAdtScriptSourceManagerDisk))
          this._AdtScriptSourceManager = new GAdtScriptSourceManagerDisk(_script_name);
      }
      else
      {
        // No source could provide the script, so construction fails and no child engine is
        // returned.
        throw new GAdtInvalidScriptException(21370035, 21300097, null, new string[] { _script_name });
      }


      // Same encoding rule as the top-level constructor, applied to the child's own reader.
      if (_AdtScriptReader.encoding.IsSingleByte == true)
      {
			  _AdtEvalEng.SetVar("Var.file_is_unicode", "false");
			  _AdtEvalEng.SetVar("Var.file_encoding", "ASCII");
		  }
      else
      {
			  _AdtEvalEng.SetVar("Var.file_is_unicode", "true");
			  _AdtEvalEng.SetVar("Var.file_encoding", _AdtScriptReader.encoding.BodyName.ToUpper().Replace("-", ""));
      }

    }



    #region NextCommand

    /// <summary>
    /// Chooses the line-by-line reader while a block end is being searched for and the full command
    /// reader otherwise. Only syntax exceptions are intercepted; any other exception propagates
    /// untouched.
    /// </summary>
    public GAdtCommand ReadNextCommand()
    {
      GAdtCommand adt_cmd = null;

      try
      {
        if (_is_find_end_block)
        {
          adt_cmd = ReadNextAdtCommand_internal();
        }
        else
        {
          adt_cmd = ReadNextCommand_internal();
        }
      }
      catch (GAdtInvalidSyntaxException exc)
      {
        GAdtCommand error_adt_cmd = exc.AdtCommand;
        // The report lists script name, line range, error number and text, exception message and
        // the original command text, one item per line.
        StringBuilder sb_msg = new StringBuilder();
        sb_msg.AppendLine("CHYBA ve scriptu: " + error_adt_cmd.script_name);
        sb_msg.AppendLine("CHYBA na řádku od: " + error_adt_cmd.from_line.ToString());
        sb_msg.AppendLine("CHYBA na řádku do: " + error_adt_cmd.to_line.ToString());
        sb_msg.AppendLine("CHYBA číslo: " + exc.AdtErrNumber.ToString());
        sb_msg.AppendLine("CHYBA text: " + exc.AdtErrText);
        sb_msg.AppendLine("CHYBA: " + exc.Message);
        sb_msg.AppendLine("CHYBA u příkazu: " + error_adt_cmd.command_text_orig);

        // The command and error are logged before the message is printed, and the command's SQL
        // text is then replaced with its log text.
        AdtEvalEng.LogAdtCommand(error_adt_cmd, true);
        AdtEvalEng.LogAdtError(exc);
        error_adt_cmd.command_text_sql = error_adt_cmd.command_log_text;        

        // The exception's AdtErrText is overwritten with the full report, so handlers further up
        // receive the formatted message instead of the short text.
        exc.AdtErrText = sb_msg.ToString();
        AdtEvalEng.Print_Ln(sb_msg.ToString());


        string err_text = sb_msg.ToString();
        // Only the first 500 characters go to the error display; the printed output above keeps
        // the full report.
        err_text = GStrFce.Left(err_text, 500);
        error_adt_cmd.Error = exc;
        this.DisplayRequred(new GAdtDisplayRequest(GRequrementEnum.ERROR, "Tvrdá chyba při vykonání scriptu - nelze pokračovat", err_text, error_adt_cmd));

        // A bare throw rethrows the same exception with its original stack trace.
        throw;
      }

      return adt_cmd;
    }


    
    /// <summary>
    /// Reads one non-blank line and classifies it by its "--##" prefix without executing anything.
    /// Stream positions are passed as zero; only the reader's character, line and column counters
    /// mark where the command lies.
    /// </summary>
    public GAdtCommand ReadNextAdtCommand_internal()
    {
      GAdtCommand akt_adt_cmd = null;
      string adt_cmd = "";

      StringBuilder akt_adt_text = new StringBuilder();
      String cmd_type = "";
      bool nalezen_text = false;
      bool end_line_or_file = false;
      Char znak;
      int stream_position = 0;
      int stream_position_peek = 0;

      // At the end of the script there is no command, so a search for a block end stops there.
      if (_AdtScriptReader.EndOfStream) return null;

      // Counters are captured before blank characters are skipped, so the recorded start includes
      // any leading blank lines.
      int read_cycle_char_num_start = this._AdtScriptReader.akt_char_num;
      int read_cycle_line_num_start = this._AdtScriptReader.akt_line_num;
      int read_cycle_line_char_num_start = this._AdtScriptReader.akt_line_char_num;

      /*-------------------------------------------------------------------------*/
      // Preskoceni prazdnych radku a zjisteni 1. symbolu a poznamenani dat
      do
      {
        // Reads at least one character; if only blanks remain, the last blank is kept as the text,
        // which then ends up classed as COMMENT with empty text after trimming.
        znak = _AdtScriptReader.Read();
        switch (znak)
        {
          case '\n': break;
          case '\r': break;
          case ' ': break;
          case '\t': break;
          default: nalezen_text = true; break;
        }
      } while (!(_AdtScriptReader.EndOfStream || nalezen_text));

      // The first non-blank character is kept because the line loop below starts reading after it.
      akt_adt_text.Append(znak);

      /* Nactu cely radek do Text */
      do
      {
        znak = _AdtScriptReader.Read();
        // Stops at the first CR or LF without keeping it; for a CRLF ending the LF is left unread
        // and skipped as blank on the next call.
        if (znak == '\n' || znak == '\r') end_line_or_file = true;
        else akt_adt_text.Append(znak);
      } while (!(_AdtScriptReader.EndOfStream || end_line_or_file));

      #region Vyber zda bude pouzit blokovy prikaz ADT
      // Matching is case-insensitive and by prefix, so order matters: ELSEIF is tested before ELSE
      // so "--##ELSEIF x" is not taken as ELSE, and a longer word such as "--##LETX" still matches
      // LET.
      adt_cmd = akt_adt_text.ToString();
      if (adt_cmd.StartsWith("--##IF", StringComparison.InvariantCultureIgnoreCase))
      {
        cmd_type = "IF";
      }
      else if (adt_cmd.StartsWith("--##DO_WHILE", StringComparison.InvariantCultureIgnoreCase))
      {
        cmd_type = "WHILE";
      }
      else if (adt_cmd.StartsWith("--##ENDIF", StringComparison.InvariantCultureIgnoreCase))
      {
        cmd_type = "ENDIF";
      }
      else if (adt_cmd.StartsWith("--##ELSEIF", StringComparison.InvariantCultureIgnoreCase))
      {
        cmd_type = "ELSEIF";
      }
      else if (adt_cmd.StartsWith("--##ELSE", StringComparison.InvariantCultureIgnoreCase))
      {
        cmd_type = "ELSE";
      }
      else if (adt_cmd.StartsWith("--##TRY", StringComparison.InvariantCultureIgnoreCase) && !adt_cmd.StartsWith("--##TRY_INCLUDE", StringComparison.InvariantCultureIgnoreCase))
      {
        cmd_type = "TRY";
      }
      else if (adt_cmd.StartsWith("--##CATCH", StringComparison.InvariantCultureIgnoreCase))
      {
        cmd_type = "CATCH";
      }
      else if (adt_cmd.StartsWith("--##FINALLY", StringComparison.InvariantCultureIgnoreCase))
      {
        cmd_type = "FINALLY";
      }
      else if (adt_cmd.StartsWith("--##ENDTRY", StringComparison.InvariantCultureIgnoreCase))
      {
        cmd_type = "ENDTRY";
      }
      else if (adt_cmd.StartsWith("--##END_LOOP", StringComparison.InvariantCultureIgnoreCase))
      {
        cmd_type = "ENDLOOP";
      }
      else if (adt_cmd.StartsWith("--##LET", StringComparison.InvariantCultureIgnoreCase) || adt_cmd.StartsWith("--##SET", StringComparison.InvariantCultureIgnoreCase))
      {
        cmd_type = "LET";
      }
      else if (adt_cmd.StartsWith("--##EXIT", StringComparison.InvariantCultureIgnoreCase))
      {
        cmd_type = "EXIT";
      }
      else if (adt_cmd.StartsWith("--##CONTINUE", StringComparison.InvariantCultureIgnoreCase))
      {
        cmd_type = "CONTINUE";
      }
      else if (adt_cmd.StartsWith("--##KONEC", StringComparison.InvariantCultureIgnoreCase))
      {
        cmd_type = "KONEC";
      }
      else if (adt_cmd.StartsWith("--##HALT", StringComparison.InvariantCultureIgnoreCase))
      {
        cmd_type = "HALT";
      }
      else if (adt_cmd.StartsWith("--##STOP", StringComparison.InvariantCultureIgnoreCase))
      {
        cmd_type = "STOP";
      }
      else if (adt_cmd.StartsWith("--##DEFINE", StringComparison.InvariantCultureIgnoreCase))
      {
        cmd_type = "DEFINE";
      }
      else if (adt_cmd.StartsWith("--##ZUDPARAM", StringComparison.InvariantCultureIgnoreCase))
      {
        cmd_type = "ZUDPARAM";
      }
      else if (adt_cmd.StartsWith("--##COMMIT", StringComparison.InvariantCultureIgnoreCase))
      {
        cmd_type = "COMMIT";
      }
      else if (adt_cmd.StartsWith("--##ROLLBACK", StringComparison.InvariantCultureIgnoreCase))
      {
        cmd_type = "ROLLBACK";
      }
      else if (adt_cmd.StartsWith("--##RECONNECT", StringComparison.InvariantCultureIgnoreCase))
      {
        cmd_type = "RECONNECT";
      }
      else if (adt_cmd.StartsWith("--##MACRO", StringComparison.InvariantCultureIgnoreCase))
      {
        cmd_type = "MACRO";
      }
      else if (adt_cmd.StartsWith("--##RETURN", StringComparison.InvariantCultureIgnoreCase))
      {
        cmd_type = "RETURN";
      }
      else if (adt_cmd.StartsWith("--##MESSAGEBOX", StringComparison.InvariantCultureIgnoreCase))
      {
        cmd_type = "MESSAGEBOX";
      }
      else if (adt_cmd.StartsWith("--##ERROR", StringComparison.InvariantCultureIgnoreCase))
      {
        cmd_type = "ERROR";
      }
      else if (adt_cmd.StartsWith("--##SEPAR", StringComparison.InvariantCultureIgnoreCase))
      {
        cmd_type = "SEPAR";
      }
      else if (adt_cmd.StartsWith("--##MULTITASK", StringComparison.InvariantCultureIgnoreCase))
      {
        cmd_type = "MULTITASK";
      }
      else if (adt_cmd.StartsWith("--##COMMENT", StringComparison.InvariantCultureIgnoreCase))
      {
        cmd_type = "COMMENT";
      }
      else if (adt_cmd.StartsWith("--##REPEAT", StringComparison.InvariantCultureIgnoreCase))
      {
        cmd_type = "REPEAT";
      }
      else if (adt_cmd.StartsWith("--## ", StringComparison.InvariantCultureIgnoreCase))
      {
        cmd_type = "FUNCTION";
      }
      else if (adt_cmd.StartsWith("--##IGNORE", StringComparison.InvariantCultureIgnoreCase))
      {
        cmd_type = "IGNORE";
      }
      else if (adt_cmd.StartsWith("--##NEPIS", StringComparison.InvariantCultureIgnoreCase))
      {
        cmd_type = "NEPIS";
      }
      else if (adt_cmd.StartsWith("--##INCLUDE", StringComparison.InvariantCultureIgnoreCase))
      {
        cmd_type = "INCLUDE";
      }
      else if (adt_cmd.StartsWith("--##TRY_INCLUDE", StringComparison.InvariantCultureIgnoreCase))
      {
        cmd_type = "TRY_INCLUDE";
      }
      else if (adt_cmd.StartsWith("--##ON_ERROR", StringComparison.InvariantCultureIgnoreCase))
      {
        cmd_type = "ON_ERROR";
      }
      else if (adt_cmd.StartsWith("--##THROW", StringComparison.InvariantCultureIgnoreCase))
      {
        cmd_type = "THROW";
      }
      else
      {
        // Any other line starting with "--#", such as "--##XYZ" or "--#abc", is a syntax error;
        // the command for the error is built with an empty type and the current reader counters as
        // its end.
        if (adt_cmd.StartsWith("--#", StringComparison.InvariantCultureIgnoreCase))
        {
          akt_adt_cmd = new GAdtCommand(GAdtCommand.CommandBaseTypeEnum.ADT, cmd_type, adt_cmd, adt_cmd, this.script_name, this.script_stack,
                               stream_position, stream_position_peek, this.stream_end_position,
                               read_cycle_char_num_start, this._AdtScriptReader.akt_char_num,
                               read_cycle_line_num_start, this._AdtScriptReader.akt_line_num,
                               read_cycle_line_char_num_start, this._AdtScriptReader.akt_line_char_num,
                               new Dictionary<string, object>());
          throw new GAdtInvalidSyntaxException(21370095, 21300195, akt_adt_cmd, new string[] { adt_cmd });
        }
        // Lines without a "--#" prefix, SQL text and plain "-- note" comments alike, are returned
        // as COMMENT.
        cmd_type = "COMMENT";
      }
      #endregion

      #region Find end block command
      int read_cycle_char_num_end = this._AdtScriptReader.akt_char_num;
      int read_cycle_line_num_end = this._AdtScriptReader.akt_line_num;
      int read_cycle_line_char_num_end = this._AdtScriptReader.akt_line_char_num;

      // The leading two dashes are held back from the helper that removes a trailing "--" comment
      // and are put back afterwards.
      if (adt_cmd.StartsWith("--"))
      {
        adt_cmd = "--" + GStrFce.VyhodKomentarRadek(adt_cmd.Substring(2), "--");
      }
      // The trimmed text is passed as both the original and the working command text.
      adt_cmd = adt_cmd.Trim();
      akt_adt_cmd = new GAdtCommand(GAdtCommand.CommandBaseTypeEnum.ADT, cmd_type, adt_cmd, adt_cmd, this.script_name, this.script_stack,
                               stream_position, stream_position_peek, this.stream_end_position,
                               read_cycle_char_num_start, read_cycle_char_num_end,
                               read_cycle_line_num_start, read_cycle_line_num_end,
                               read_cycle_line_char_num_start, read_cycle_line_char_num_end,
                               new Dictionary<string, object>());
      #endregion Find end block command

      return akt_adt_cmd;
    }

  
    /// <summary>
    /// Accepts ASCII letters, digits, underscore and dot; a digit is accepted as a first character,
    /// while letters outside ASCII such as 'č' return false.
    /// </summary>
    public bool IsFirstCharForArgumentName(char znak)
    {

      if (znak >= 'a' && znak <= 'z') 
        return true;
      if (znak >= 'A' && znak <= 'Z')
        return true;
      if (znak >= '0' && znak <= '9')
        return true;    

      if (znak == '_' || znak == '.')
        return true;

      return false;
    }

    /// <summary>
    /// Accepts ASCII letters and digits plus minus, dot, colon, both quote kinds, space, tab and an
    /// opening parenthesis; underscore is not in the list, so '_' returns false.
    /// </summary>
    public bool IsCharForBindingValue(char znak)
    {

      if (znak >= 'a' && znak <= 'z')
        return true;
      if (znak >= 'A' && znak <= 'Z')
        return true;
      if (znak >= '0' && znak <= '9')
        return true;

      if (znak == '-' || znak == '.' || znak == ':' || znak == '\'' || znak == '"' || znak == ' ' || znak == '\t' || znak == '(')
        return true;

      return false;
    }

    /// <summary>
    /// Only ASCII letters can start a SQL command; digits, symbols and blanks return false.
    /// </summary>
    public bool IsFirstCharForSqlCommand(char znak)
    {

      if (znak >= 'a' && znak <= 'z')
        return true;
      if (znak >= 'A' && znak <= 'Z')
        return true;

      return false;
    }

    #endregion NextCommand


  }
}
