/*
 * Holds an endpoint's mix format; rate, channels and bits may be absent.
 */
namespace Calmenex.Engine;

internal readonly record struct EndpointMixFormat(int? Rate, int? Channels, int? Bits, string Encoding);
