/*
 * Splits a module count between two inverter types, A and B, as whole strings of each type's
 * string length. DistributeModules takes an A-only or B-only path when one type is unusable.
 * Otherwise it gives B a share in proportion to its total AC rating and puts the rest on A.
 * Results come back in StringSizingAllocation, where a remainder counts the unused module
 * positions left by rounding strings up.
 */
using System;
using System.Linq;
using Newtonsoft.Json;

namespace ObteVio
{
    /// <summary>
    /// ModulesFor* equals strings times string length, which can exceed the modules actually
    /// present. Remainder* is that excess, and TotalRemainder is the excess over the total.
    /// </summary>
    public struct StringSizingAllocation
    {
        public int StringsForA { get; set; }
        public int ModulesForA { get; set; }
        public int RemainderA { get; set; }
        public int StringsForB { get; set; }
        public int ModulesForB { get; set; }
        public int RemainderB { get; set; }
        public int TotalRemainder { get; set; }
    }

    public static class StringSizingAllocationPlanner
    {
        public static StringSizingAllocation DistributeModules(
            int totalModules,
            int aCount,
            int bCount,
            double aAcKw,
            double bAcKw,
            int modulesPerStringA,
            int modulesPerStringB)
        {
            StringSizingAllocation alloc = new StringSizingAllocation();

            // Zero or negative modules give an all-zero allocation.
            if (totalModules <= 0)
                return alloc;

            // When A has no units or no AC rating and B is fully usable, every module goes on B.
            if ((aCount <= 0 || aAcKw <= 0) && bCount > 0 && modulesPerStringB > 0 && bAcKw > 0)
                return AllocateTypeBOnly(totalModules, modulesPerStringB);

            // From here on A is required, and an invalid A string length returns zeros.
            if (modulesPerStringA <= 0)
                return alloc;

            // If B has no units, string length or AC rating, everything goes on A.
            if (bCount <= 0 || modulesPerStringB <= 0 || bAcKw <= 0)
                return AllocateTypeAOnly(totalModules, modulesPerStringA);

            double totalAc = aCount * aAcKw + bCount * bAcKw;
            if (totalAc <= 0)
                return AllocateTypeAOnly(totalModules, modulesPerStringA);

            // Example: 100 modules, A with 2 units at 10 kW and B with 1 unit at 5 kW give bFrac
            // 0.2, so 20 modules are aimed at B. With 9 per B string that is 2 strings (18
            // modules). A then covers 82 modules at 10 per string: 9 strings, RemainderA 8,
            // TotalRemainder 8.
            double bFrac = (bCount * bAcKw) / totalAc;
            int modulesForB = (int)Math.Round(totalModules * bFrac);

            // Math.Round uses banker's rounding by default, so 2.5 strings round to 2. The loop
            // then stops B from holding more modules than exist.
            alloc.StringsForB = (int)Math.Round(modulesForB / (double)modulesPerStringB);
            if (alloc.StringsForB < 0) alloc.StringsForB = 0;
            while (alloc.StringsForB > 0 && alloc.StringsForB * modulesPerStringB > totalModules)
                alloc.StringsForB--;
            alloc.ModulesForB = alloc.StringsForB * modulesPerStringB;

            int remainingModules = totalModules - alloc.ModulesForB;
            // A takes every remaining module, rounding up, so all overshoot lands on A and
            // RemainderB stays 0.
            alloc.StringsForA = (int)Math.Ceiling(remainingModules / (double)modulesPerStringA);
            alloc.ModulesForA = alloc.StringsForA * modulesPerStringA;
            alloc.RemainderA = Math.Max(0, alloc.ModulesForA - remainingModules);
            alloc.RemainderB = 0;
            alloc.TotalRemainder = Math.Max(0, (alloc.ModulesForA + alloc.ModulesForB) - totalModules);
            return alloc;
        }

        private static StringSizingAllocation AllocateTypeAOnly(int totalModules, int modulesPerStringA)
        {
            StringSizingAllocation alloc = new StringSizingAllocation();
            alloc.StringsForA = (int)Math.Ceiling(totalModules / (double)modulesPerStringA);
            alloc.ModulesForA = alloc.StringsForA * modulesPerStringA;
            alloc.RemainderA = Math.Max(0, alloc.ModulesForA - totalModules);
            alloc.TotalRemainder = alloc.RemainderA;
            return alloc;
        }

        private static StringSizingAllocation AllocateTypeBOnly(int totalModules, int modulesPerStringB)
        {
            StringSizingAllocation alloc = new StringSizingAllocation();
            // Example: 100 modules at 9 per string give 12 strings, 108 positions and a remainder
            // of 8.
            alloc.StringsForB = (int)Math.Ceiling(totalModules / (double)modulesPerStringB);
            alloc.ModulesForB = alloc.StringsForB * modulesPerStringB;
            alloc.RemainderB = Math.Max(0, alloc.ModulesForB - totalModules);
            alloc.TotalRemainder = alloc.RemainderB;
            return alloc;
        }
    }
}
