/*
 * An immutable record holding a success flag, a Payload string and an Answer string.
 */
namespace Lanmerex.Scanner.Contracts
{
    public sealed record ScannerResult(bool Ok, string Payload, string Answer);
}
