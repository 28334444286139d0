/*
 * Mirrors the per-ping sonar settings block as a struct whose fields are filled by marshaling raw
 * bytes, so each field's type, width and order must follow the stored record exactly. ToString
 * turns the block into tab-aligned text lines with units. GetTxSectors exposes how many transmit
 * sector blocks follow this block. SetLatLongElevation overwrites the position fields in place.
 * Because the struct is a value type, those writes change only the instance they are called on,
 * and copies taken earlier keep the old position.
 */
using System;
using System.Linq;
using System.Runtime.InteropServices;

namespace KMALLWCDSPLIT.DatagramFormat
{
    /// <summary>
    /// Sequential layout with Pack 1 puts each field right after the one before, as stored, so the
    /// block is 152 bytes and latitude_deg starts at byte 124; the MarshalAs types set each field's
    /// marshaled width: U1 is 1 byte, U2 is 2, U4 and R4 are 4, and R8 is 8.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct EMdgmMRZ_pingInfo_def
    {
        /// <summary>
        /// Size of this block as stored; inside this struct it is only printed, never used to size
        /// or skip anything.
        /// </summary>
        [MarshalAs(UnmanagedType.U2)] public ushort numBytesInfoData;
        /// <summary>
        /// Padding fields carry no data but hold byte positions; removing or reordering one shifts
        /// every later field and misreads the rest of the block.
        /// </summary>
        [MarshalAs(UnmanagedType.U2)] public ushort padding0;
        [MarshalAs(UnmanagedType.R4)] public float pingRate_Hz;
        /// <summary>
        /// This and the other mode and setting bytes are raw codes that ToString prints as numbers,
        /// not as names.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)] public byte beamSpacing;//see doc for list of spacings
        /*
            0 = OLD; 1 = Normal, 2 = High density, 3 = Very high density		
        */
        [MarshalAs(UnmanagedType.U1)] public byte depthMode;//see doc for list of depth mode settings
        [MarshalAs(UnmanagedType.U1)] public byte subDepthMode;//see doc for list of sub depth mode settings
        /// <summary>
        /// One byte, so the percentage can only range from 0 to 255; ToString appends " %".
        /// </summary>
        [MarshalAs(UnmanagedType.U1)] public byte distanceBtwSwath; //%achieved distance between swaths in pct of (Nominal Swath) width
        [MarshalAs(UnmanagedType.U1)] public byte detectionMode;//see doc for list of detection modes
        [MarshalAs(UnmanagedType.U1)] public byte pulseForm; //see documentation for list of pulse forms

        /*
          0 = Fixed CW 
          1 = Fixed FM
          2 = CW and FM mixed pulses */

        [MarshalAs(UnmanagedType.U2)] public ushort padding1;
        /// <summary>
        /// Printed by ToString under the label "Ping frequency".
        /// </summary>
        [MarshalAs(UnmanagedType.R4)] public float frequencyMode_Hz;
        [MarshalAs(UnmanagedType.R4)] public float freqRangeLowLim_Hz;/*tx frequency range min*/
        [MarshalAs(UnmanagedType.R4)] public float freqRangeHighLim_Hz;/*tx frequency range max*/
        [MarshalAs(UnmanagedType.R4)] public float maxTotalTxPulseLength_sec;
        [MarshalAs(UnmanagedType.R4)] public float maxEffTxPulseLength_sec;
        [MarshalAs(UnmanagedType.R4)] public float maxEffTxBandWidth_Hz;
        [MarshalAs(UnmanagedType.R4)] public float absCoeff_dBPerkm;
        [MarshalAs(UnmanagedType.R4)] public float portSectorEdge_deg;
        [MarshalAs(UnmanagedType.R4)] public float starbSectorEdge_deg; /*angle relative vertical at tx for edge of sector*/
        [MarshalAs(UnmanagedType.R4)] public float portMeanCov_deg;
        [MarshalAs(UnmanagedType.R4)] public float starbMeanCov_deg;
        /// <summary>
        /// The stored value is signed; ToString prints it as a short, so a stored 65436 prints
        /// "-100 m" and 100 prints "100 m". starbMeanCov_m is printed unchanged.
        /// </summary>
        [MarshalAs(UnmanagedType.U2)]
        public ushort portMeanCov_m;
        [MarshalAs(UnmanagedType.U2)]
        public ushort starbMeanCov_m;
        /// <summary>
        /// Printed as one raw number; ToString does not split the mode from the stabilisation
        /// value.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)] public byte modeAndStabilisation; /*0=MODE_A, 1 MODE_B....16 MODE_Q, 64 = Pitch stab ON, 128 = Pitch stab OFF*/
        [MarshalAs(UnmanagedType.U1)] public byte runtimeFilter1; /* detection algorithm, see doc for list */
        [MarshalAs(UnmanagedType.U2)] public ushort runtimeFilter2; /* 1 = Slope ON, 16 = Aeration Filter Stats ON, 32 = Sector Tracking ON, 128 = Special amplitude detection ON*/
        [MarshalAs(UnmanagedType.U4)] public int pipeTrackingStatus;	/* 0=No pipe detection, 1=center beam is used for pipe tracking,2=pipe tracker timeout,3&4 = loss of pipe timeout*/
        [MarshalAs(UnmanagedType.R4)] public float transmitArraySizeUsed_deg; /* TX array size in along direction e.g. TX fan width in degrees. */
        [MarshalAs(UnmanagedType.R4)] public float receiveArraySizeUsed_deg;	/*angle relative to vertical of thr outermost mechanical receiver beam*/
        [MarshalAs(UnmanagedType.R4)] public float transmitPower_dB; /* re  1 Watt + added gain in transceiver */
        /// <summary>
        /// ToString appends " %" to this value.
        /// </summary>
        [MarshalAs(UnmanagedType.U2)] public ushort SLrampUpTimeRemaining; /* 0-100% the % shows how much of the Sonar Head (TRU)is operational at the moment. */
        [MarshalAs(UnmanagedType.U2)] public ushort padding2;
        [MarshalAs(UnmanagedType.R4)] public float yawAngle_deg;
        /// <summary>
        /// Together with numBytesPerTxSector this describes the sector blocks after this one; for
        /// example, 3 sectors of 36 bytes take 108 bytes.
        /// </summary>
        [MarshalAs(UnmanagedType.U2)] public ushort numTxSectors; /*number of tx sector datablocks following this structure in datagram	*/
        [MarshalAs(UnmanagedType.U2)] public ushort numBytesPerTxSector;  /*number of bytes per tx sector datablock	*/
        [MarshalAs(UnmanagedType.R4)] public float headingVessel_deg; /* heading at vessel reference point in degree*/
        [MarshalAs(UnmanagedType.R4)] public float soundSpeedAtTxDepth_mPerSec; /* in m/s*/
        [MarshalAs(UnmanagedType.R4)] public float txTransducerDepth_m; /*in meters*/
        [MarshalAs(UnmanagedType.R4)] public float z_waterLevelReRefPoint_m; /*Vertical distance in meters*/
        [MarshalAs(UnmanagedType.R4)] public float x_kmallToall_m; /*lever arm x in meters*/
        [MarshalAs(UnmanagedType.R4)] public float y_kmallToall_m; /*lever arm y in meters*/
        /// <summary>
        /// These status bytes are printed raw, and SetLatLongElevation leaves them unchanged even
        /// when it replaces the position.
        /// </summary>
        [MarshalAs(UnmanagedType.U1)] public byte latLongInfo; /* 0 = Position from position datagram = default, 1 = Position from PU(future)*/
        [MarshalAs(UnmanagedType.U1)] public byte posSensorStatus; /*0=Valid Position, 16=Reduced performance, 32= Erroneous Pos time tag, 128=Invalid Position*/
        [MarshalAs(UnmanagedType.U1)] public byte attitudeSensorStatus; /* 0=OK, 128=not OK*/
        [MarshalAs(UnmanagedType.U1)] public byte padding3;
        /// <summary>
        /// Latitude, longitude and ellipsoid height are the only fields SetLatLongElevation writes.
        /// </summary>
        [MarshalAs(UnmanagedType.R8)] public double latitude_deg;
        [MarshalAs(UnmanagedType.R8)] public double longitude_deg;
        [MarshalAs(UnmanagedType.R4)] public float ellipsoidHeightReRefPoint_m;
        /// <summary>
        /// This field and the three after it are marshaled with the block but do not appear in
        /// ToString's text.
        /// </summary>
        [MarshalAs(UnmanagedType.R4)] public float bsCorrectionOffset_dB;/* Currently not in use (=0)*/
        [MarshalAs(UnmanagedType.U1)] public byte lambertsLawApplied;/*0 = Not Applied, 1 = Applied*/
        [MarshalAs(UnmanagedType.U1)] public byte iceWindow;/*in 1.0.6tba no Ice mode is supported, still always set to 0 (Not Applied).*/
        [MarshalAs(UnmanagedType.U2)] public ushort activeModes;/* Reserverd currently  (= 0) */

        /// <summary>
        /// Builds one string by concatenation, using the current culture's number format for floats
        /// and doubles. Tabs align the labels, and blank lines split the output into general
        /// settings, TX sector counts and the vessel and position part.
        /// </summary>
        public override string ToString()
        {
            return "Ping Info" + Environment.NewLine +
            " Number of bytes Ping Info: \t\t" + numBytesInfoData + Environment.NewLine +
             " Ping rate: \t\t\t\t" + pingRate_Hz + " Hz" + Environment.NewLine +
             " Beam spacing: \t\t\t\t" + beamSpacing + Environment.NewLine +
             " Depth Mode: \t\t\t\t" + depthMode + Environment.NewLine +
             " Sub Depth Mode: \t\t\t" + subDepthMode + Environment.NewLine +
             " Achieved distance between swaths:\t" + distanceBtwSwath + " %" + Environment.NewLine +
             " Detection mode: \t\t\t" + detectionMode + Environment.NewLine +
             " Pulse form: \t\t\t\t" + pulseForm + Environment.NewLine +
             " Ping frequency:\t\t\t" + frequencyMode_Hz + " Hz" + Environment.NewLine +
             " Frequency range low limit: \t\t" + freqRangeLowLim_Hz + " Hz" + Environment.NewLine +
             " Frequency range high limit: \t\t" + freqRangeHighLim_Hz + " Hz" + Environment.NewLine +
             " Total TX pulse length: \t\t" + maxTotalTxPulseLength_sec + " sec" + Environment.NewLine +
             " Effective TX Pulse length: \t\t" + maxEffTxPulseLength_sec + " sec" + Environment.NewLine +
             " Max TX bandwidth: \t\t\t" + maxEffTxBandWidth_Hz + " Hz" + Environment.NewLine +
             " Absorption coefficient: \t\t" + absCoeff_dBPerkm + " dB/km" + Environment.NewLine +
             " Port sector edge: \t\t\t" + portSectorEdge_deg + " deg" + Environment.NewLine +
             " Starboard sector edge:\t\t\t" + starbSectorEdge_deg + " deg" + Environment.NewLine +
             " Port mean coverage: \t\t\t" + portMeanCov_deg + " deg" + Environment.NewLine +
             " Starboard mean coverage: \t\t" + starbMeanCov_deg + " deg" + Environment.NewLine +
             " Port mean coverage: \t\t\t" + (short)portMeanCov_m + " m" + Environment.NewLine +
             " Starboard mean coverage: \t\t" + starbMeanCov_m + " m" + Environment.NewLine +
             " Mode and stabilization: \t\t" + modeAndStabilisation + Environment.NewLine +
             " Runtime filter 1: \t\t\t" + runtimeFilter1 + Environment.NewLine +
             " Runtime filter 2: \t\t\t" + runtimeFilter2 + Environment.NewLine +
             " Pipe tracking status: \t\t\t" + pipeTrackingStatus + " deg" + Environment.NewLine +
             " Transmit array size: \t\t\t" + transmitArraySizeUsed_deg + " deg" + Environment.NewLine +
             " Receive array size: \t\t\t" + receiveArraySizeUsed_deg + " deg" + Environment.NewLine +
             " Transmit power: \t\t\t" + transmitPower_dB + " dB" + Environment.NewLine +
             " SL ramp up time remaining: \t\t" + SLrampUpTimeRemaining + " %" + Environment.NewLine +
             " Yaw angle: \t\t\t\t" + yawAngle_deg + " deg" + Environment.NewLine + Environment.NewLine +

             "Info of tx sector data block" + Environment.NewLine +
             " Number of TX sectors:\t\t\t" + numTxSectors + Environment.NewLine +
             " Number of bytes per TX sector:\t\t" + numBytesPerTxSector + Environment.NewLine + Environment.NewLine +


             /*LAT AND LONGITUDE INFO*/

             " Vessel heading:\t\t\t" + headingVessel_deg + " deg" + Environment.NewLine +
             " TX depth sound speed:\t\t\t" + soundSpeedAtTxDepth_mPerSec + " m/s" + Environment.NewLine +
             " Transducer depth:\t\t\t" + txTransducerDepth_m + " m" + Environment.NewLine +
             " Water level re reference point:\t" + z_waterLevelReRefPoint_m + " m" + Environment.NewLine +
             " X distance TX re reference point:\t" + x_kmallToall_m + " m" + Environment.NewLine +
             " Y distance TX re reference point:\t" + y_kmallToall_m + " m" + Environment.NewLine +
             " Latitude longitude info:\t\t" + latLongInfo + Environment.NewLine +
             " Position sensor status:\t\t" + posSensorStatus + Environment.NewLine +
             " Attitude sensor status:\t\t" + attitudeSensorStatus + Environment.NewLine +
             " Latitude:\t\t\t\t" + latitude_deg + " deg" + Environment.NewLine +
             " Longitude:\t\t\t\t" + longitude_deg + " deg" + Environment.NewLine +
             " Ellipsoid height re reference pt:\t" + ellipsoidHeightReRefPoint_m + " m" + Environment.NewLine;

        }

        /// <summary>
        /// Returns numTxSectors widened to int, so the result lies between 0 and 65535; 0 means no
        /// sector blocks follow.
        /// </summary>
        public int GetTxSectors()
        {
            return numTxSectors;
        }

        /// <summary>
        /// Stores the values as given, with no range checks. Call it on the stored instance, such
        /// as a variable or an array element, not on a returned copy, or the change is lost.
        /// </summary>
        public void SetLatLongElevation(double lat, double lon, float elevationHeight)
        {
            latitude_deg = lat;
            longitude_deg = lon;
            ellipsoidHeightReRefPoint_m = elevationHeight;
        }
    }
}
