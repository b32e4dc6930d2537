// Stand-in for the CleanCode library's CleanCode.Data namespace: RoundedTimeSpan.
using System;
using System.Globalization;

namespace CleanCode.Data
{
    // A TimeSpan rounded to the given number of decimal digits of seconds, printed "hh:mm:ss[.f]".
    public class RoundedTimeSpan
    {
        private readonly TimeSpan m_Value;
        private readonly int m_Digits;

        public RoundedTimeSpan(long ticks, int digits)
        {
            m_Digits = Math.Max(0, Math.Min(7, digits));
            long unit = (long)Math.Pow(10, 7 - m_Digits);
            m_Value = TimeSpan.FromTicks((long)Math.Round((decimal)ticks / unit, MidpointRounding.AwayFromZero) * unit);
        }

        public override string ToString()
        {
            TimeSpan abs = m_Value.Duration();
            string text = string.Format(CultureInfo.InvariantCulture, "{0:00}:{1:00}:{2:00}", (long)abs.TotalHours, abs.Minutes, abs.Seconds);
            if (m_Digits > 0)
            {
                long fraction = abs.Ticks % TimeSpan.TicksPerSecond / (long)Math.Pow(10, 7 - m_Digits);
                text += "." + fraction.ToString(new string('0', m_Digits), CultureInfo.InvariantCulture);
            }
            return m_Value < TimeSpan.Zero ? "-" + text : text;
        }
    }
}
