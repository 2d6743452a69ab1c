/*
 * Holds a WHILE command with separate copies of the IF and TRY stacks, taken at construction and
 * unaffected by later changes to the live stacks.
 */
using Telvovio.Support.EvaluationEngine;
using System.Collections.Generic;

namespace Telvovio.Support.ScriptEngine
{
	public class GWhilePoint
	{
		public GAdtCommand _adtCommand;
		public Stack<GAdtCommand> _if_stack;
		public Stack<GTryCatchPoint> _try_stack;

		public GWhilePoint(GAdtCommand a_adtCommand, Stack<GAdtCommand> a_if_stack, Stack<GTryCatchPoint> a_try_stack)
		{
			_adtCommand = a_adtCommand;
			_if_stack = a_if_stack.Clone();
			_try_stack = a_try_stack.Clone();
		}
	}
}
