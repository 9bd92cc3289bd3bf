/*
 * Prefixes each log line with its level and a class name, and sends it to Unity's log, warning or
 * error channel.
 */
using System;
using System.Diagnostics;
using System.Text;

namespace Mk.Common
{
    /// <summary>
    /// Writes "[Level] Class: message" through Debug.Log; the arguments are joined as they are.
    /// </summary>
    public class MkLog
    {
        private readonly string name;

        /// <summary>
        /// Frame 1 is the method that called this constructor, so a field in class Foo initialized
        /// with new MkLog() logs as "Foo".
        /// </summary>
        public MkLog() : this(new StackFrame(1).GetMethod().DeclaringType)
        {
        }

        public MkLog(Type type)
        {
            name = type.Name;
        }

        public void Debug(params object[] args) { UnityEngine.Debug.Log(Format("Debug", args)); }
        public void Info(params object[] args) { UnityEngine.Debug.Log(Format("Info", args)); }
        public void Warn(params object[] args) { UnityEngine.Debug.LogWarning(Format("Warn", args)); }
        public void Error(params object[] args) { UnityEngine.Debug.LogError(Format("Error", args)); }

        private string Format(string level, object[] args)
        {
            StringBuilder sb = new StringBuilder("[").Append(level).Append("] ").Append(name).Append(": ");
            foreach (object arg in args)
            {
                // Arguments are joined with no separator: Info("a", 1, null) logs "[Info] Foo:
                // a1null".
                sb.Append(arg == null ? "null" : arg.ToString());
            }
            return sb.ToString();
        }
    }
}
