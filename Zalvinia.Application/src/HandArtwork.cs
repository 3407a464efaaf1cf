/*
 * Holds five finger outline masks, each paired with an X and Y coordinate, all in one artwork
 * space whose size Width and Height give.
 */
namespace Zalvinia.Application;

/// <summary>Finger outline paths in the source artwork coordinate space.</summary>
public static class HandArtwork
{
    public const int Width = 1086;
    public const int Height = 1448;

    /// <summary>
    /// Built once on first use of the class; Mask is path data, and X and Y fall inside the 1086 by
    /// 1448 space.
    /// </summary>
    public static IReadOnlyList<FingerArtwork> Fingers { get; } =
    [
        new("M106 342C107 294 143 282 174 295c36 13 33 59 39 110l25 143 28 104-41 91c-46-19-66-54-82-109l-31-146Z", 151, 350),
        new("M285 160c1-51 30-68 63-63 43 2 55 30 54 74l-5 173 13 175-3 113c-42 49-95 49-138-4l13-143-4-132Z", 343, 160),
        new("M445 69c0-51 23-65 58-64 39 0 58 24 59 67l4 183 4 139-11 194 1 76c-48 36-102 30-139-9l1-98 9-182 9-179Z", 505, 65),
        new("M620 196c4-53 22-81 59-80 42 1 60 31 62 75l-4 181-13 180-13 108-25 74c-52 23-108-8-118-59l18-127 19-161Z", 684, 180),
        new("M781 818l27-121 55-82c31-45 84-72 113-46 38 23 25 67 0 107l-44 76-44 98-44 107c-28 30-69 43-104 15l-30-50Z", 938, 616)
    ];
}

public sealed record FingerArtwork(string Mask, double X, double Y);
