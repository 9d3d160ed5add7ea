// Stand-in for iNotesHelper.exe, the main program that payload.zip carries (another product, not
// rebuilt here): it only appends one line with its arguments to iNotesHelper_stub.log in the temp
// folder, so a run shows that the installer started it and with which arguments.
using System;
using System.IO;

static class Program
{
    static void Main(string[] args)
    {
        File.AppendAllText(Path.Combine(Path.GetTempPath(), "iNotesHelper_stub.log"), string.Join(" ", args) + Environment.NewLine);
    }
}
