/*
 * Adds Clone, which builds a new stack holding the same items in the same order.
 */
using System;
using System.Collections.Generic;

namespace Telvovio.Support.ScriptEngine
{
	public static class StackExtensions
	{
		public static Stack<T> Clone<T>(this Stack<T> original)
		{
			var tmpStack = new T[original.Count];
			original.CopyTo(tmpStack, 0);
			// CopyTo lists the top first and the constructor pushes in sequence, so reversing
			// keeps the original top on top.
			Array.Reverse(tmpStack);
			return new Stack<T>(tmpStack);
		}
	}
}
