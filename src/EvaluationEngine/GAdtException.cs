/*
 * Defines the base exception of the script engine, which adds to GException the command that
 * failed so that messages can point at its script and line. Both public constructors pass no inner
 * exception and go through the protected one, which subclasses use to pass an inner exception.
 * AdtErrText falls back to Message until something sets it.
 */
using System;
using System.Reflection;
using Telvovio.General;

namespace Telvovio.Support.EvaluationEngine
{
    /// <summary>
    /// An error of the script engine: a_context is the place, a_code the message number.
    /// </summary>
    public class GAdtException : GException
    {
        private string _adt_err_text;

        public GAdtException(int a_context, int a_code, GAdtCommand a_command, params string[] a_args)
            : this(a_context, a_code, (Exception)null, a_command, a_args)
        {
        }

        public GAdtException(int a_context, int a_code, Assembly a_assembly, GAdtCommand a_command, params string[] a_args)
            : this(a_context, a_code, (Exception)null, a_command, a_args)
        {
        }

        protected GAdtException(int a_context, int a_code, Exception a_inner, GAdtCommand a_command, string[] a_args)
            : base(a_context, a_code, a_inner, a_args)
        {
            AdtCommand = a_command;
        }

        public int AdtErrNumber
        {
            get { return Code; }
        }

        public string AdtErrText
        {
            get { return _adt_err_text ?? Message; }
            set { _adt_err_text = value; }
        }

        /// <summary>
        /// The message with the script, line and command text.
        /// </summary>
        public string LongMessage
        {
            get
            {
                if (AdtCommand == null)
                    return AdtErrText;
                // Adds one to from_line for display, so from_line 4 appears as "name [5]: text"
                // under the error text.
                return AdtErrText + Environment.NewLine + AdtCommand.script_name + " [" + (AdtCommand.from_line + 1) + "]: " + AdtCommand.command_text_orig;
            }
        }

        public GAdtCommand AdtCommand { get; set; }

        public bool HardError { get; set; }
    }
}
