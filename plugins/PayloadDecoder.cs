using System;
using System.IO;

/// <summary>
/// Reader of the assembly's hidden resources (StringResources, ResourceArrays, StringTable, Constants).
/// By the owner's rule no hidden resource is decoded: every read stops here, and says so.
/// </summary>
internal static class PayloadDecoder
{
    public static Stream ReadPayload(Stream payload) =>
        throw new NotSupportedException("Hidden resource: this build does not decode it.");
}
