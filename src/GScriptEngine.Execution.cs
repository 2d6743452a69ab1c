/*
 * Runs one parsed script command at a time. ExecuteCommand wraps each command with variable
 * bookkeeping, before and after events, timing and error handling. It then hands script-level
 * statements to ExecuteAdtCommand and database statements to ExecuteSqlCommand, and each of these
 * dispatches on command_type to a Delej_ handler. A failure is turned into an error code and text,
 * then handled in one of five ways: retried after an emergency reconnect, sent to an open script
 * TRY block, logged as a soft error, thrown as a hard error, or shown to the user for a decision.
 * The running totals of command and SQL time are shared state guarded by
 * total_command_time_obj_lock, and a false result travels back up to end script processing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Threading.Tasks;
using Telvovio.General;
using Telvovio.Support.AdtScriptSourceManager;
using Telvovio.Support.Database;
using Telvovio.Support.Database.Evaluation;
using Telvovio.Support.EvaluationEngine;
using static Telvovio.Support.EvaluationEngine.GAdtCommand;
using static Telvovio.Support.EvaluationEngine.GExceptionEvaluationEngine;

namespace Telvovio.Support.ScriptEngine
{
    /// <summary>
    /// Database scripts engine.
    /// </summary>
    public partial class GScriptEngine : IDisposable
    {
        #region methods

        #region ExecuteCommand ADD: BeforCommandExecute
        //obsahuje BeforCommandExecute;AfterCommandExecuted
        public bool ExecuteCommand(GEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            /* 
             * Návratova hodnota ke zpracování:
               T.... pokračovat dál
               F.... konec zpracování!
            */

            bool ret_val = true;
            // Set by the catch block when a reconnect should be tried, and used at the top of the
            // next pass, where the reconnect happens before the command runs again.
            bool do_retry = false;
            // This flag alone decides whether the loop runs the same command again. It is set both
            // for a reconnect retry and when the user picks MainLoop in the error dialog.
            bool is_retry;
            // Caps the reconnect attempts for one command at three. Once the count reaches zero, a
            // category 3660 error goes to the normal error handling.
            int retry_count = 3;

            // Worked trace for a lost connection. The first pass fails with category 3660, so
            // do_retry and is_retry become true and nothing is reported. The second pass lowers
            // retry_count to 2, reconnects and runs again. After three reconnects retry_count is
            // 0, so a fourth 3660 failure takes the ordinary error path, and the command runs at
            // most four times this way.
            do
            {
                // Cleared on every pass, so the loop ends unless this pass's catch block or the
                // user's MainLoop choice asks for another run.
                is_retry = false;

                if (do_retry && retry_count > 0)
                {
                    // create fake exception object
                    do_retry = false;
                    retry_count--;
                    // This no-connection exception is only logged, never thrown, so the disconnect
                    // is recorded under its own code before the reconnect attempt.
                    _AdtEvalEng.LogSqlError(new GAdtSqlNoConnectException(21300183, a_prikaz), "Bylo detekováno nenadálé ukončení DB připojení");

                    // execute code
                    a_AdtEvalEng.Database.EmergencyRestoreConnect();

                    // log results
                    if (a_AdtEvalEng.Database.Connected)
                    {
                        // The result of the reconnect is only logged, and the command runs again
                        // either way. For SQL commands, ExecuteSqlCommand checks the connection
                        // again and throws if it is still down.
                        _AdtEvalEng.LogError("Pokus o nouzové obnovení DB připojení byl úspěšný.");
                    }
                    else
                    {
                        _AdtEvalEng.LogError("Pokus o nouzové obnovení DB připojení NEBYL úspěšný.");
                    }
                }

                // Pokud to bylo Lib Adt - co potrebuji tak aktualizovat
                a_AdtEvalEng.SetGVar("Var.akt_adt_cmd", a_prikaz.command_text_orig);
                // The current SQL text is cleared before each attempt because the finally block
                // copies this variable into Var.last_sql_cmd.
                a_AdtEvalEng.SetGVar("Var.akt_sql_cmd", "");

                // The profile comes from the database setup when there is one, otherwise from the
                // profile variable, and ends as an empty string rather than null.
                a_prikaz.profil = a_AdtEvalEng?.Database?.Setup?.Profile ?? a_AdtEvalEng.GetVar("profile")?.ToString() ?? "";

                // execute befor command 
                BeforCommandExecute?.Invoke(a_prikaz);

                // Symbol setup, the handler, timing and the after-event all sit inside this try,
                // so a failure in any of them takes the same error path.
                try //210217
                {
                    // The symbols are loaded as constants before the handler runs. The same
                    // symbols are used again in the catch block to expand the command text for the
                    // log.
                    a_AdtEvalEng.Set_Constants_From_Symbols(a_prikaz.symbols);

                    // CommandStarted and CommandStoped bracket only the handler call. If the
                    // handler throws, CommandStoped is skipped and the soft paths call
                    // CommandStopedWithError instead.
                    a_prikaz.CommandStarted();

                    //######################################################
                    // execute command
                    //######################################################

                    if (a_prikaz.command_base_type == CommandBaseTypeEnum.AdtCommand)
                    {
                        // AdtCommand statements go to the script-level dispatcher. Every other
                        // base type goes to the database dispatcher.
                        ret_val = ExecuteAdtCommand(a_AdtEvalEng, a_prikaz);
                    }
                    else
                    {
                        ret_val = ExecuteSqlCommand(a_AdtEvalEng, a_prikaz);
                    }
                    //######################################################
                    // stop stopwatch
                    //######################################################

                    a_prikaz.CommandStoped();

                    // sum the durations; safe code
                    lock (total_command_time_obj_lock) //210324
                    {
                        // Durations are added only when the command finished without an exception,
                        // so failed commands do not count toward the totals. The finally block
                        // reads these totals under the same lock.
                        if (a_prikaz != null && a_prikaz.duration != null) total_command_time = total_command_time.Add(a_prikaz.duration.Value);
                        if (a_prikaz != null && a_prikaz.durationSql != null) total_sql_command_time = total_sql_command_time.Add(a_prikaz.durationSql.Value);
                    }
                    //######################################################

                    // execute after command and persist results
                    AfterCommandExecuted?.Invoke(a_prikaz);
                }
                catch (TaskCanceledException)
                {
                    // Cancellation is rethrown unchanged, so it skips retry, TRY routing, logging
                    // and the user dialog. The finally block still publishes the timing variables.
                    throw;
                }
                #region parse errors
                catch (Exception exc)
                {
                    // Cleared so that a failure on a reconnect pass is judged only by the checks
                    // below.
                    do_retry = false;

                    #region Try retry connection

                    // Marks a hard error. It is set when probing the exception fails, for
                    // exception types without their own branch, for HardError ADT exceptions, and
                    // for invalid-script errors whose code stops the script. A hard error skips
                    // TRY blocks and soft handling and is always thrown.
                    bool ex_parse_problem = false;

                    // Building the GDBException can itself throw, so this probe has its own try. A
                    // failure in it makes the original error hard instead of hiding it.
                    try
                    {
                        // Zkusím detekovat restart serveru... Celkem bohužel - proto to je v trycatch...
                        if (a_AdtEvalEng?.Database?.Setup != null && a_AdtEvalEng.Database.ShouldBeConnected
                            && GDBException.IsSqlError(exc))
                        {
                            // This wrapper is built only to read exceptionCategory. It is neither
                            // thrown nor stored.
                            GDBException exc_db = new GDBException(context: 21370085, code: 21300081, connection_db_type: Database.Setup.ActiveDatabase, ex: exc);
                            // Only category 3660 triggers the reconnect-and-retry path, while
                            // attempts are left. Every other SQL error falls through to normal
                            // error handling.
                            if (exc_db.exceptionCategory.GetValueOrDefault() == 3660 && retry_count > 0)
                            {
                                // Setting both flags makes the loop reconnect and run again, and
                                // skips all reporting of this failure.
                                do_retry = true;
                                is_retry = true;
                            }
                        }
                    }
                    catch
                    {
                        ex_parse_problem = true;
                    }
                    #endregion Try retry connection

                    // The code below turns the exception into err_code, err_text and sql_err_text.
                    // It may also replace exc with a GAdtSqlCommandException wrapper that carries
                    // the command and database type.
                    if (!do_retry)
                    {
                        #region error
                        try
                        {

                            int? err_code = null;
                            string err_text = "";
                            string sql_err_text = "";

                            // The first matching branch wins, so an exception that passes several
                            // tests is handled by the earliest one. Anything that matches none of
                            // them lands in the final else, which marks it hard.
                            if (exc is GAdtSqlCommandException)
                            {
                                GAdtSqlCommandException exc2 = (GAdtSqlCommandException)exc;
                                err_code = exc2.SqlErrNumber;

                                //*******************************************************
                                // SqlErrText contains both SqlErrText and SqlCommand_ErrTxt so it could be confusing
                                // For more use GAdtSqlCommandException from the static method GExceptionEvaluationEngine.Parse_Sql_Exception
                                //25.04.2022
                                //******************************************************

                                if (string.IsNullOrWhiteSpace(exc2.SqlErrText))
                                {
                                    // Falls back to LongMessage when the SQL error text is blank
                                    // or whitespace.
                                    err_text = exc2.LongMessage;
                                }
                                else
                                {
                                    err_text = exc2.SqlErrText;
                                }
                                sql_err_text = exc2.SqlCommand;

                                // The command is attached only when the exception does not already
                                // name one.
                                if (exc2.AdtCommand == null) exc2.AdtCommand = a_prikaz;
                            }
                            else if (exc is GAdtException)
                            {
                                GAdtException exc2 = (GAdtException)exc;
                                err_code = exc2.AdtErrNumber;
                                err_text = exc2.AdtErrText;

                                if (exc2.AdtCommand == null) exc2.AdtCommand = a_prikaz;
                            }
                            else if (exc is IGSplException)
                            {
                                IGSplException exc2 = (IGSplException)exc;
                                // The SPL code, text, location and SQL error code are joined into
                                // a four-line err_text, so all four reach the log and the dialog.
                                GSplError se = exc2.SplError;
                                err_code = se.ErrCode;
                                StringBuilder sb = new StringBuilder();
                                sb.AppendLine(string.Format("SPL Exception code: {0}", se.ErrCode));
                                sb.AppendLine("SPL Exception text: " + se.TxtErr);
                                sb.AppendLine("SPL Exception location: " + se.LokErr);
                                sb.AppendLine(string.Format("SPL Exception SQL ERRCODE: {0}", se.SqlErr));

                                err_text = sb.ToString();
                            }
                            else if (exc is GDBException && GDBException.IsSqlError(exc))
                            {
                                // A SQL-level database error is wrapped so that the TRY, soft and
                                // hard paths below receive a GAdtSqlCommandException with
                                // AdtErrText set to the database message.
                                GDBException dbex = (GDBException)exc;
                                var setup_db_type = a_AdtEvalEng?.Database?.Setup?.ActiveDatabase;

                                // Without a configured database, the wrapper records Oracle as the
                                // connection type.
                                DatabaseType connection_db_type = (setup_db_type) ?? DatabaseType.Oracle;

                                GAdtSqlCommandException ae = new GAdtSqlCommandException(21370084, 21300082, dbex, a_prikaz, connection_db_type, dbex.Message);
                                
                                ae.AdtErrText = dbex.Message;

                                err_code = dbex.SqlErrNumber;
                                err_text = dbex.SqlErrText;
                                sql_err_text = dbex.SqlCommandOrig;

                                // The expanded SQL text and input parameters from the database
                                // layer are stored on the command, so logs and after-event
                                // handlers see the statement as it was sent.
                                a_prikaz.command_text_sql = dbex.SqlCommand;
                                a_prikaz.command_sql_in_arguments = dbex.SqlParamsIn;

                                exc = ae;
                            }
                            else if (exc is GDBException)
                            {
                                // encapsulate exception
                                GDBException dbex = (GDBException)exc;
                                var setup_db_type = a_AdtEvalEng?.Database?.Setup?.ActiveDatabase;

                                DatabaseType connection_db_type = (setup_db_type) ?? DatabaseType.Oracle;

                                // Non-SQL database errors are wrapped the same way. The only
                                // difference from the branch above is the context code.
                                GAdtSqlCommandException ae = new GAdtSqlCommandException(21370080, 21300082, dbex, a_prikaz, connection_db_type, dbex.Message);

                                ae.AdtErrText = dbex.Message;

                                err_code = dbex.SqlErrNumber;

                                err_text = dbex.SqlErrText;

                                sql_err_text = dbex.SqlCommandOrig;

                                a_prikaz.command_text_sql = dbex.SqlCommand;
                                a_prikaz.command_sql_in_arguments = dbex.SqlParamsIn;

                                exc = ae;
                            }
                            else if (exc is GException)
                            {
                                // Reaching this branch means exc is not a GAdtException. So
                                // exc_adt below stays null, and a hard error here is logged
                                // through LogError.
                                GException gex = (GException)exc;
                                err_code = gex.Code;
                                err_text = gex.Message;
                            }
                            else if (exc is IOException && a_prikaz.command_base_type == CommandBaseTypeEnum.SqlCommand)
                            {
                                // encapsulate exception
                                var setup_db_type = a_AdtEvalEng?.Database?.Setup?.ActiveDatabase;
                                DatabaseType connection_db_type = (setup_db_type) ?? DatabaseType.Oracle;

                                // An I/O failure in a SQL command gets a fixed err_code equal to
                                // the wrapper's context code. Unlike the final else, this branch
                                // does not mark the error hard.
                                GAdtSqlCommandException ae = new GAdtSqlCommandException(21370069, 21300094, exc, a_prikaz, connection_db_type, exc.Message);
                                ae.AdtErrText = exc.Message;

                                err_code = 21370069;
                                err_text = exc.Message;

                                // Falls back to the unexpanded command text when no SQL text was
                                // produced.
                                sql_err_text = a_prikaz.command_text_sql ?? a_prikaz.command_text;

                                exc = ae;
                            }
                            else
                            {
                                // Every other exception gets a fixed code and is always hard. For
                                // SQL commands it is first wrapped in a GAdtSqlCommandException
                                // carrying the command.
                                err_code = 21370076;
                                err_text = exc.Message;

                                sql_err_text = a_prikaz.command_text_sql ?? a_prikaz.command_text;

                                if (a_prikaz.command_base_type == CommandBaseTypeEnum.SqlCommand)
                                {
                                    // encapsulate exception
                                    var setup_db_type = a_AdtEvalEng?.Database?.Setup?.ActiveDatabase;
                                    DatabaseType connection_db_type = (setup_db_type) ?? DatabaseType.Oracle;

                                    GAdtSqlCommandException ae = new GAdtSqlCommandException(21370077, 21300095, exc, a_prikaz, connection_db_type, exc.Message);
                                    ae.AdtErrText = exc.Message;

                                    exc = ae;

                                }

                                ex_parse_problem = true;
                            }

                            GAdtException exc_adt = exc as GAdtException;
                            // HardError forces the hard path even when a TRY block is open or
                            // err_stop would let the script continue.
                            if (exc_adt != null && exc_adt.HardError)
                            {
                                // soft force hard error
                                ex_parse_problem = true;
                            }

                            // An invalid-script error becomes hard only when TestErrStop says its
                            // code stops the script. Otherwise it can still reach a TRY block or
                            // the soft path.
                            if (exc is GAdtInvalidScriptException && a_AdtEvalEng.TestErrStop(err_code))
                            {
                                // hard force hard error
                                ex_parse_problem = true;
                            }

                            #region replace parameters
                            // Builds a readable form of the command by putting symbol values in
                            // place of symbol keys. With symbol Con._csn1 = abc, "where x =
                            // Con._csn1" becomes "where x = 'abc'". Con._csu keys get double
                            // quotes instead, and keys with any other prefix stay as they are.
                            string command_text = a_prikaz.command_text;
                            // find parmeters
                            foreach (string key in a_prikaz.symbols.Keys)
                            {
                                // Each value is cast to string and run through Subst_Vars first,
                                // so variables inside a value appear resolved in the log text.
                                string val = (string)a_prikaz.symbols[key];
                                val = _AdtEvalEng.Subst_Vars(val, false);
                                if (key.StartsWith("Con._csn"))
                                {
                                    command_text = command_text.Replace(key, "'" + val + "'");
                                }
                                else if (key.StartsWith("Con._csa"))
                                {
                                    command_text = command_text.Replace(key, "'" + val + "'");
                                }
                                else if (key.StartsWith("Con._csu"))
                                {
                                    command_text = command_text.Replace(key, "\"" + val + "\"");
                                }
                            }
                            a_prikaz.command_log_text = command_text;

                            #region sql params
                            // find parmeters
                            foreach (string key in a_prikaz.symbols.Keys)
                            {
                                string val = (string)a_prikaz.symbols[key];
                                val = _AdtEvalEng.Subst_Vars(val, false);
                                if (key.StartsWith("Con._csn"))
                                {
                                    err_text = err_text.Replace(key, "'" + val + "'");
                                }
                                else if (key.StartsWith("Con._csa"))
                                {
                                    err_text = err_text.Replace(key, "'" + val + "'");
                                }
                                else if (key.StartsWith("Con._csu"))
                                {
                                    err_text = err_text.Replace(key, "\"" + val + "\"");
                                }
                            }
                            #endregion sql params
                            #endregion replace parameters

                            // The expanded text is written back so that readers of AdtErrText see
                            // it. The hard path below replaces it with the full report.
                            if (exc_adt != null) exc_adt.AdtErrText = err_text;


                            // Script TRY handling applies only to errors that are not hard. With
                            // an open TRY block, the error is consumed here and execution goes on
                            // at the catch label.
                            if (!ex_parse_problem && _try_stack.Count > 0)
                            {
                                #region hledej catch
                                string label = Hledej_Catch();
                                // With no catch label found, throw; rethrows the exception first
                                // caught, not any wrapper assigned to exc.
                                if (label == null) throw;

                                // uložit globální informace o erroru - a ať si to programátor v catch blocku uloží do proměnných pokud to uzná za vhodné

                                a_AdtEvalEng.SaveCommandState(label, exc);

                                // Popping the TRY point restores the while and if stacks saved
                                // with it. Loops and conditionals opened inside the TRY block are
                                // dropped before the catch label runs.
                                GTryCatchPoint pt = _try_stack.Pop();
                                _while_stack = pt._while_stack;
                                _if_stack = pt._if_stack;

                                ret_val = true;
                                #endregion hledej catch
                            }
                            else if (!ex_parse_problem && !a_AdtEvalEng.TestErrStop(err_code))
                            {
                                #region soft error
                                // Soft error: err_stop does not stop on this code. The command is
                                // marked failed, the normal after-event fires, and ret_val is left
                                // as it is.
                                a_prikaz.CommandStopedWithError(exc);

                                // execute after command
                                AfterCommandExecuted?.Invoke(a_prikaz);
                            }
                            else
                            {
                                // Hard error. A report is built with the script name, line range,
                                // code, text, and the original, expanded and SQL command texts. It
                                // is logged, printed and stored on the command, and then the
                                // exception is thrown.
                                if (ex_parse_problem)
                                {
                                    #region hard error command execption
                                    StringBuilder sb = new StringBuilder();
                                    sb.AppendLine("CHYBA ve scriptu: " + a_prikaz.script_name);
                                    sb.AppendLine("CHYBA na řádku od: " + a_prikaz.from_line.ToString());
                                    sb.AppendLine("CHYBA na řádku do: " + a_prikaz.to_line.ToString());
                                    sb.AppendLine("CHYBA číslo: " + err_code);
                                    sb.AppendLine("CHYBA text: " + err_text);
                                    sb.AppendLine("CHYBA u příkazu: " + a_prikaz.command_text_orig);
                                    sb.AppendLine("CHYBA u doplněného příkazu : " + command_text);
                                    sb.AppendLine("CHYBA u SQL příkazu: " + sql_err_text);
                                    sb.AppendLine("CHYBA u SQL doplněného příkazu: " + a_prikaz.command_log_sql_text);
                                    sb.AppendLine("CHYBA: " + exc.Message);

                                    // The failing command is logged with the flag set to true
                                    // before the error itself is logged.
                                    a_AdtEvalEng.LogAdtCommand(a_prikaz, true);
                                    if (exc_adt != null)
                                    {
                                        a_AdtEvalEng.LogAdtError(exc_adt);
                                        // For ADT exceptions, the expanded log text goes into
                                        // command_text_sql and the full report replaces
                                        // AdtErrText, so whoever catches the exception gets the
                                        // whole report.
                                        a_prikaz.command_text_sql = a_prikaz.command_log_text;
                                        exc_adt.AdtErrText = sb.ToString();
                                    }
                                    else
                                    {
                                        a_AdtEvalEng.LogError(sb.ToString());
                                    }
                                    a_AdtEvalEng.Print_Ln(sb.ToString());

                                    a_prikaz.Error = exc;

                                    // execute display if exist and gui
                                    if (a_AdtEvalEng.is_gui) DisplayRequred(new GAdtDisplayRequest(GRequrementEnum.Display_ErrorStop, "Tvrdá chyba při vykonání scriptu", err_text, a_prikaz));

                                    // throw exc throws the wrapper when one was created. The other
                                    // throwing paths here use throw; and rethrow the exception
                                    // first caught.
                                    throw exc;
                                    #endregion hard error command execption
                                }
                                else
                                {
                                    // Remaining case: the error is not hard, but err_stop stops on
                                    // this code, so the display handler decides what happens when
                                    // one is attached.
                                    a_prikaz.CommandStopedWithError(exc);

                                    // execute after command with error
                                    AfterCommandExecutedWithError?.Invoke(a_prikaz);

                                    // Without a display handler there is no one to choose how to
                                    // go on, so the original exception propagates.
                                    if (OnDisplayRequred == null)
                                    {
                                        throw;
                                    }

                                    // execute display if exist
                                    GAdtDisplayResponse response = DisplayRequred(new GAdtDisplayRequest(GRequrementEnum.Display_Error, "Chyba při vykonání scriptu", err_text, a_prikaz));
                                    // The responses are handled as follows. Continue goes on, and
                                    // Stop returns false to end processing. ContinueAndIgnore adds
                                    // the ADT error number to the ignore list, and
                                    // ContinueAndIgnoreAll turns err_stop off for later errors.
                                    // MainLoop runs this command again, and ErrorStop rethrows the
                                    // original exception. Any other response leaves ret_val
                                    // unchanged.
                                    if (response.ErrorUserResponse == GErrorUserResponseEnum.Continue)
                                    {
                                        ret_val = true;
                                    }
                                    else if (response.ErrorUserResponse == GErrorUserResponseEnum.Stop)
                                    {
                                        ret_val = false;
                                    }
                                    else if (response.ErrorUserResponse == GErrorUserResponseEnum.ContinueAndIgnore)
                                    {
                                        // Only ADT exceptions carry a number to ignore, so for
                                        // other exceptions this choice acts like Continue.
                                        if (exc_adt != null)
                                        {
                                            a_AdtEvalEng.AddTo_err_ignore(exc_adt.AdtErrNumber);
                                        }

                                        ret_val = true;
                                    }
                                    else if (response.ErrorUserResponse == GErrorUserResponseEnum.ContinueAndIgnoreAll)
                                    {
                                        a_AdtEvalEng.SetVar("Var.err_stop", false);

                                        ret_val = true;
                                    }
                                    else if (response.ErrorUserResponse == GErrorUserResponseEnum.MainLoop)
                                    {
                                        // Running again this way neither reconnects nor lowers
                                        // retry_count, because do_retry stays false.
                                        is_retry = true;
                                        ret_val = true;
                                    }
                                    else if (response.ErrorUserResponse == GErrorUserResponseEnum.ErrorStop)
                                    {
                                        // return original error
                                        throw;
                                    }
                                    #endregion soft error
                                }
                            }
                        }
                        catch
                        {
                            throw;
                        }
                        #endregion error
                    }
                }
                #endregion parse errors
                finally
                {

                    // put command duration
                    try
                    {
                        // This block runs on every pass, including reconnect retries and thrown
                        // errors, so the published variables reflect the latest attempt.
                        long dur_all;
                        long dur_all_sql;
                        lock (total_command_time_obj_lock) //210324
                        {
                            // Both totals are read inside one lock, so they come from the same
                            // moment.
                            dur_all = Convert.ToInt64(this.total_command_time.TotalMilliseconds);
                            dur_all_sql = Convert.ToInt64(this.total_sql_command_time.TotalMilliseconds);
                        }

                        a_AdtEvalEng.last_command = a_prikaz;
                        // When the duration is null, Convert.ToInt32 yields 0. Otherwise it rounds
                        // the milliseconds to the nearest integer.
                        a_AdtEvalEng.SetLVar("Var.last_cmd_duration", Convert.ToInt32(a_prikaz.trvani_prikazu?.TotalMilliseconds));
                        a_AdtEvalEng.SetLVar("Var.last_sql_cmd_duration", Convert.ToInt32(a_prikaz.trvani_prikazu_sql?.TotalMilliseconds));
                        a_AdtEvalEng.SetGVar("Var.total_cmd_duration", dur_all);
                        a_AdtEvalEng.SetGVar("Var.total_sql_cmd_duration", dur_all_sql);

                        // The current ADT and SQL texts move to the last_ variables and the
                        // current ones are cleared. Between commands, only Var.last_adt_cmd and
                        // Var.last_sql_cmd hold the texts.
                        a_AdtEvalEng.SetGVar("Var.last_adt_cmd", a_AdtEvalEng.GetVar("Var.akt_adt_cmd"));
                        a_AdtEvalEng.SetGVar("Var.last_sql_cmd", a_AdtEvalEng.GetVar("Var.akt_sql_cmd"));
                        a_AdtEvalEng.SetGVar("Var.akt_adt_cmd", "");
                        a_AdtEvalEng.SetGVar("Var.akt_sql_cmd", "");
                    }
                    catch { throw; }
                }

            } while (is_retry);

            return ret_val;

        } // ExecuteCommand
        #endregion ExecuteCommand

        #region ExecuteAdtCommand
        /// <summary>
        /// Dispatches script-level statements. RETURN, KONEC and HALT return false, and STOP,
        /// COMMIT, ROLLBACK and RECONNECT pass through their handler's result. The other known
        /// types return true, and an unknown command_type throws GAdtInvalidSyntaxException, which
        /// ExecuteCommand handles like any other error.
        /// </summary>
        private bool ExecuteAdtCommand(GEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            bool ret_val = true;

            _AdtEvalEng.LogAdtCommand(a_prikaz);
            a_AdtEvalEng.akt_command = a_prikaz;

            #region select command action
            switch (a_prikaz.command_type)
            {
                case "FUNCTION":
                    // The result of Delej_Function is not used here, so FUNCTION continues unless
                    // it throws.
                    Delej_Function(a_AdtEvalEng, a_prikaz);
                    break;
                case "LET":
                case "SET":
                    Delej_Let(a_AdtEvalEng, a_prikaz);
                    break;
                //210519
                case "ZUDPARAM":
                    Delej_Zudparam(a_AdtEvalEng, a_prikaz);
                    break;
                case "DEFINE":
                    Delej_Define(a_AdtEvalEng, a_prikaz);
                    break;
                case "WHILE":
                    Delej_While(a_AdtEvalEng, a_prikaz);
                    break;
                case "EXIT":
                    Delej_Exit(a_AdtEvalEng, a_prikaz);
                    break;
                case "CONTINUE":
                    Delej_Continue(a_AdtEvalEng, a_prikaz);
                    break;
                case "ENDLOOP":
                    Delej_EndWhile(a_prikaz);
                    break;
                case "IF":
                    Delej_If(a_AdtEvalEng, a_prikaz);
                    break;
                case "ELSEIF":
                    Delej_ElseIf(a_prikaz);
                    break;
                case "ELSE":
                    Delej_Else(a_prikaz);
                    break;
                case "ENDIF":
                    Delej_EndIf(a_prikaz);
                    break;
                case "ERROR":
                    Delej_Error(a_AdtEvalEng, a_prikaz);
                    break;
                case "SEPAR":
                    Delej_Separ(a_AdtEvalEng, a_prikaz);
                    break;
                case "IGNORE":
                    Delej_Ignore(a_AdtEvalEng, a_prikaz);
                    break;
                case "NEPIS":
                    Delej_Nepis(a_AdtEvalEng, a_prikaz);
                    break;
                case "MACRO":
                case "INCLUDE":
                case "TRY_INCLUDE":
                    Delej_Include(a_AdtEvalEng, a_prikaz);
                    break;
                case "RETURN":
                    Delej_Return(a_AdtEvalEng, a_prikaz);
                    // Delej_Return runs first, and then false ends processing at this level.
                    ret_val = false;
                    break;
                case "THROW":
                    Delej_Throw(a_AdtEvalEng, a_prikaz);
                    break;
                case "TRY":
                    Delej_Try(a_AdtEvalEng, a_prikaz);
                    break;
                case "CATCH":
                    Delej_Catch(a_AdtEvalEng, a_prikaz);
                    break;
                case "ENDTRY":
                    Delej_EndTry(a_AdtEvalEng, a_prikaz);
                    break;
                case "MESSAGEBOX":
                    Delej_MessageBox(a_AdtEvalEng, a_prikaz);
                    break;
                case "ON_ERROR":
                    Delej_OnError(a_AdtEvalEng, a_prikaz);
                    break;
                case "KONEC":
                    ret_val = false;
                    break;
                case "HALT":
                    a_AdtEvalEng.Print_Ln("Byl detekován příkaz HALT - script bude okamžitě předčasně ukončen.");
                    ret_val = false;
                    // Besides returning false, HALT prints a notice and sets _is_halt.
                    _is_halt = true;
                    break;
                case "STOP":
                    ret_val = Delej_Pause(a_AdtEvalEng, a_prikaz);
                    break;
                case "COMMIT":
                    // COMMIT and ROLLBACK are handled here as well as in ExecuteSqlCommand, so the
                    // same handlers run whichever base type the command has.
                    ret_val = Delej_Commit(a_AdtEvalEng, a_prikaz);
                    break;
                case "ROLLBACK":
                    ret_val = Delej_Rollback(a_AdtEvalEng, a_prikaz);
                    break;
                case "RECONNECT":
                    ret_val = Delej_ReConnect(a_AdtEvalEng, a_prikaz);
                    break;
                default:
                    throw new GAdtInvalidSyntaxException(21370056, 21300099, a_prikaz, a_prikaz.command_type);
            }
            #endregion select command action

            // Success is logged only when the handler returned normally. A thrown exception skips
            // this and goes to ExecuteCommand's catch.
            _AdtEvalEng.LogAdtSuccess(a_prikaz);

            // np. ukončení kvůli virtuelnímu odpojení uživatele
            if (a_AdtEvalEng.IsHalt)
            {
                // A halt raised inside the evaluation engine is copied here. Whenever IsHalt is
                // true, the command returns false even if its handler asked to continue.
                _is_halt = true;
            }
            if (IsHalt)
            {
                ret_val = false;
            }


            return ret_val;
        } // ExecuteAdtCommand
        #endregion ExecuteAdtCommand

        #region ExecuteSqlCommand
        /// <summary>
        /// Dispatches database statements. An emergency reconnect is tried first when the
        /// connection is down but should be up. If it is still down, GAdtSqlNoConnectException is
        /// thrown and ExecuteCommand handles it.
        /// </summary>
        private bool ExecuteSqlCommand(GEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            // try re-connect
            if (!_AdtEvalEng.Database.Connected && _AdtEvalEng.Database.ShouldBeConnected)
            {
                _AdtEvalEng.LogSqlError(new GAdtSqlNoConnectException(21300184, a_prikaz), "Bylo detekováno nenadálé ukončení DB připojení");
                // execute code
                _AdtEvalEng.Database.EmergencyRestoreConnect();
                // log results
                if (_AdtEvalEng.Database.Connected)
                {
                    _AdtEvalEng.LogError("Pokus o nouzové obnovení DB připojení byl úspěšný.");
                }
                else
                {
                    _AdtEvalEng.LogError("Pokus o nouzové obnovení DB připojení NEBYL úspěšný.");
                }
            }

            bool ret_val = true;
            a_AdtEvalEng.akt_command = a_prikaz;

            // integrity tests
            if (!_AdtEvalEng.Database.Connected)
            {
                // This check runs whether or not a reconnect was tried, so a connection that is
                // not expected to be up also makes every SQL command fail here.
                throw new GAdtSqlNoConnectException(21300185, a_prikaz);
            }

            #region select SQL command
            switch (a_prikaz.command_type)
            {
                case "COMMIT":
                    ret_val = Delej_Commit(a_AdtEvalEng, a_prikaz);
                    break;
                case "ROLLBACK":
                    ret_val = Delej_Rollback(a_AdtEvalEng, a_prikaz);
                    break;
                case "UNLOAD":
                case "OUTPUT":
                    ret_val = Delej_Unload(a_AdtEvalEng, a_prikaz);
                    break;
                case "LOAD":
                    ret_val = Delej_Load(a_AdtEvalEng, a_prikaz);
                    break;
                case "SELECT":
                    ret_val = Delej_Select(a_AdtEvalEng, a_prikaz);
                    break;
                default:
                    // Only type SQL:BEGIN with the exact lower-case text "begin work" is skipped
                    // as a no-op. The comparison is ordinal, so any other spelling goes to
                    // Delej_SqlCommand.
                    if (a_prikaz.command_type == "SQL:BEGIN" && a_prikaz.command_text == "begin work")
                    {
                        ret_val = true;
                    }
                    else
                    {
                        ret_val = Delej_SqlCommand(a_AdtEvalEng, a_prikaz);
                    }
                    break;
            }
            #endregion select SQL command
            return ret_val;
        }
        #endregion ExecuteSqlCommand

        #region RunVarReadFromSql
        /// <summary>
        /// Reads a script file line by line, looking for a header of the form "--NAME:" matched
        /// without regard to case. For var_name "owner" the key is "--OWNER:", and a line "--owner:
        /// x" matches. The first match wins and the rest of the file is not read. The matched line
        /// is cut at ":" by GStrFce.CutFrom and trimmed, and with no match the response carries an
        /// empty string.
        /// </summary>
        private GAdtVarReadFromSqlResponse RunReadFromSql(GAdtVarReadFromSqlRequest a_request)
        {
            // postupně čte chytře jednotlivé řádky
            string ret_val = "";
            string search_key = "--" + a_request.var_name.ToUpper() + ":";
            string line;
            // The using block disposes the reader even when the loop breaks early.
            using (TextReader reader = _AdtScriptSourceManager.MakeStreamReader(a_request.file_name))
            {
                while ((line = reader.ReadLine()) != null)
                {
                    if (line.StartsWith(search_key, StringComparison.InvariantCultureIgnoreCase))
                    {
                        ret_val = GStrFce.CutFrom(line, ":").Trim();
                        break;
                    }
                }
            }
            return new GAdtVarReadFromSqlResponse(ret_val);
        }
        #endregion RunVarReadFromSql

        #region RunGetFile
        private GAdtGetFileResponse RunGetFile(GAdtGetFileRequredRequest a_request)
        {
            // copies file from current script folder to temp foulder and returns the path to file

            string response = _AdtScriptSourceManager.ScriptToDisc(a_request.file_name);
            // The path from ScriptToDisc is returned unchanged inside the response.
            return new GAdtGetFileResponse(response);
        }
        #endregion RunGetFile

        #region IDisposable
        #region Private
        /// <summary>
        /// IDisposable code
        /// </summary>
        /// <param name="disposing"></param>
        protected virtual void Dispose(bool disposing)
        {
            // disposedValue makes repeated calls harmless, because only the first one disposes the
            // evaluation engine.
            if (!disposedValue)
            {
                if (disposing)
                {
                    // The evaluation engine is disposed only on the Dispose() path, where
                    // disposing is true.
                    if (_AdtEvalEng != null) _AdtEvalEng.Dispose();
                }

                disposedValue = true;
            }
        }
        #endregion

        /// <summary>
        /// IDisposable interface
        /// </summary>
        public void Dispose()
        {
            Dispose(true);
        }

        #endregion IDisposable

        #region == Extended Commands Evaluation

        #region == FUNCTION

        /// <summary>
        /// Execution of FUNCTION command
        /// </summary>
        /// <param name="a_AdtEvalEng"></param>
        /// <param name="a_prikaz"></param>
        /// <returns></returns>
        private bool Delej_Function(GEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
        {
            // Vyhodnotí funkci a přímo vypíše výsledek. Z prostředí SQL příkazu je to tedy stejné.
            // Z prostředí ADT příkazu se může hodit tam kde chceme volat PLSQL funkci a používat návratovou hodnotu.

            bool ret_val = true;
            // Drops the first five characters of command_text and trims the rest to get the
            // expression. A text shorter than five characters makes Substring throw
            // ArgumentOutOfRangeException.
            string funkce = a_prikaz.command_text.Substring(5).Trim();

            // list_from_select uz neni natvrdo v ADTEvaluation, ale dá se definovat... tedy:
            if (funkce.StartsWith("List_From_Select", true, CultureInfo.DefaultThreadCurrentCulture)) // No locale
            {
                //list_from_select( (<seznam_db_schemat>),<select>)
                ret_val = Delej_List_From_Select(a_AdtEvalEng, a_prikaz);
            }
            else
            {
                // The List_From_Select check above ignores case. Any other expression is evaluated
                // only for its side effects, and the result is discarded.
                try
                {
                    _ = a_AdtEvalEng.Evaluate(funkce);
                }
                catch (GAdtException ex)
                {
                    // add adt command info about location
                    ex.AdtCommand = a_prikaz;
                    // Only a GAdtException gets the command attached. Other exception types reach
                    // ExecuteCommand unchanged.
                    throw ex;
                }
            }
            // True unless the List_From_Select branch returned otherwise.
            return ret_val;
        }
        #endregion FUNCTION

        #endregion == Extended Commands Evaluation

        #endregion methods
    }
}
