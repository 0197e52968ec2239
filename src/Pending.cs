// TEMPORARY: replaced at merge. Declarations of the Extractor/MediaProbe members that AboutDialog
// calls; the Transfers branch writes the real classes.
using System;

namespace MeldeZa.Wpf
{
    internal static class Extractor
    {
        public static string FindSevenZip() { throw new NotImplementedException(); }
        public static string FindUnRar() { throw new NotImplementedException(); }
    }

    internal static class MediaProbe
    {
        public static string FindFfprobe() { throw new NotImplementedException(); }
        public static string FindFfmpeg() { throw new NotImplementedException(); }
    }
}
