using System;

namespace Telvovio.General
{
    /// <summary>
    /// An error raised by number: a_context is the place, a_code the message number. The message
    /// texts are resources that are not in this repository, so the message is built from the
    /// numbers and the arguments only.
    /// </summary>
    public class GException : Exception
    {
        public int Code { get; }

        public int Context { get; }

        public GException(int a_context, int a_code, params string[] a_args)
            : this(a_context, a_code, null, a_args)
        {
        }

        public GException(int a_context, int a_code, Exception a_inner, params string[] a_args)
            : base(MakeMessage(a_context, a_code, a_args), a_inner)
        {
            Context = a_context;
            Code = a_code;
        }

        public static string MakeMessage(int a_context, int a_code, string[] a_args)
        {
            string msg = "ADT-" + a_code + " [" + a_context + "]";
            if (a_args != null && a_args.Length > 0)
                msg += ": " + string.Join(", ", a_args);
            return msg;
        }
    }
}
