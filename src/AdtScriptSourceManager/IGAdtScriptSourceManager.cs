/*
 * Declares how scripts are found by name and opened, either char by char with byte positions or as
 * plain text, and how scripts are put into memory, taken out of it, or written to a file. The
 * memory manager and the disk and resource managers built on it implement it.
 */
using System;
using System.IO;

namespace Telvovio.Support.AdtScriptSourceManager
{
    /// <summary>
    /// Where scripts come from: memory, disk or the resources of an assembly.
    /// </summary>
    public interface IGAdtScriptSourceManager : IDisposable
    {
        string ScriptSource { get; }
        string AdzFileName { get; }
        string MainFileScriptName { get; }

        bool ScriptExists(string a_script_name);
        IGAdtScriptReader MakeAdtScriptReader(string a_script_name);
        TextReader MakeStreamReader(string a_script_name);
        bool ScriptToMem(string a_script_name, string a_file_name);
        bool ScriptTextToMem(string a_script_name, string a_script_text);
        bool ScriptFromMem(string a_script_name);
        bool ScriptToEditor(string a_file_name);
        string ScriptToDisc(string a_script_name);
    }
}
