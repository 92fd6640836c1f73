/*
 * Static fields only: a binary reader, byte buffers, a short position, a flag and a lookup table.
 */
using System.Collections.Generic;
using System.IO;

static class ResourceLookup
{
    static BinaryReader boReader;
    static byte[] baRtf;
    static short nRtfPos;
    static bool bIsSkipping;
    static byte[] baUnicodeBuffer;

    readonly static Dictionary<int, string>listSpecSymbols = new Dictionary<int, string>(196);
}
