/*
 * Finds or creates an ObteVio folder beside the system temp folder, then probes names in it until
 * one is free; null means no folder was available.
 */
using System;
using System.IO;

namespace ObteVio
{
    public class TempFile
    {
        public static string GetTempFileName(string extension)
        {
            String tempFolder = CreateTempFolder();
            if (tempFolder != null)
            {
                // The extension arrives without its dot.
                String fileString = "." + extension;
                String fileName = Path.Combine(tempFolder, "SolarTemp" + fileString);

                int i = 0;
                // Probes "SolarTemp.ext", then "SolarTemp0.ext", "SolarTemp1.ext" and so on; the
                // file is only named, not created.
                while (File.Exists(fileName))
                {
                    fileName = Path.Combine(tempFolder, "SolarTemp" + i + fileString);
                    i++;
                }
                return fileName;
            }
            else
            {
                return null;
            }
        }

        public static string CreateTempFolder()
        {
            try
            {
                string tempFolder = Path.GetTempPath();
                // With a trailing separator, as in "...\Local\Temp\", Directory is Temp itself, so
                // its Parent yields "...\Local\ObteVio".
                FileInfo fi = new FileInfo(tempFolder);
                tempFolder = Path.Combine(fi.Directory.Parent.FullName, "ObteVio");

                if (!Directory.Exists(tempFolder))
                {
                    Directory.CreateDirectory(tempFolder);
                }

                if (Directory.Exists(tempFolder))
                {
                    return tempFolder;
                }
                else
                {
                    return null;
                }
            }
            catch (Exception)
            {
                // Any failure reads as no folder.
                return null;
            }
        }
    }
}
