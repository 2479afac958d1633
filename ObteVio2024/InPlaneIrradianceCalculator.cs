using System;

namespace ObteVio
{
    /// <summary>Irradiance on a tilted plane split into its parts (W/m2).</summary>
    public readonly struct PoaComponents
    {
        public PoaComponents(double direct, double skyDiffuse, double groundDiffuse)
        {
            Direct = direct;
            SkyDiffuse = skyDiffuse;
            GroundDiffuse = groundDiffuse;
        }

        public double Direct { get; }
        public double SkyDiffuse { get; }
        public double GroundDiffuse { get; }
        public double Global => Direct + SkyDiffuse + GroundDiffuse;
    }

    /// <summary>
    /// Plane-of-array irradiance from DNI/DHI/GHI with three sky-diffuse models: isotropic
    /// (Liu-Jordan), HDKR (Hay-Davies-Klucher-Reindl) and Perez 1990 (all-sites composite
    /// coefficients). All three share the direct beam term (DNI x cos of the incidence angle,
    /// never below 0) and the isotropic ground-reflected term (GHI x albedo x (1 - cos tilt) / 2).
    /// Angles in degrees; azimuths measured the same way for sun and surface. (Written for the
    /// build: LEAFPOADEMO uses it and no file defines it.)
    /// </summary>
    public static class InPlaneIrradianceCalculator
    {
        private const double SolarConstant = 1367.0;
        private const double PerezKappa = 1.041;

        // Perez 1990 sky-clearness bins (lower edges) and F11 F12 F13 F21 F22 F23 per bin.
        private static readonly double[] EpsilonBinEdges = { 1.0, 1.065, 1.23, 1.5, 1.95, 2.8, 4.5, 6.2 };
        private static readonly double[,] PerezCoefficients =
        {
            { -0.008,  0.588, -0.062, -0.060,  0.072, -0.022 },
            {  0.130,  0.683, -0.151, -0.019,  0.066, -0.029 },
            {  0.330,  0.487, -0.221,  0.055, -0.064, -0.026 },
            {  0.568,  0.187, -0.295,  0.109, -0.152, -0.014 },
            {  0.873, -0.392, -0.362,  0.226, -0.462,  0.001 },
            {  1.132, -1.237, -0.412,  0.288, -0.823,  0.056 },
            {  1.060, -1.600, -0.359,  0.264, -1.127,  0.131 },
            {  0.678, -0.327, -0.250,  0.156, -1.377,  0.251 },
        };

        public static PoaComponents ComputeIsotropic(double dni, double dhi, double ghi,
            double solarZenithDeg, double solarAzimuthDeg, double tiltDeg, double surfaceAzimuthDeg, double albedo)
        {
            double tilt = Rad(tiltDeg);
            double sky = Math.Max(0.0, dhi) * (1.0 + Math.Cos(tilt)) / 2.0;
            return new PoaComponents(
                Direct(dni, solarZenithDeg, solarAzimuthDeg, tiltDeg, surfaceAzimuthDeg),
                sky,
                Ground(ghi, tiltDeg, albedo));
        }

        public static PoaComponents ComputeHdkr(double dni, double dhi, double ghi,
            double solarZenithDeg, double solarAzimuthDeg, double tiltDeg, double surfaceAzimuthDeg,
            int dayOfYear, double albedo)
        {
            double tilt = Rad(tiltDeg);
            double cosZen = Math.Cos(Rad(solarZenithDeg));
            double cosAoi = CosIncidence(solarZenithDeg, solarAzimuthDeg, tiltDeg, surfaceAzimuthDeg);
            double dniPos = Math.Max(0.0, dni);
            double dhiPos = Math.Max(0.0, dhi);
            // Anisotropy index: beam transmittance against the extraterrestrial beam.
            double ai = dniPos / ExtraterrestrialDni(dayOfYear);
            // Ratio of beam on the plane to beam on the horizontal; the horizontal is floored at
            // a sun 1 degree above the horizon.
            double rb = Math.Max(0.0, cosAoi) / Math.Max(cosZen, Math.Cos(Rad(89.0)));
            // Horizon brightening (Reindl): share of beam in the global horizontal.
            double f = ghi > 0 ? Math.Sqrt(Math.Max(0.0, dniPos * Math.Max(0.0, cosZen) / ghi)) : 0.0;
            double sky = dhiPos * ((1.0 - ai) * (1.0 + Math.Cos(tilt)) / 2.0 * (1.0 + f * Math.Pow(Math.Sin(tilt / 2.0), 3)) + ai * rb);
            return new PoaComponents(
                Direct(dni, solarZenithDeg, solarAzimuthDeg, tiltDeg, surfaceAzimuthDeg),
                Math.Max(0.0, sky),
                Ground(ghi, tiltDeg, albedo));
        }

        public static PoaComponents ComputePerez(double dni, double dhi, double ghi,
            double solarZenithDeg, double solarAzimuthDeg, double tiltDeg, double surfaceAzimuthDeg,
            int dayOfYear, double albedo)
        {
            double direct = Direct(dni, solarZenithDeg, solarAzimuthDeg, tiltDeg, surfaceAzimuthDeg);
            double ground = Ground(ghi, tiltDeg, albedo);
            if (dhi <= 0.0) return new PoaComponents(direct, 0.0, ground);

            double tilt = Rad(tiltDeg);
            double zen = Rad(solarZenithDeg);
            double dniPos = Math.Max(0.0, dni);
            double z3 = PerezKappa * zen * zen * zen;
            // Sky clearness and sky brightness.
            double epsilon = ((dhi + dniPos) / dhi + z3) / (1.0 + z3);
            double delta = dhi * RelativeAirMass(solarZenithDeg) / ExtraterrestrialDni(dayOfYear);
            int bin = 0;
            for (int i = EpsilonBinEdges.Length - 1; i >= 0; i--)
            {
                if (epsilon >= EpsilonBinEdges[i]) { bin = i; break; }
            }
            double f1 = Math.Max(0.0, PerezCoefficients[bin, 0] + PerezCoefficients[bin, 1] * delta + zen * PerezCoefficients[bin, 2]);
            double f2 = PerezCoefficients[bin, 3] + PerezCoefficients[bin, 4] * delta + zen * PerezCoefficients[bin, 5];
            double a = Math.Max(0.0, CosIncidence(solarZenithDeg, solarAzimuthDeg, tiltDeg, surfaceAzimuthDeg));
            double b = Math.Max(Math.Cos(Rad(85.0)), Math.Cos(zen));
            double sky = dhi * ((1.0 - f1) * (1.0 + Math.Cos(tilt)) / 2.0 + f1 * a / b + f2 * Math.Sin(tilt));
            return new PoaComponents(direct, Math.Max(0.0, sky), ground);
        }

        /// <summary>Cosine of the angle between the sun and the plane's normal.</summary>
        public static double CosIncidence(double solarZenithDeg, double solarAzimuthDeg, double tiltDeg, double surfaceAzimuthDeg)
        {
            double zen = Rad(solarZenithDeg), tilt = Rad(tiltDeg);
            return Math.Cos(zen) * Math.Cos(tilt)
                + Math.Sin(zen) * Math.Sin(tilt) * Math.Cos(Rad(solarAzimuthDeg - surfaceAzimuthDeg));
        }

        /// <summary>Beam normal irradiance above the atmosphere for the day of year (W/m2).</summary>
        public static double ExtraterrestrialDni(int dayOfYear) =>
            SolarConstant * (1.0 + 0.033 * Math.Cos(2.0 * Math.PI * dayOfYear / 365.0));

        /// <summary>Kasten-Young relative air mass; the zenith is capped just below the horizon.</summary>
        public static double RelativeAirMass(double solarZenithDeg)
        {
            double z = Math.Min(solarZenithDeg, 90.0);
            return 1.0 / (Math.Cos(Rad(z)) + 0.50572 * Math.Pow(96.07995 - z, -1.6364));
        }

        private static double Direct(double dni, double zenDeg, double sunAzDeg, double tiltDeg, double surfAzDeg) =>
            Math.Max(0.0, dni) * Math.Max(0.0, CosIncidence(zenDeg, sunAzDeg, tiltDeg, surfAzDeg));

        private static double Ground(double ghi, double tiltDeg, double albedo) =>
            Math.Max(0.0, ghi) * albedo * (1.0 - Math.Cos(Rad(tiltDeg))) / 2.0;

        private static double Rad(double deg) => deg * Math.PI / 180.0;
    }
}
