/*
 * Turns degree-minute-second coordinate text into signed decimal degrees. The public overload
 * tokenises and cleans the text, and the private overload does the arithmetic.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Obtalia.Map2Plan.FileUploader.Util
{
    public static class CoordinateConversion
    {
        private static double DmsToDecimal(string hemisphereOUmeridien, double degres, double minutes, double secondes)
        {
            //Sud or West mean minus z-index for standard world map
            var sign = 1.0;

            if (hemisphereOUmeridien.Equals("W") || hemisphereOUmeridien.Equals("S"))
            {          
                sign = -1.0;
            }
            
            // Degrees and minutes are truncated while seconds keep their fraction, so N 48 51 24.5
            // gives 48 + 51/60 + 24.5/3600 ≈ 48.85681.
            return sign * (Math.Floor(degres)  +  Math.Floor(minutes) / 60  +  secondes / 3600);
        }

        public static double DmsToDecimal(string dms)
        {
            if (string.IsNullOrEmpty(dms))
            {
                return 0;
            }
            
            //Replace if coordinates are with decimal in comma not with a dot
            dms = dms.Replace(',', '.');
            
            var split = dms.Split(' ');
            split = split.Where(x => !string.IsNullOrWhiteSpace(x)).ToArray();

            // The hemisphere letter must come first, and text with fewer than four non-empty parts
            // yields 0.
            if (split.Length < 4)
            {
                return 0;
            }
            
            return DmsToDecimal(split[0], ToDoubleCleaned(split[1]), ToDoubleCleaned(split[2]), ToDoubleCleaned(split[3]));
        }
        
        private static double ToDoubleCleaned(string input)
        {
            return Convert.ToDouble( System.Text.RegularExpressions.Regex.Match(input, @"[\d\.]+").ToString(), CultureInfo.InvariantCulture);
        }
    }
}
