/*
 * Converts between region text and CartVideoRegionStandard. Parse trims and lowercases its input,
 * and null or unrecognized text, including "auto", yields Auto; ToCanonicalId writes unnamed
 * values as "auto".
 */
namespace reCart.Contracts;

public static class CartVideoRegionCodec
{
    public static CartVideoRegionStandard Parse(string? raw) => raw?.Trim().ToLowerInvariant() switch
    {
        "ntsc" => CartVideoRegionStandard.Ntsc,
        "pal" => CartVideoRegionStandard.Pal,
        "dendy" => CartVideoRegionStandard.Dendy,
        _ => CartVideoRegionStandard.Auto
    };

    public static string ToCanonicalId(CartVideoRegionStandard region) => region switch
    {
        CartVideoRegionStandard.Ntsc => "ntsc",
        CartVideoRegionStandard.Pal => "pal",
        CartVideoRegionStandard.Dendy => "dendy",
        _ => "auto"
    };
}
