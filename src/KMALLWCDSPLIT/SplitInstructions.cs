/*
 * Carries the options picked in the window to the splitters and answers per-record questions about
 * them. The twelve datagram flags feed Split, and the ping and frequency bounds feed their range
 * tests. For every bound, a value of 0 leaves that side open.
 */
using System;

namespace KMALLWCDSPLIT
{
    public class SplitInstructions
    {

        public bool MWC { get; set; } = false;
        public bool MRZ { get; set; } = false;
        public bool SVP { get; set; } = false;
        public bool CPO { get; set; } = false;
        public bool CHE { get; set; } = false;
        public bool IIP { get; set; } = false;
        public bool IOP { get; set; } = false;
        public bool SKM { get; set; } = false;
        public bool SVT { get; set; } = false;
        public bool SPO { get; set; } = false;
        public bool SCL { get; set; } = false;
        public bool FCF { get; set; } = false;
        /// <summary>
        /// Either ping bound set to 0 is ignored; a nonzero bound is inclusive, so a ping equal to
        /// it is not flagged.
        /// </summary>
        public int PingCountTo { get; set; }
        public int PingCountFrom { get; set; }
        public int FrequencyFrom { get; set; }
        public int FrequencyTo { get; set; }
        public bool MultiFrequencySplit { get; set; } = false;
        public bool DepthmodeSplit { get; set; } = false;
        public bool Timechange { get; set; } = false;
        public int TimeToMove { get; set; } = 0;



        // return whether to keep the datagram or not
        public bool Split(string datagramtype)
        {
            // Maps a type tag to the negation of its flag: '#MRZ' returns false when MRZ is ticked
            // and true when it is not. A tag outside the twelve listed, including one that differs
            // in case or lacks the '#', returns false. A null tag throws.
            if (datagramtype.Equals("#MRZ"))
                return !MRZ;
            if (datagramtype.Equals("#MWC"))
                return !MWC;
            if (datagramtype.Equals("#SPO"))
                return !SPO;
            if (datagramtype.Equals("#SCL"))
                return !SCL;
            if (datagramtype.Equals("#SVT"))
                return !SVT;
            if (datagramtype.Equals("#IOP"))
                return !IOP;
            if (datagramtype.Equals("#IIP"))
                return !IIP;
            if (datagramtype.Equals("#CHE"))
                return !CHE;
            if (datagramtype.Equals("#CPO"))
                return !CPO;
            if (datagramtype.Equals("#SVP"))
                return !SVP;
            if (datagramtype.Equals("#SKM"))
                return !SKM;
            if (datagramtype.Equals("#FCF"))
                return !FCF;
            return false;
        }
        public bool SplitOnPingCount(int? pingCount)
        {
            // A record without a ping count is never flagged. With From 100 and To 200, pings 50
            // and 250 return true, while 100, 150 and 200 return false.
            if (pingCount == null)
                return false;
            if (PingCountFrom != 0 && pingCount < PingCountFrom)
                return true;
            if (PingCountTo != 0 && pingCount > PingCountTo)
                return true;
            return false;
        }
        public bool SplitOnFrequency(int? frequencyLow, int? frequencyHigh)
        {
            // Both ends must be known. The low end is tested against FrequencyFrom and the high
            // end against FrequencyTo. CreateSplitInstructions leaves both bounds at 0, which
            // makes this return false for every input.
            if (frequencyLow == null || frequencyHigh == null)
                return false;
            if (FrequencyFrom != 0 && frequencyLow < FrequencyFrom)
                return true;
            if (FrequencyTo != 0 && frequencyHigh > FrequencyTo)
                return true;
            return false;


        }

        public bool SplitOnMultiFrequency(int desiredCenterFrequency, int actualFrequencyMode, bool activeMode)
        {
            // An inactive mode never matches. Otherwise this is plain equality, so 250 against 250
            // gives true and 250 against 260 gives false.
            if(!activeMode)
                return false;
            return desiredCenterFrequency.Equals(actualFrequencyMode);
            
        }
        public bool SplitOnDepthmode(int desiredDepthMode, int actualDepthMode)
        {
            // Exact equality, with no active flag to check.
            return desiredDepthMode.Equals(actualDepthMode);
        }
    }
}
