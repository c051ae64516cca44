using System;
using System.Collections.Generic;

namespace Ralnedex.SecondaryAnalysis
{
///<summary>
/// Base wrapper class. These wrappers do not implement tools either. 
/// They were created to aid in the configuration and invocation of the 
/// tools, as well as handling console redirection.
///</summary>
public class ToolWrapper
{
    protected Dictionary<string, string> CustomExecutablePaths;
    protected ErrorHandler Error;
    protected ErrorHandler Log;
    protected IsisConfiguration Config;

    protected readonly string ShellCommandSwitch;
    protected readonly string ShellExecutable;
    protected readonly char ShellQuote;
    protected readonly string ShellTab;

    public ToolWrapper(ErrorHandler onError, ErrorHandler onLog, Dictionary<string, string> customPaths, IsisConfiguration config)
    {
        // Null handlers and paths are replaced with defaults, so those fields are never null after
        // construction.
        Error = onError ?? new ErrorHandler(Console.WriteLine);
        Log = onLog ?? new ErrorHandler(Console.WriteLine);
        CustomExecutablePaths = customPaths ?? new Dictionary<string, string>();
        Config = config ?? IsisConfiguration.GetConfiguration();
        // hardcode for now
        ShellExecutable = "cmd";
        ShellCommandSwitch = "/C";
        ShellQuote = '"';
        ShellTab = @"\t";
        if (Utilities.IsThisMono())
        {
            // Under Mono, commands run through bash with pipefail, so a pipeline fails when any
            // stage fails. Quoting there uses single quotes, and tabs are real tab characters,
            // whereas cmd receives a literal backslash-t.
            ShellExecutable = "bash";
            ShellCommandSwitch = "-o pipefail -c"; // Use + instead of - for tcsh
            ShellQuote = '\'';
            ShellTab = "\t";
        }
    }


    protected string quote(string s)
    {
        return ShellQuote + s + ShellQuote;
    }

    protected string makeShellCommand(string cmd)
    {
        // Example: under cmd, ls becomes /C " ls " with a trailing space.
        return ShellCommandSwitch + " \" " + cmd + " \" ";
    }

    protected void DoWorkParallel(List<UnitOfWork> tasks, TaskResourceRequirements requirements, int maxAttempts = 1)
    {
        Utilities.DoWorkParallel(Config, this.Log, Error, tasks, requirements, maxAttempts);
    }
}
}
