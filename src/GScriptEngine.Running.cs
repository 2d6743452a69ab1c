/*
 * Runs a script through its evaluation engine one command at a time, either to the end or as a
 * single step. MainRun and StepOne(context) first attach the run context and publish its revision
 * as global variables. They then call Run or StepOne(). When a GAdtException escapes, they hand
 * its details to an optional error script that runs as a macro, and they rethrow unless that
 * script returns true. Run hands each MULTITASK START block to RunMultiTask, where one producer
 * task feeds a bounded queue and several workers drain it, each against a cloned engine.
 * RunInclude runs another script in a child engine that shares the callbacks, passes parameters in
 * and collects numbered output variables. DoLoad and DoUnLoad turn source-manager failures into
 * responses.
 */
using Telvovio.General;
using Telvovio.Support.AdtScriptSourceManager;
using Telvovio.Support.EvaluationEngine;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Telvovio.Support.ScriptEngine
{
    public partial class GScriptEngine : IDisposable
    {
        #region Public Methods


        /// <summary>
        /// Returns Run's result, or false when the error script suppressed the exception, because
        /// returnValue keeps its initial false in that case.
        /// </summary>
        public bool MainRun(GAdtRunContext adtRunContext)
        {
            bool returnValue = false;

            // RunContext is assigned before the null check, so passing null replaces any context
            // left from an earlier run.
            _AdtEvalEng.RunContext = adtRunContext;
            if (adtRunContext != null && !String.IsNullOrWhiteSpace(adtRunContext.revize))
            {
                // The three revision parts built from the revize text become global variables, so
                // every script and included macro can read them.
                GRevize revize = new GRevize(adtRunContext.revize);
                _AdtEvalEng.SetGVar("Var.app_revize", revize.Revize);
                _AdtEvalEng.SetGVar("Var.app_verze", revize.VerzeTxt);
                _AdtEvalEng.SetGVar("Var.app_faze", revize.Faze);
            }


            // Only GAdtException is intercepted; any other exception, including the
            // OperationCanceledException thrown by Run on cancellation, passes through unchanged.
            try
            {
                returnValue = Run();
            }
            catch (GAdtException ex)
            {
                bool throw_exception = true;

                // With no error script name configured, throw_exception stays true and the
                // original exception is rethrown.
                if (!String.IsNullOrWhiteSpace(_AdtEvalEng.error_script_name))
                {
                    try
                    {
                        // These entries become variables in the error script's engine through
                        // SetVar in RunInclude; when the exception carries no AdtCommand, every
                        // command-related entry is an empty string.
                        Dictionary<String, object> parametry = new Dictionary<string, object>();
                        parametry.Add("Var.error_number", ex.AdtErrNumber);
                        parametry.Add("Var.error_text", ex.AdtErrText);
                        parametry.Add("Var.error_message", ex.Message);
                        parametry.Add("Var.error_long_message", ex.LongMessage);
                        parametry.Add("Var.error_script_name", ex.AdtCommand?.script_name ?? "");
                        parametry.Add("Var.error_script_stack", ex.AdtCommand?.script_stack ?? "");
                        parametry.Add("Var.error_command_text", ex.AdtCommand?.command_log_text ?? "");
                        parametry.Add("Var.error_command_text_orig", ex.AdtCommand?.command_text_orig ?? "");
                        // The null-conditional applies to the whole chain, so a null AdtCommand
                        // gives null and then "" rather than the text of a default number.
                        parametry.Add("Var.error_from_line", (ex.AdtCommand?.from_line.ToString() ?? ""));
                        parametry.Add("Var.error_from_char", (ex.AdtCommand?.from_line_char.ToString() ?? ""));
                        parametry.Add("Var.error_to_char", (ex.AdtCommand?.to_line_char.ToString() ?? ""));

                        // The MACRO type makes RunInclude throw when the script cannot be found,
                        // and it copies the handler's locals back into this engine through
                        // ReturnFromMacro.
                        GAdtIncludeRequest adtIncludeRequest = new GAdtIncludeRequest(_AdtEvalEng, VTYPEINCLUDE.MACRO, _AdtEvalEng.error_script_name, parametry);

                        GAdtIncludeResponse adtIncludeResponse = this.RunInclude(adtIncludeRequest);

                        // Only the first return value counts, taken from Var.out_arg_0 or else
                        // Var.out_param_0. For example, a handler that sets Var.out_arg_0 to true
                        // suppresses the exception, while a string "true" or a missing value does
                        // not.
                        if (adtIncludeResponse.returnValues.Count() > 0)
                        {
                            object first_value = adtIncludeResponse.returnValues[0];
                            if (first_value is bool && (bool)first_value) throw_exception = false;
                        }
                    }
                    catch
                    {

                    }
                }

                // If the handler itself failed, the empty catch swallowed that failure and
                // throw_exception is still true, so the original error surfaces, not the
                // handler's.
                if (throw_exception)
                {
                    // A bare throw keeps the original exception and its stack trace.
                    throw;
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Prepares the engine exactly as MainRun does and applies the same error-script handling,
        /// but executes only one command through StepOne().
        /// </summary>
        public bool StepOne(GAdtRunContext adtRunContext)
        {
            bool returnValue = false;

            _AdtEvalEng.RunContext = adtRunContext;
            if (adtRunContext != null && !String.IsNullOrWhiteSpace(adtRunContext.revize))
            {
                GRevize revize = new GRevize(adtRunContext.revize);
                _AdtEvalEng.SetGVar("Var.app_revize", revize.Revize);
                _AdtEvalEng.SetGVar("Var.app_verze", revize.VerzeTxt);
                _AdtEvalEng.SetGVar("Var.app_faze", revize.Faze);
            }


            try
            {
                // The single step bypasses Run's cancellation check and its COMMENT and MULTITASK
                // handling.
                returnValue = StepOne();
            }
            catch (GAdtException ex)
            {
                bool throw_exception = true;

                if (!String.IsNullOrWhiteSpace(_AdtEvalEng.error_script_name))
                {
                    try
                    {
                        Dictionary<String, object> parametry = new Dictionary<string, object>();
                        parametry.Add("Var.error_number", ex.AdtErrNumber);
                        parametry.Add("Var.error_text", ex.AdtErrText);
                        parametry.Add("Var.error_message", ex.Message);
                        parametry.Add("Var.error_long_message", ex.LongMessage);
                        parametry.Add("Var.error_script_name", ex.AdtCommand?.script_name ?? "");
                        parametry.Add("Var.error_script_stack", ex.AdtCommand?.script_stack ?? "");
                        parametry.Add("Var.error_command_text", ex.AdtCommand?.command_log_text ?? "");
                        parametry.Add("Var.error_command_text_orig", ex.AdtCommand?.command_text_orig ?? "");
                        parametry.Add("Var.error_from_line", (ex.AdtCommand?.from_line.ToString() ?? ""));
                        parametry.Add("Var.error_from_char", (ex.AdtCommand?.from_line_char.ToString() ?? ""));
                        parametry.Add("Var.error_to_char", (ex.AdtCommand?.to_line_char.ToString() ?? ""));

                        GAdtIncludeRequest adtIncludeRequest = new GAdtIncludeRequest(_AdtEvalEng, VTYPEINCLUDE.MACRO, _AdtEvalEng.error_script_name, parametry);

                        GAdtIncludeResponse adtIncludeResponse = this.RunInclude(adtIncludeRequest);

                        if (adtIncludeResponse.returnValues.Count() > 0)
                        {
                            object first_value = adtIncludeResponse.returnValues[0];
                            if (first_value is bool && (bool)first_value) throw_exception = false;
                        }
                    }
                    catch
                    {

                    }
                }

                if (throw_exception)
                {
                    throw;
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Returns true when the script ran out of commands, and false as soon as a command's
        /// execution returned false; cancellation ends it with an exception instead of a return
        /// value.
        /// </summary>
        public bool Run()
        {
            bool _continue = true;

            try
            {

                GAdtCommand adtCommand = null;

                do
                {
                    // A null command marks the end of the script; the loop then stops, leaving
                    // _continue as the last command set it.
                    adtCommand = ReadNextCommand();

                    if (adtCommand != null)
                    {
                        // Once cancellation is requested, the command just read is not executed,
                        // and the check below throws.
                        if (!Cancelation_token.IsCancellationRequested)
                        {
                            // Comments are neither executed nor logged, and they never stop the
                            // loop.
                            if (adtCommand.command_type == "COMMENT")
                            {
                                _continue = true;
                            }
                            else if (adtCommand.command_type == "MULTITASK" && adtCommand.command_text.Contains("START", StringComparison.InvariantCultureIgnoreCase))
                            {
                                // The START command is logged here because it never reaches
                                // ExecuteCommand. RunMultiTask then reads the following commands
                                // itself up to the matching STOP, so this loop resumes after the
                                // block. A MULTITASK command without START goes to ExecuteCommand.
                                _AdtEvalEng.LogAdtCommand(adtCommand, false);
                                _continue = RunMultiTask(adtCommand);
                            }
                            else
                            {
                                _continue = ExecuteCommand(_AdtEvalEng, adtCommand);
                            }
                        }
                    }

                    if (Cancelation_token.IsCancellationRequested)
                    {
                        // The check runs after every iteration, including the one that read null.
                        // The thrown exception carries script_stack in its message and the token
                        // itself.
                        throw new OperationCanceledException(string.Format("Výkon scriptu předčasně ukončen na základě signálu Calcel. {0}", script_stack), Cancelation_token);
                    }

                } while (adtCommand != null && _continue);


            }
            catch
            {
                throw;
            }

            return _continue;
        }

        /// <summary>
        /// Runs the commands between MULTITASK START and STOP in parallel. A producer task reads
        /// them into a bounded queue and pocet_vlaken_max workers execute them, so their order
        /// across workers is not fixed. The method returns false when any command returns false,
        /// and it rethrows the first failure.
        /// </summary>
        public bool RunMultiTask(GAdtCommand a_prikaz)
        {
            int pocet_vlaken_max = 16;
            bool returnValue = true;

            // With a capacity of 100 the producer blocks in Add while 100 commands are waiting,
            // which keeps it from reading far ahead of the workers.
            BlockingCollection<GAdtCommand> v_fronta_prikazu = new BlockingCollection<GAdtCommand>(100);

            using CancellationTokenSource v_cancel_source = CancellationTokenSource.CreateLinkedTokenSource(Cancelation_token);

            // A numeric result from CutFrom replaces the default of 16 workers. For example, "4"
            // gives 4 workers, while "0" or "40" fall outside 1..32 and give
            // Environment.ProcessorCount; non-numeric or empty text keeps 16.
            string str_pocet_vlaken = a_prikaz.command_text.CutFrom(a_prikaz.command_text.ToUpper(), "START", false).Trim();
            if (str_pocet_vlaken != "" && GStrFce.IsNumber(str_pocet_vlaken))
            {
                pocet_vlaken_max = int.Parse(str_pocet_vlaken);
            }
            if (pocet_vlaken_max < 1 || pocet_vlaken_max > 32)
            {
                pocet_vlaken_max = System.Environment.ProcessorCount;
            }

            // The producer stops reading at MULTITASK STOP, at the end of the script, or when the
            // linked source is cancelled. It calls CompleteAdding on every exit path so that the
            // workers' loops can end.
            Task<int> v_VytvoreniFrontyTask =
                Task.Factory.StartNew<int>(
                    a_fronta =>
                    {
                        bool continue_ = true;
                        int pocet_prikazu = 0;
                        var ch = (BlockingCollection<GAdtCommand>)a_fronta;
                        try
                        {
                            #region Načtení příkazů a přibalení do fronty
                            GAdtCommand command = null;

                            do
                            {
                                command = ReadNextCommand();

                                if (command != null)
                                {
                                    if (!v_cancel_source.IsCancellationRequested)
                                    {

                                        // The STOP command is neither queued nor executed; it only
                                        // ends reading, which is why the method logs a STOP line
                                        // itself at the end.
                                        if (command.command_type == "MULTITASK" && command.command_text.Contains("STOP", StringComparison.InvariantCultureIgnoreCase))
                                        {
                                            continue_ = false;
                                        }
                                        else
                                        {
                                            // Queued commands carry the outer token rather than
                                            // the linked one, so a false result in one worker does
                                            // not cancel commands that are already running.
                                            command.cancel_token = Cancelation_token;
                                            // When the linked source is cancelled while Add is
                                            // blocked on a full queue, Add throws
                                            // OperationCanceledException, which is caught below
                                            // and is not reported as a failure.
                                            ch.Add(command, v_cancel_source.Token);
                                        }
                                    }
                                }

                            } while (continue_ && command != null && !v_cancel_source.IsCancellationRequested);
                            #endregion

                            // Without CompleteAdding, GetConsumingEnumerable in the workers would
                            // keep waiting on an empty queue and Task.WaitAll would never return.
                            v_fronta_prikazu.CompleteAdding();
                        }
                        catch (OperationCanceledException)
                        {
                            v_fronta_prikazu.CompleteAdding();
                        }
                        catch (Exception)
                        {
                            v_fronta_prikazu.CompleteAdding();
                            // Other errors end adding first, so the workers can finish, and then
                            // surface through Task.WaitAll as an AggregateException.
                            throw;
                        }

                        return pocet_prikazu;
                    },
                    v_fronta_prikazu,
                    Cancelation_token
                    );


            // create and start one or more tasks for executing commands from the queue
            Task[] taskArray = new Task[pocet_vlaken_max];

            // Each worker receives its index as task state instead of capturing j, which the loop
            // keeps changing after the task has started.
            for (int j = 0; j < pocet_vlaken_max; j++)
            {
                GInt32 taskNum = new GInt32(j);

                taskArray[j] = Task.Factory.StartNew(
                                        a_task_id =>
                                        {
                                            // Worker ids are 1-based: the worker started with j =
                                            // 0 gets task_id 1.
                                            int task_id = (Int32)(GInt32)a_task_id + 1;

                                            bool _continue = true;

                                            GEvaluationEngine adtEvalEng_child = null;
                                            try
                                            {
                                                // Each worker executes against its own clone of the
                                                // evaluation engine rather than the shared
                                                // _AdtEvalEng.
                                                adtEvalEng_child = this._AdtEvalEng.CloneEvaluationEngine();
                                            }
                                            catch (Exception ex)
                                            {
                                                // A failed clone is reported against the START
                                                // command, and that worker takes no commands; the
                                                // other workers keep draining the queue.
                                                a_prikaz.Error = ex;
                                                DisplayRequred(new GAdtDisplayRequest(GRequrementEnum.OK, "Chyba při vykonání scriptu", ex.Message, a_prikaz));
                                                adtEvalEng_child = null;
                                            }

                                            if (adtEvalEng_child != null)
                                            {
                                                adtEvalEng_child.task_id = task_id;


                                                // Scripts can read their worker's number as the
                                                // local variable Var.task_id.
                                                adtEvalEng_child.SetLVar("Var.task_id", task_id);
                                                adtEvalEng_child.task_id = task_id;

                                                // The enumeration blocks until a command arrives or
                                                // adding is completed. Cancelling the outer token
                                                // throws OperationCanceledException here, which
                                                // reaches Task.WaitAll.
                                                foreach (GAdtCommand item in v_fronta_prikazu.GetConsumingEnumerable(Cancelation_token))
                                                {
                                                    // After the linked source is cancelled, a worker
                                                    // stops at the next command it takes and does not
                                                    // execute it.
                                                    if (v_cancel_source.IsCancellationRequested)
                                                        return;

                                                    // Each executed command records which worker ran it.
                                                    item.task_id = adtEvalEng_child.task_id;

                                                    if (item.command_type == "COMMENT")
                                                    {
                                                        _continue = true;
                                                    }
                                                    else
                                                    {
                                                        _continue = ExecuteCommand(adtEvalEng_child, item);
                                                    }

                                                    if (!_continue)
                                                    {
                                                        // A command returning false cancels the linked
                                                        // source, which stops the producer and the other
                                                        // workers, and ends the script after the block.
                                                        returnValue = false;
                                                        v_cancel_source.Cancel();
                                                        return;
                                                    }
                                                }
                                            }
                                        }, taskNum, Cancelation_token);
            }

            // The producer is waited on together with the workers, so its exceptions are observed
            // too.
            List<Task> listTask = new List<Task>(taskArray);
            listTask.Add(v_VytvoreniFrontyTask);

            // Wait for all the tasks to finish.
            try
            {
                // WaitAll returns only after every task has finished, and it throws an
                // AggregateException if any of them faulted or was cancelled.
                Task.WaitAll(listTask.ToArray());
            }
            catch (AggregateException ae)
            {
                // A failure also cancels the linked source, so any part of the block still running
                // winds down.
                returnValue = false;
                v_cancel_source.Cancel();

                // A single failure is printed and rethrown on its own; with several, each
                // flattened inner exception is printed and then the first is rethrown.
                if (ae.InnerExceptions.Count == 1)
                {
                    Console.WriteLine($"-- <ERROR> {ae.InnerExceptions[0].Message} {ae.InnerExceptions[0].StackTrace}");
                    throw ae.InnerExceptions[0];
                }
                else
                {
                    // Display information about each exception. 
                    foreach (var e in ae.Flatten().InnerExceptions)
                    {
                        if (e is GAdtException)
                        {
                            Console.WriteLine($"-- <ERROR> {e.Message} {e.StackTrace}");
                        }
                        else
                        {
                            Console.WriteLine($"-- <ERROR> {e.Message} {e.StackTrace}");
                        }
                    }
                }
                throw ae.InnerExceptions[0];
            }
            finally
            {

                // The queue is disposed on both paths, only after WaitAll has returned or thrown.
                v_fronta_prikazu.Dispose();
                v_fronta_prikazu = null;
            }

            // This line stands in the log for the STOP command, which the producer consumed
            // without logging it.
            _AdtEvalEng.LogAdtCommand("--##MULTITASK STOP;;", true);

            // This is still true unless a worker's command returned false.
            return returnValue;
        }

        /// <summary>
        /// Rozklíčuje vstupní parametry a výstupní a vrací jako return values 
        /// </summary>
        /// <param name="a_request"></param>
        /// <returns></returns>
        private GAdtIncludeResponse RunInclude(GAdtIncludeRequest a_request)
        {
            // Picks a script source in this order: the current source manager if it knows the
            // file, then a disk source for an existing path that has a directory part. Otherwise
            // it returns an empty response for INCLUDE and throws for MACRO or any other type.
            IGAdtScriptSourceManager adtScriptSourceManager_lokal = null;

            bool is_macro = false;
            bool sub_run_is_optional = false;
            if (a_request.include_type == VTYPEINCLUDE.MACRO)
            {
                is_macro = true;
            }
            else if (a_request.include_type == VTYPEINCLUDE.INCLUDE)
            {
                sub_run_is_optional = true;
            }

            GAdtIncludeResponse adtIncludeResponse = new GAdtIncludeResponse();

            GEvaluationEngine v_original_engine = a_request.AdtEvaluationEngine_parent;

            {
                // The parent's file variables are saved before the child runs, with defaults when
                // they are unset, so they can be restored after a macro returns.
                bool v_original_file_is_unicode = v_original_engine.GetVar("Var.file_is_unicode", false);
                string v_original_file_encoding = v_original_engine.GetVar("Var.file_encoding", "ASCII");
                string v_original_full_file_path = v_original_engine.GetVar("Var.full_file_path", v_original_engine.script_name);
                string v_original_file_path = v_original_engine.GetVar("Var.file_path", System.IO.Path.GetDirectoryName(v_original_engine.script_name) + "\\");
                string v_original_file_name = v_original_engine.GetVar("Var.file_name", System.IO.Path.GetFileName(v_original_engine.script_name));

                // When scripts come from the editor and the file exists on disk, it is loaded into
                // the editor first so that the source manager can find it.
                if (_AdtScriptSourceManager.ScriptSource == "editor" && File.Exists(a_request.file_name))
                {
                    _AdtScriptSourceManager.ScriptToEditor(a_request.file_name);
                }

                if (_AdtScriptSourceManager.ScriptExists(a_request.file_name))
                {
                    adtScriptSourceManager_lokal = _AdtScriptSourceManager;
                }
                else if (GFileUtils.IsValidPathCharacters(a_request.file_name) && File.Exists(a_request.file_name) && (Path.GetDirectoryName(a_request.file_name) != "" && Path.GetDirectoryName(a_request.file_name) != null))
                {
                    adtScriptSourceManager_lokal = new GAdtScriptSourceManagerDisk(a_request.file_name);
                }
                else
                {
                    // A missing optional include runs nothing and returns a response with no
                    // values and no halt flag.
                    if (sub_run_is_optional)
                    {
                        // include je opcni a script v procheru není, nejspis share server, může předávat do trochu rozsáhlejšího nasazení jako jsou pluginy
                        adtScriptSourceManager_lokal = null;
                    }
                    else
                    {
                        //21300096=Nepodařilo se nalézt scriptovací soubor
                        //21370034=Chyba při provádění příkazu Include nebo Macro
                        throw new GAdtInvalidScriptException(21370034, 21300096, null, new string[] { a_request.file_name });
                    }
                }

                if (adtScriptSourceManager_lokal != null)
                {
                    // The reader stays open for the child run and for collecting return values,
                    // and it is disposed afterwards.
                    using (IGAdtScriptReader adtScriptReader_lokal = adtScriptSourceManager_lokal.MakeAdtScriptReader(a_request.file_name))
                    {
                        GScriptEngine adtScriptEngine_lokal = new GScriptEngine(adtScriptSourceManager_lokal, adtScriptReader_lokal, a_request.AdtEvaluationEngine_parent.Cancelation_token, this, v_original_engine, is_macro);
                        // The child shares this engine's callbacks, so its display requests and
                        // command events reach the same handlers.
                        adtScriptEngine_lokal.OnDisplayRequred = this.OnDisplayRequred;
                        adtScriptEngine_lokal.BeforCommandExecute = this.BeforCommandExecute;
                        adtScriptEngine_lokal.AfterVarValueChanged = this.AfterVarValueChanged;
                        adtScriptEngine_lokal.AfterCommandExecuted = this.AfterCommandExecuted;
                        adtScriptEngine_lokal.AfterCommandExecutedWithError= this.AfterCommandExecutedWithError;

                        // Each request parameter becomes a variable in the child's evaluation
                        // engine before it starts.
                        foreach (KeyValuePair<string, object> item in a_request.parametry)
                        {
                            adtScriptEngine_lokal.AdtEvalEng.SetVar(item.Key, item.Value);
                        }

                        // The child's boolean result is ignored and its exceptions propagate to
                        // the caller; only IsHalt and the output variables are reported.
                        adtScriptEngine_lokal.Run();

                        // A halt inside the child is passed to the caller through the response.
                        if (adtScriptEngine_lokal.IsHalt)
                        {
                            adtIncludeResponse.IsHalt = true;
                        }

                        if (is_macro)
                        {
                            //zkopirió lokální promenne
                            v_original_engine.ReturnFromMacro(adtScriptEngine_lokal.AdtEvalEng);

                            //nastavit navrátové promenne 
                            v_original_engine.SetVar("Var.full_file_path", v_original_full_file_path);
                            // Restoring these after ReturnFromMacro gives the saved values
                            // priority over anything the macro copied back.
                            v_original_engine.SetVar("Var.file_path", v_original_file_path);
                            v_original_engine.SetVar("Var.file_name", v_original_file_name);
                            v_original_engine.SetVar("Var.file_is_unicode", v_original_file_is_unicode);
                            v_original_engine.SetVar("Var.file_encoding", v_original_file_encoding);
                        }

                        // Collects consecutive outputs from index 0, preferring out_arg_i over
                        // out_param_i and stopping at the first index with neither. For example,
                        // out_arg_0 and out_param_1 give two values, while a lone out_arg_1 gives
                        // none; at most 1000 are read.
                        for (int i = 0; i < 1000; i++)
                        {
                            string name1 = "Var.out_arg_" + i.ToString();
                            string name2 = "Var.out_param_" + i.ToString();

                            if (adtScriptEngine_lokal.AdtEvalEng.Variables.ContainsKey(name1))
                            {
                                object retval = adtScriptEngine_lokal.AdtEvalEng.Variables[name1];
                                adtIncludeResponse.returnValues.Add(retval);

                            }
                            else if (adtScriptEngine_lokal.AdtEvalEng.Variables.ContainsKey(name2))
                            {
                                object retval = adtScriptEngine_lokal.AdtEvalEng.Variables[name2];
                                adtIncludeResponse.returnValues.Add(retval);
                            }
                            else
                            {
                                break;
                            }
                        }
                    }
                }
            }

            return adtIncludeResponse;
        }


        /// <summary>
        /// provede načtení scriptu do paměti 
        /// </summary>
        /// <param name="a_request"></param>
        private GAdtLoadScriptResponse DoLoad(GAdtLoadScriptRequest a_request)
        {
            // With blank script_text the script is loaded from file_name; otherwise the text
            // itself is stored under script_name.
            try
            {
                bool result = false;
                if (string.IsNullOrWhiteSpace(a_request.script_text))
                {
                    result = (_AdtScriptSourceManager.ScriptToMem(a_request.script_name, a_request.file_name));
                }
                else
                {
                    result = (_AdtScriptSourceManager.ScriptTextToMem(a_request.script_name, a_request.script_text));
                }


                return new GAdtLoadScriptResponse(result, "");
            }
            catch (Exception ex)
            {
                // Exceptions become a false result that carries the message, so loading never
                // throws to the caller.
                return new GAdtLoadScriptResponse(false, ex.Message);
            }

        }

        /// <summary>
        /// odloadovat(UnLoadScript) script "path.script"; 
        /// </summary>
        /// <param name="a_request"></param>
        private GAdtUnLoadScriptResponse DoUnLoad(GAdtUnLoadScriptRequest a_request)
        {
            try
            {
                // Removes script_name from memory; a failure is reported as false with the
                // exception's message instead of being thrown.
                return new GAdtUnLoadScriptResponse(_AdtScriptSourceManager.ScriptFromMem(a_request.script_name), "");
            }
            catch (Exception ex)
            {
                return new GAdtUnLoadScriptResponse(false, ex.Message);
            }

        }

        #endregion


        #region Private Helpers

        /// <summary>
        /// Reads and executes exactly one command and returns false when the script has ended.
        /// Comments and MULTITASK commands go straight to ExecuteCommand, and cancellation is not
        /// checked.
        /// </summary>
        public bool StepOne()
        {
            bool returnValue = false;

            GAdtCommand adtCommand = null;

            adtCommand = ReadNextCommand();
            if (adtCommand != null)
            {
                returnValue = ExecuteCommand(_AdtEvalEng, adtCommand);
            }
            return returnValue;
        }
        #endregion

    }
}
