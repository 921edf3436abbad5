/*
 * Immutable description of a program to launch: name, process, path, arguments and working
 * directory.
 */
namespace Lanmerex.Services;

public sealed record ClosedCashProgram(string DisplayName, string ProcessName, string ExePath, string Arguments,
    string WorkingDirectory);
