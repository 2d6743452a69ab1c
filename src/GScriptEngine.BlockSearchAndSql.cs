/*
 * Skips over script commands to find where IF, TRY and WHILE blocks continue or end, and hands
 * SQL-related commands to a new GAdtSqlEngine. Each search raises _skip_command and reads through
 * ReadNextCommand, logging every command it passes. It recurses into nested blocks of the same
 * kind, so an inner terminator is not taken for the outer one. Before returning, each search
 * restores _skip_command and reports end of script as false, or as null for Hledej_Catch.
 */
using Telvovio.General;
using Telvovio.Support.EvaluationEngine;
using System;

namespace Telvovio.Support.ScriptEngine
{
	public partial class GScriptEngine : IDisposable
	{
		/// <summary>
		/// Both lock objects are static, so each is shared by every GScriptEngine instance.
		/// </summary>
		private static object total_command_time_obj_lock = new object();
		public static object thisDisplayRequredLock = new object();

		/// <summary>
		/// Stops at ENDIF, at ELSE, or at the first ELSEIF whose condition is true. ELSE and the
		/// true ELSEIF are pushed onto _if_stack, but ENDIF is not. Returns false if the script
		/// ends first.
		/// </summary>
		private bool Hledej_ElseOrEndIf(GEvaluationEngine a_AdtEvalEng)
		{
			bool found = true;
			// The flag is saved and restored rather than reset to false, because this search may
			// run inside an outer search that still needs it raised.
			bool oldSkipCommand = _skip_command;
			_skip_command = true;
			GAdtCommand command = null;
			do
			{
				command = ReadNextCommand();
				if (command != null)
				{
					_AdtEvalEng.LogSkippedCommand(command);
					if (command.command_type == "IF")
					{
						// A nested IF is skipped whole, so its ELSE, ELSEIF and ENDIF are not
						// mistaken for this block's.
						found = Hledej_EndIf();
					}
					else if (command.command_type == "ENDIF")
					{
						break;
					}
					else if (command.command_type == "ELSEIF")
					{
						string text = command.command_text;
						// The trimmed text after the --##ELSEIF marker must end with THEN, whose
						// four characters are cut. For example, 'x > 1 THEN' has length 10 and
						// leaves the 6 characters 'x > 1 '.
						string condition = GStrFce.CutFrom(text, text.ToUpper(), "--##ELSEIF", false);
						condition = condition.Trim();
						if (!condition.EndsWith("THEN", StringComparison.InvariantCultureIgnoreCase))
						{
							throw new Exception("ELSEIF - Chyba při vyhodnocení výrazu - musí končit THEN: " + condition);
						}
						condition = GStrFce.Left(condition, condition.Length - 4);
						object value = null;
						// Failures are mapped by exception type to hard script errors; the
						// specific catches must stay before the general one.
						try
						{
							value = a_AdtEvalEng.Evaluate(condition);
						}
						catch (InvalidCastException ex)
						{
							throw new GAdtInvalidTypeException(21370137, 21300208, command, new string[] { ex.Message }) { HardError = true };
						}
						catch (ArgumentException ex)
						{
							throw new GAdtInvalidArgumentException(21370136, 21300207, command, new string[] { ex.Message }) { HardError = true };
						}
						catch (Exception ex)
						{
							throw new GAdtException(21370135, 21300206, command, new string[] { ex.Message }) { HardError = true };
						}
						// A non-boolean result, including null, is rejected rather than treated as
						// false.
						if (!(value is bool))
						{
							throw new Exception("ELSEIF - Chyba při vyhodnocení podmínky výrazu: " + condition);
						}
						if ((bool)value)
						{
							_if_stack.Push(command);
							break;
						}
					}
					else if (command.command_type == "ELSE")
					{
						_if_stack.Push(command);
						break;
					}
				}
				else
				{
					found = false;
				}
			} while (command != null && found);
			_skip_command = oldSkipCommand;
			return found;
		}

		/// <summary>
		/// Recurses for nested IFs and passes over ELSE and ELSEIF. Returns false when the script
		/// ends before ENDIF.
		/// </summary>
		private bool Hledej_EndIf()
		{
			bool found = true;
			bool oldSkipCommand = _skip_command;
			_skip_command = true;
			GAdtCommand command = null;
			do
			{
				command = ReadNextCommand();
				if (command != null)
				{
					_AdtEvalEng.LogSkippedCommand(command);
					if (command.command_type == "IF")
					{
						found = Hledej_EndIf();
					}
					else if (command.command_type == "ENDIF")
					{
						break;
					}
				}
				else
				{
					found = false;
				}
			} while (command != null && found);
			_skip_command = oldSkipCommand;
			return found;
		}

		/// <summary>
		/// Stops at the first CATCH outside nested TRY blocks and returns the trimmed text between
		/// the parentheses of its original command text. Returns null if the script ends first.
		/// </summary>
		private string Hledej_Catch()
		{
			string exceptionName = null;
			bool found = true;
			bool oldSkipCommand = _skip_command;
			_skip_command = true;
			GAdtCommand command = null;
			do
			{
				command = ReadNextCommand();
				if (command != null)
				{
					_AdtEvalEng.LogSkippedCommand(command);
					if (command.command_type == "TRY")
					{
						found = Hledej_EndTry();
					}
					else if (command.command_type == "CATCH")
					{
						exceptionName = GStrFce.CutFromTo(command.command_text_orig, "(", ")", false);
						exceptionName = exceptionName.Trim();
						break;
					}
				}
				else
				{
					found = false;
				}
			} while (command != null && found);
			_skip_command = oldSkipCommand;
			return exceptionName;
		}

		/// <summary>
		/// Recurses for nested TRY blocks and returns false if the script ends before ENDTRY.
		/// </summary>
		private bool Hledej_EndTry()
		{
			bool found = true;
			bool oldSkipCommand = _skip_command;
			_skip_command = true;
			GAdtCommand command = null;
			do
			{
				command = ReadNextCommand();
				if (command != null)
				{
					_AdtEvalEng.LogSkippedCommand(command);
					if (command.command_type == "TRY")
					{
						found = Hledej_EndTry();
					}
					else if (command.command_type == "ENDTRY")
					{
						break;
					}
				}
				else
				{
					found = false;
				}
			} while (command != null && found);
			_skip_command = oldSkipCommand;
			return found;
		}

		/// <summary>
		/// Recurses for nested WHILE loops and returns false if the script ends before ENDLOOP.
		/// </summary>
		private bool Hledej_Loop()
		{
			bool found = true;
			bool oldSkipCommand = _skip_command;
			_skip_command = true;
			GAdtCommand command = null;
			do
			{
				command = ReadNextCommand();
				if (command != null)
				{
					_AdtEvalEng.LogSkippedCommand(command);
					if (command.command_type == "WHILE")
					{
						found = Hledej_Loop();
					}
					else if (command.command_type == "ENDLOOP")
					{
						break;
					}
				}
				else
				{
					found = false;
				}
			} while (command != null && found);
			_skip_command = oldSkipCommand;
			return found;
		}

		/// <summary>
		/// Each Delej_ method builds a new GAdtSqlEngine on the given evaluator and returns its
		/// result, so no engine instance is reused between commands.
		/// </summary>
		private bool Delej_DbSelect(GEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
		{
			return new GAdtSqlEngine(a_AdtEvalEng).Db_Select(a_prikaz);
		}

		private bool Delej_List_From_Select(GEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
		{
			return new GAdtSqlEngine(a_AdtEvalEng).Db_List_From_Select(a_prikaz);
		}

		private bool Delej_SqlCommand(GEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
		{
			return new GAdtSqlEngine(a_AdtEvalEng).Delej_SqlCommand(a_prikaz);
		}

		private bool Delej_Commit(GEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
		{
			return new GAdtSqlEngine(a_AdtEvalEng).Delej_Commit(a_prikaz);
		}

		private bool Delej_ReConnect(GEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
		{
			return new GAdtSqlEngine(a_AdtEvalEng).Delej_ReConnect(a_prikaz);
		}

		private bool Delej_Rollback(GEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
		{
			return new GAdtSqlEngine(a_AdtEvalEng).Delej_Rollback(a_prikaz);
		}

		private bool Delej_Unload(GEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
		{
			return new GAdtSqlEngine(a_AdtEvalEng).Delej_Unload(a_prikaz);
		}

		private bool Delej_Load(GEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
		{
			return new GAdtSqlEngine(a_AdtEvalEng).Delej_Load(a_prikaz);
		}

		private bool Delej_Select(GEvaluationEngine a_AdtEvalEng, GAdtCommand a_prikaz)
		{
			return new GAdtSqlEngine(a_AdtEvalEng).Delej_Select(a_prikaz);
		}
	}
}
