using System;

namespace Lanvotia
{
    /// <summary>
    /// FIG6 prescription: insertion gain per audiogram frequency for soft, moderate and loud input.
    /// </summary>
    public class Fig6
    {
        public double[] low_target = new double[13];
        public double[] mid_target = new double[13];
        public double[] high_target = new double[13];

        /// <summary>
        /// Fills the three target rows from the 13 air-conduction thresholds (dB HL). An unset
        /// threshold (-99) prescribes no gain.
        /// </summary>
        public void calc_target_array(int[] acs)
        {
            for (int i = 0; i < 13; i++)
            {
                double hl = acs[i];
                low_target[i] = calc_soft_gain(hl);
                mid_target[i] = calc_moderate_gain(hl);
                high_target[i] = calc_loud_gain(hl);
            }
        }

        private static double calc_soft_gain(double hl)
        {
            if (hl < 20) return 0;
            if (hl <= 60) return hl - 20;
            return hl - 20 - 0.5 * (hl - 60);
        }

        private static double calc_moderate_gain(double hl)
        {
            if (hl < 20) return 0;
            if (hl <= 60) return 0.6 * (hl - 20);
            return 0.8 * hl - 23;
        }

        private static double calc_loud_gain(double hl)
        {
            if (hl <= 40) return 0;
            return 0.1 * Math.Pow(hl - 40, 1.4);
        }
    }
}
