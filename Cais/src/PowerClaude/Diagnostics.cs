/*
 * Appends timestamped, labelled text blocks to a log file in App.Dir and, when the module loads,
 * hooks unhandled exceptions so they are logged as "crash" entries. Every write runs under the
 * shared Ops.Gate lock, and any failure while writing is swallowed.
 */
using System;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text;

namespace PowerClaude;

static class Diagnostics
{
    /// <summary>
    /// Recomputed on every Write, so it holds the path last written to and stays null until the
    /// first write.
    /// </summary>
    public static string? LogFile;

    /// <summary>
    /// Runs before any other code in the assembly, so crashes are captured from the start.
    /// </summary>
    [ModuleInitializer]
    internal static void Attach()
    {
        AppDomain.CurrentDomain.UnhandledException += (_, e) => Write("crash", e.ExceptionObject);
    }

    static string FileName
    {
        get
        {
            return Obs.Dev ? "dev.log" : "error.log";
        }
    }

    public static void Write(string kind, object? source)
    {
        lock (Ops.Gate)
        {
            try
            {
                LogFile = Path.Combine(App.Dir, FileName);
                Directory.CreateDirectory(App.Dir);
                var text = source is Exception ex ? ex.ToString() : source?.ToString() ?? "(null)";
                var block = new StringBuilder()
                    .Append("============ ").Append(DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss.fff")).Append(" - ").Append(kind).Append('\n')
                    .Append("Cais ").Append(App.Version).Append(" [").Append(Environment.Version).Append("] on ")
                    .Append(Environment.OSVersion).Append('\n')
                    .AppendLine(text);
                // The extra newline leaves a blank line between entries; the empty catch keeps
                // logging from throwing, including inside the crash handler.
                File.AppendAllText(LogFile, block.Append('\n').ToString());
            }
            catch
            {
            }
        }
    }
}
