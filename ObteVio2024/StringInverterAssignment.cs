/*
 * Plans which MPPT input and which string number each newly requested string gets on one inverter,
 * from its MPPT count, its strings per MPPT and the number of strings already on it. Plan checks
 * topology and capacity first. It returns either a failed AssignmentPlan with a message or a
 * successful one holding parallel arrays of MPPT letters and 1-based string numbers. ParseMode
 * turns a text setting into a DistributionMode. NormalizeMpptLetter maps a letter to a zero-based
 * MPPT index, which Plan uses to check explicit letters. Calls share no state.
 */
using System;
using System.Collections.Generic;

namespace ObteVio
{
    // Pure inverter-to-string assignment math - no AutoCAD, WinForms, Win32/persistence, fusion, or
    // network references.
    public static class StringInverterAssignment
    {
        /// <summary>
        /// Result of Plan. On success, MpptLetters[i] and StringNumbers[i] describe the i-th
        /// requested string, and each list has Assigned entries. On failure, ErrorMessage says why.
        /// </summary>
        public sealed class AssignmentPlan
        {
            public bool Success { get; set; }
            public int Capacity { get; set; }
            /// <summary>
            /// Equals capacity minus existing minus requested. It is set before the capacity
            /// checks, so on a shortfall it is negative and its magnitude is the number of missing
            /// slots. It is 0 when the topology is rejected.
            /// </summary>
            public int CapacityRemaining { get; set; }
            public int Assigned { get; set; }
            public string ErrorMessage { get; set; }
            /// <summary>
            /// Both lists default to empty arrays, so failed plans carry empty lists rather than
            /// null.
            /// </summary>
            public IReadOnlyList<char> MpptLetters { get; set; } = Array.Empty<char>();
            public IReadOnlyList<int> StringNumbers { get; set; } = Array.Empty<int>();
        }

        /// <summary>
        /// Sequential fills MPPT a up to stringsPerMppt strings, then b, and so on. RoundRobin
        /// cycles a, b, c by string index. ByMpptLetter uses caller-supplied letters and falls back
        /// to the sequential rule for positions without one.
        /// </summary>
        public enum DistributionMode
        {
            Sequential,
            RoundRobin,
            ByMpptLetter
        }

        /// <summary>
        /// Example: numMppt 3, stringsPerMppt 2, existing 1 and requested 3 give capacity 6 and
        /// CapacityRemaining 2. Sequential then yields letters a, b, b with numbers 2, 3, 4.
        /// </summary>
        public static AssignmentPlan Plan(
            int numMppt,
            int stringsPerMppt,
            int existingAssignedCount,
            int requestedCount,
            DistributionMode mode,
            IReadOnlyList<char> explicitLetters = null)
        {
            var plan = new AssignmentPlan();

            // A zero or negative MPPT count or strings-per-MPPT would mean no capacity at all. It
            // is rejected here, before either value is used as a divisor or modulus below.
            if (numMppt <= 0 || stringsPerMppt <= 0)
            {
                plan.Success = false;
                plan.Capacity = 0;
                plan.CapacityRemaining = 0;
                plan.Assigned = 0;
                plan.ErrorMessage =
                    $"Inverter topology is incomplete (numMppt={numMppt}, " +
                    $"stringsPerMppt={stringsPerMppt}). Both must be > 0.";
                return plan;
            }

            int capacity = numMppt * stringsPerMppt;
            plan.Capacity = capacity;

            // Negative counts are clamped to zero rather than failing the plan.
            if (existingAssignedCount < 0)
            {
                existingAssignedCount = 0;
            }
            if (requestedCount < 0)
            {
                requestedCount = 0;
            }

            int capacityRemaining = capacity - existingAssignedCount - requestedCount;
            plan.CapacityRemaining = capacityRemaining;

            // This is tested before the shortfall, so an inverter that is already overfull gets
            // this message even when requestedCount is 0.
            if (existingAssignedCount > capacity)
            {
                plan.Success = false;
                plan.Assigned = 0;
                plan.ErrorMessage =
                    $"Inverter is already over capacity ({existingAssignedCount}/{capacity} " +
                    "assigned). Free MPPT slots before assigning more strings.";
                return plan;
            }

            if (capacityRemaining < 0)
            {
                int shortfall = -capacityRemaining;
                plan.Success = false;
                plan.Assigned = 0;
                plan.ErrorMessage =
                    $"Requested {requestedCount} strings but inverter has only " +
                    $"{capacity - existingAssignedCount} free MPPT slot(s) " +
                    $"({shortfall} short). Place additional inverters or split the batch.";
                return plan;
            }

            // Nothing was requested but the inverter is within capacity, so the plan succeeds with
            // empty lists.
            if (requestedCount == 0)
            {
                plan.Success = true;
                plan.Assigned = 0;
                plan.MpptLetters = Array.Empty<char>();
                plan.StringNumbers = Array.Empty<int>();
                return plan;
            }

            char[] letters = new char[requestedCount];
            int[] numbers = new int[requestedCount];

            for (int i = 0; i < requestedCount; i++)
            {
                // Numbering continues after the strings already on the inverter, so new strings
                // start at the first free slot. With existing 1, the first new string has index 1
                // and number 2.
                int globalIndex = existingAssignedCount + i;
                int mpptIndex;

                switch (mode)
                {
                    case DistributionMode.RoundRobin:
                        // With 3 MPPTs, existing 1 and three requested, indexes 1, 2, 3 give b, c,
                        // a.
                        mpptIndex = globalIndex % numMppt;
                        break;

                    case DistributionMode.ByMpptLetter:
                        // Only the first explicitLetters.Count strings use a letter. Later
                        // strings, or all of them when the list is null, use the sequential rule.
                        if (explicitLetters != null && i < explicitLetters.Count)
                        {
                            char requested = explicitLetters[i];
                            int parsed = NormalizeMpptLetter(requested);
                            // A letter outside a through the inverter's last MPPT fails the whole
                            // plan, and letters already placed are dropped.
                            if (parsed < 0 || parsed >= numMppt)
                            {
                                plan.Success = false;
                                plan.Assigned = 0;
                                plan.MpptLetters = Array.Empty<char>();
                                plan.StringNumbers = Array.Empty<int>();
                                plan.ErrorMessage =
                                    $"explicitLetters[{i}]='{requested}' is outside the inverter's " +
                                    $"MPPT range (a..{(char)('a' + numMppt - 1)}).";
                                return plan;
                            }
                            mpptIndex = parsed;
                        }
                        else
                        {
                            mpptIndex = globalIndex / stringsPerMppt;
                            if (mpptIndex > numMppt - 1)
                            {
                                mpptIndex = numMppt - 1;
                            }
                        }
                        break;

                    case DistributionMode.Sequential:
                    default:
                        // Integer division groups stringsPerMppt consecutive indexes onto each
                        // MPPT. With 2 per MPPT, indexes 1, 2, 3 give a, b, b. The clamp holds the
                        // index at the last MPPT.
                        mpptIndex = globalIndex / stringsPerMppt;
                        if (mpptIndex > numMppt - 1)
                        {
                            mpptIndex = numMppt - 1;
                        }
                        break;
                }

                // MPPT index 0 becomes 'a', index 1 becomes 'b'.
                letters[i] = (char)('a' + mpptIndex);
                numbers[i] = globalIndex + 1;
            }

            plan.Success = true;
            plan.Assigned = requestedCount;
            plan.MpptLetters = letters;
            plan.StringNumbers = numbers;
            return plan;
        }

        /// <summary>
        /// Matching is case-insensitive after trimming. "Round-Robin" is accepted as an alias, and
        /// "Explicit" maps to ByMpptLetter. Null, blank or unrecognised text falls back to
        /// Sequential instead of throwing.
        /// </summary>
        public static DistributionMode ParseMode(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                return DistributionMode.Sequential;
            }

            string trimmed = raw.Trim();
            if (string.Equals(trimmed, "Sequential", StringComparison.OrdinalIgnoreCase))
            {
                return DistributionMode.Sequential;
            }
            if (string.Equals(trimmed, "RoundRobin", StringComparison.OrdinalIgnoreCase))
            {
                return DistributionMode.RoundRobin;
            }
            if (string.Equals(trimmed, "Round-Robin", StringComparison.OrdinalIgnoreCase))
            {
                return DistributionMode.RoundRobin;
            }
            if (string.Equals(trimmed, "ByMpptLetter", StringComparison.OrdinalIgnoreCase))
            {
                return DistributionMode.ByMpptLetter;
            }
            if (string.Equals(trimmed, "Explicit", StringComparison.OrdinalIgnoreCase))
            {
                return DistributionMode.ByMpptLetter;
            }
            return DistributionMode.Sequential;
        }

        /// <summary>
        /// Matching is case-insensitive: 'a' or 'A' gives 0 and 'z' or 'Z' gives 25. Any other
        /// character gives -1, which Plan treats as out of range.
        /// </summary>
        public static int NormalizeMpptLetter(char letter)
        {
            if (letter >= 'a' && letter <= 'z')
            {
                return letter - 'a';
            }
            if (letter >= 'A' && letter <= 'Z')
            {
                return letter - 'A';
            }
            return -1;
        }
    }
}
