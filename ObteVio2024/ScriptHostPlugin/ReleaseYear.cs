/*
 * Turns AutoCAD's internal major.minor version into its release year; null or any unlisted pair
 * gives 0, and build and revision are ignored.
 */
using System;

namespace ObteVio.ScriptHostPlugin
{
    public static class ReleaseYear
    {
        public static int FromAcadVersion(Version v)
        {
            if (v == null) return 0;
            // AutoCAD 2023 -> 24.2, 2024 -> 24.3, 2025 -> 25.0, 2026 -> 25.1
            if (v.Major == 24 && v.Minor == 2) return 2023;
            if (v.Major == 24 && v.Minor == 3) return 2024;
            if (v.Major == 25 && v.Minor == 0) return 2025;
            if (v.Major == 25 && v.Minor == 1) return 2026;
            return 0;
        }
    }
}
