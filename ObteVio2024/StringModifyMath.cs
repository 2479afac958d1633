/*
 * Integer helpers for splitting a panel count into strings of a fixed length; each returns false
 * with zeroed outputs when the length is not positive or the count is negative.
 */
namespace ObteVio
{
    public static class StringModifyMath
    {
        public static bool TryComputeModify(int stringLen, int panelCount, out int modifyPlus, out int modifyMinus)
        {
            modifyPlus = 0;
            modifyMinus = 0;

            if (stringLen <= 0 || panelCount < 0)
            {
                return false;
            }

            // Example: length 10 and 23 panels give remainder 3, so dropping 3 panels (minus) or
            // adding 7 (plus) reaches a whole number of strings. An exact multiple gives 0 and 0.
            int remainder = panelCount % stringLen;
            modifyMinus = remainder;
            modifyPlus = remainder == 0 ? 0 : stringLen - remainder;
            return true;
        }

        public static bool TryComputeRemainder(int stringLen, int panelCount, out int remainder)
        {
            remainder = 0;
            if (stringLen <= 0 || panelCount < 0)
            {
                return false;
            }

            remainder = panelCount % stringLen;
            return true;
        }

        public static bool TryComputeStringCount(int stringLen, int panelCount, out int stringCount)
        {
            stringCount = 0;
            if (stringLen <= 0 || panelCount < 0)
            {
                return false;
            }

            // Ceiling division: 23 panels at length 10 give 3 strings, and 0 panels give 0.
            stringCount = (panelCount + stringLen - 1) / stringLen;
            return true;
        }
    }
}
