/*
 * Declares five update message levels: Info, Good, Warn, Error and Head.
 */
namespace Lanmerex.Services;

public enum UpdateLevel { Info, Good, Warn, Error, Head }
