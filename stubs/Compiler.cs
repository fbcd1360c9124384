// A plain stand-in for TIA Portal's Openness API (Siemens.Engineering.dll), which needs TIA Portal
// on Windows. It holds only what TiaTool calls: the compiler's result and its message tree.
using System.Collections.Generic;

namespace Siemens.Engineering.Compiler
{
    /// <summary>
    /// Openness also has a Warning state, and real results can carry warnings; this stub only ever
    /// reports Success or Error.
    /// </summary>
    public enum CompilerResultState
    {
        Success,
        Error
    }

    public interface ICompilable
    {
        CompilerResult Compile();
    }

    public class CompilerResult
    {
        internal CompilerResult(CompilerResultState state, List<CompilerResultMessage> messages)
        {
            State = state;
            Messages = new CompilerResultMessageComposition(messages);
        }

        public CompilerResultState State { get; }

        public CompilerResultMessageComposition Messages { get; }
    }

    public class CompilerResultMessage
    {
        internal CompilerResultMessage(string path, string description, CompilerResultState state, List<CompilerResultMessage> messages)
        {
            Path = path;
            Description = description;
            State = state;
            Messages = new CompilerResultMessageComposition(messages);
        }

        public string Path { get; }

        public string Description { get; }

        public CompilerResultState State { get; }

        public CompilerResultMessageComposition Messages { get; }
    }

    public class CompilerResultMessageComposition
    {
        private readonly List<CompilerResultMessage> _messages;

        internal CompilerResultMessageComposition(List<CompilerResultMessage> messages)
        {
            _messages = messages;
        }

        public int Count => _messages.Count;

        public List<CompilerResultMessage>.Enumerator GetEnumerator() => _messages.GetEnumerator();
    }
}
