/*
 * Declares four classes whose only member is an empty public parameterless constructor, so they
 * carry no data or behavior.
 */
namespace POSSrv
{
    public class TerminalResults
    {
        public TerminalResults(){}
    }
    public class TerminalErrorCodes
    {
        public TerminalErrorCodes(){}
    }
    public class TerminalErrors
    {
        public TerminalErrors(){}
    }
    public class TerminalStatus
    {
        public TerminalStatus(){}
    }
}
