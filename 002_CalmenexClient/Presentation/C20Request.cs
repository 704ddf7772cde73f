/*
 * Holds one numbered command and its optional fields; ToString returns fixed text, so printing
 * reveals no login or password.
 */
namespace Calmenex.Presentation;

internal sealed record C20Request(long Sequence, C20Command Command, BetaPageAction? Action = null, C20Login Login = null, C20Password Password = null, string Value = null)
{
    public override string ToString() => "C20Request [redacted]";
}
