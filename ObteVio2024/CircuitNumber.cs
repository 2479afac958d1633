/*
 * Builds a string's circuit tag in two forms: a fixed default and a custom form from the saved
 * tagging settings. The MPPT letter comes from CircuitNumberMath using the real string number,
 * while the printed number may be a separate display value. The custom form fills three slots,
 * each naming inverter, string or MPPT, joined by two delimiters, and falls back to the default
 * pattern when any setting is null.
 */
using System;
using System.Text;

namespace ObteVio
{
    /// <summary>
    /// Builds the circuit tag text for one string: the default "+string/inverterMPPT" form
    /// and the user-configured form from the tagging settings.
    /// </summary>
    public class CircuitNumber
    {
        public int mStringNumber;
        public char mpptLetter = 'a';
        public string mTagText = "";
        public string mTagTextDefault = "";

        public CircuitNumber(int inverterNumber, int stringNumber, int numMppt, int numStringPerMppt, int? displayStringNumber = null)
        {
            // The display override changes only the printed number; the MPPT letter below is still
            // computed from the real stringNumber.
            int displayNum = displayStringNumber ?? stringNumber;
            mStringNumber = displayNum;

            CircuitNumberMath.MpptLetterResult mppt = CircuitNumberMath.ComputeMpptLetter(stringNumber, numMppt, numStringPerMppt);
            mpptLetter = mppt.MpptLetter;

            // For example, display number 7, inverter 3 and letter 'b' give "+7/3b".
            mTagTextDefault = string.Format("+{0}/{1}{2}", mStringNumber, inverterNumber, mpptLetter);

            var taggingInfo = ObteVio.Properties.Settings.Default.TaggingInformation;
            // If any of the six settings is null, mTagText is the same text as mTagTextDefault.
            if (taggingInfo == null || taggingInfo.FirstTag == null || taggingInfo.SecondTag == null ||
                taggingInfo.ThirdTag == null || taggingInfo.Delim1 == null || taggingInfo.Delim2 == null)
            {
                mTagText = string.Format("+{0}/{1}{2}", mStringNumber, inverterNumber, mpptLetter);
            }
            else
            {
                var sb = new StringBuilder();

                // A slot value other than the three names adds nothing, but the delimiters are
                // still appended, so "Inv. #", "-", an unknown value, "-", "String #" gives
                // "3--7".
                switch (taggingInfo.FirstTag)
                {
                    case "Inv. #":
                        sb.Append(inverterNumber);
                        break;
                    case "String #":
                        sb.Append(displayNum);
                        break;
                    case "MPPT #":
                        sb.Append(mpptLetter);
                        break;
                }
                sb.Append(taggingInfo.Delim1);

                switch (taggingInfo.SecondTag)
                {
                    case "Inv. #":
                        sb.Append(inverterNumber);
                        break;
                    case "String #":
                        sb.Append(displayNum);
                        break;
                    case "MPPT #":
                        sb.Append(mpptLetter);
                        break;
                }
                sb.Append(taggingInfo.Delim2);

                switch (taggingInfo.ThirdTag)
                {
                    case "Inv. #":
                        sb.Append(inverterNumber);
                        break;
                    case "String #":
                        sb.Append(displayNum);
                        break;
                    case "MPPT #":
                        sb.Append(mpptLetter);
                        break;
                }

                mTagText = sb.ToString();
            }
        }
    }
}
