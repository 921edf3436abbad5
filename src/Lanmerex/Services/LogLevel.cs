/*
 * Declares three log severities: Info, Warning and Error.
 */
namespace Lanmerex.Services;

public enum LogLevel { Info, Warning, Error }
