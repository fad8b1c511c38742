/*
 * Pairs a label string with a URL string in an immutable, value-compared record.
 */
namespace MideTro {
    public sealed record Quality(string Label, string Url);
}
