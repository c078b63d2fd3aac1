// Stand-in for the Vantage service framework (not available here): GUID comparison of two strings.
using System;

namespace Evritra.VantageService.Utilities
{
    public static class GuidEqualMethod
    {
        public static bool GuidEquals(string first, string second)
        {
            return Guid.TryParse(first, out Guid a) && Guid.TryParse(second, out Guid b) && a == b;
        }
    }
}
