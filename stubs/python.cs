/*
 * Stand-in for the embedded Windows Python (python.exe) of the core package: runs this machine's
 * python3 with the same arguments, working folder and environment, and returns its exit code.
 * PATH and PYTHONPATH come with the Windows ';' separator, so they are read as Python on Windows
 * reads them.
 */
using System;
using System.Diagnostics;
using System.Linq;

static class Python {
    static int Main(string[] args) {
        foreach(var name in new[]{"PATH","PYTHONPATH"}) Environment.SetEnvironmentVariable(name,(Environment.GetEnvironmentVariable(name)??"").Replace(';',':'));
        var info=new ProcessStartInfo("python3",string.Join(" ",args.Select(delegate(string a){ return "\""+a.Replace("\"","\\\"")+"\""; }))){UseShellExecute=false};
        using(var p=Process.Start(info)) { p.WaitForExit(); return p.ExitCode; }
    }
}
