/*
 * Converts between DateTime values and the fixed-position text layout yyyy-MM-dd HH:mm:ss.fff, and
 * turns strings into integers with 0 as the fallback. The two parse methods read digits at set
 * character offsets and never check the separators between them. Each reports failure through its
 * own public flag instead of throwing, so a caller must read the matching flag on the same
 * instance after the call.
 */
using System;
using System.Globalization;

namespace Fennotor.Sync.Tidsbanken
{
    // H\u00E5ndterer diverse omformateringer
    public class HelpFunctions
    {
        // Error handling
        public Boolean DTString2DateTime_ParsingError = false;
        /// <summary>
        /// Each flag is cleared when its parse method starts and set to that call's outcome at the
        /// end, so it only describes the most recent call.
        /// </summary>
        public Boolean DTString2DateTime2_ParsingError = false;


        // Format DateTime to a custom string format
        public string DateTime2CustomStringFormat(DateTime dt)
        {

            DateTimeFormatInfo sqlFormat = new System.Globalization.DateTimeFormatInfo();
            sqlFormat.MonthDayPattern = "yyyy-MM-dd HH:mm:ss.fff";



            // The standard specifier "m" resolves to MonthDayPattern, so the custom pattern set
            // above is what gets applied. A fresh DateTimeFormatInfo keeps ':' as the time
            // separator, which gives the 23-character text that SQL Server style 121 and
            // DTString2DateTime2 both read.
            return dt.ToString("m", sqlFormat);
        }




        // Konvertering av datetime string til .NET Datetime 
        public DateTime DTString2DateTime(string inDTString)
        {
            string DT = inDTString;
            DTString2DateTime_ParsingError = false;
            // Offsets 0, 5, 8, 11, 14 and 17 hold year, month, day, hour, minute and second. These
            // Substring calls run outside any try, so null input or input shorter than 19
            // characters throws instead of setting the flag.
            String YR = DT.Substring(0, 4);
            String MDR = DT.Substring(5, 2);
            String DRO = DT.Substring(8, 2);
            String TIM = DT.Substring(11, 2);
            String MIN = DT.Substring(14, 2);
            String SEK = DT.Substring(17, 2);

            int dar = 0; int mar = 0; int yr = 0; int tim = 0; int min = 0; int sek = 0;
            bool parseEr = false;

            try { dar = int.Parse(DRO); } catch { dar = 0; parseEr = true; }
            try { mar = int.Parse(MDR); } catch { mar = 0; parseEr = true; }
            try { yr = int.Parse(YR); } catch { yr = 0; parseEr = true; }
            try { tim = int.Parse(TIM); } catch { tim = 0; parseEr = true; }
            try { min = int.Parse(MIN); } catch { min = 0; parseEr = true; }
            try { sek = int.Parse(SEK); } catch { sek = 0; parseEr = true; }

            // Hour, minute and second may be zero, but a zero year, month or day counts as an
            // error. Fields that failed to parse were set to 0 and so are caught here too.
            if (mar == 0 || dar == 0 || yr == 0) { parseEr = true; }

            DateTime outDateTime;
            if (!parseEr)
            {
                try
                {
                    // The constructor still rejects values out of range, such as month 13 or day
                    // 31 in a 30-day month; the catch turns that into default(DateTime) with the
                    // flag set.
                    outDateTime = new DateTime(yr, mar, dar, tim, min, sek);
                }
                catch { outDateTime = new DateTime(); parseEr = true; }

            }
            else
            { outDateTime = new DateTime(); }


            DTString2DateTime_ParsingError = parseEr;
            return outDateTime;
        }




        // Konvertering av datetime string til .NET Datetime 
        public DateTime DTString2DateTime2(string inDTString)
        {
            string DT = inDTString;
            DTString2DateTime2_ParsingError = false;
            String YR = DT.Substring(0, 4);
            String MDR = DT.Substring(5, 2);
            String DRO = DT.Substring(8, 2);
            String TIM = DT.Substring(11, 2);
            String MIN = DT.Substring(14, 2);
            String SEK = DT.Substring(17, 2);
            // Milliseconds sit at offset 20, so this variant needs at least 23 characters, the
            // length of style 121 text.
            String MSEK = DT.Substring(20, 3);

            int dar = 0; int mar = 0; int yr = 0; int tim = 0; int min = 0; int sek = 0; int msek = 0;
            bool parseEr = false;

            try { dar = int.Parse(DRO); } catch { dar = 0; parseEr = true; }
            try { mar = int.Parse(MDR); } catch { mar = 0; parseEr = true; }
            try { yr = int.Parse(YR); } catch { yr = 0; parseEr = true; }
            try { tim = int.Parse(TIM); } catch { tim = 0; parseEr = true; }
            try { min = int.Parse(MIN); } catch { min = 0; parseEr = true; }
            try { sek = int.Parse(SEK); } catch { sek = 0; parseEr = true; }
            try { msek = int.Parse(MSEK); } catch { msek = 0; parseEr = true; }

            if (mar == 0 || dar == 0 || yr == 0) { parseEr = true; }

            DateTime outDateTime;
            if (!parseEr)
            {
                try
                {
                    outDateTime = new DateTime(yr, mar, dar, tim, min, sek, msek);
                }
                catch { outDateTime = new DateTime(); parseEr = true; }

            }
            else
            { outDateTime = new DateTime(); }


            DTString2DateTime2_ParsingError = parseEr;
            return outDateTime;
        }




        // Convert String To INT
        public static Int32 ConvertStringToInt(String value)
        {
            Int32 parsedValue;
            // Null, empty, non-numeric or overflowing text all yield 0, so a failure can't be told
            // apart from a real zero: "12" gives 12 and "1.5" gives 0.
            if (!System.Int32.TryParse(value, out parsedValue))
            {
                parsedValue = 0;
            }
            return parsedValue;
        }
    

    
    
    
    
    }
}
