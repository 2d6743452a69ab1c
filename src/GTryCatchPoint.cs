/*
 * Holds a TRY command with separate copies of the WHILE and IF stacks, so later pushes and pops on
 * the live stacks leave the saved copies unchanged.
 */
using Telvovio.Support.EvaluationEngine;


using System.Collections.Generic;

namespace Telvovio.Support.ScriptEngine
{
	public class GTryCatchPoint
	{
		public GAdtCommand _adtCommand;
		public Stack<GWhilePoint> _while_stack;
		public Stack<GAdtCommand> _if_stack;

		public GTryCatchPoint(GAdtCommand a_adtCommand, Stack<GWhilePoint> a_while_stack, Stack<GAdtCommand> a_if_stack)
		{
			_adtCommand = a_adtCommand;
			_while_stack = a_while_stack.Clone();
			_if_stack = a_if_stack.Clone();
		}
	}
}
