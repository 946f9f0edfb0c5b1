using System;
using System.Runtime.InteropServices;

namespace ObnoTec.Communication.Protocols
{
    /*
<Packet type="191" desc="Download patient data and session statistics" id="PcControlled-MyoDEvBras-DL_OBex-1">
	<Version size="1" desc="Version">1</Version>
	<Payload>
	    <Patient desc="Session Statistics">
		    <Version size="1" desc="Version">1</Version>
		    <Name size="drop" desc="Patient name">undefined</Name>
		    <SessionCount size="2" desc="Session count">0</SessionCount>
        </Patient>
	    <Statistics desc="Session Statistics">
		    <Version size="1" desc="Version">1</Version>
		    <Session size="drop">
	            <Timestamp size="4" type="timestamp" desc="Unix timestamp">0</Timestamp>
		        <Channel0Blocked size="1" desc="story: does not occur on MyoDEv">0</Channel0Blocked>
		        <Channel1Blocked size="1" desc="story: does not occur on MyoDEv">0</Channel1Blocked>
		        <StatsType size="1" desc="story: always 0 on MyoDEv">0</StatsType>
		        <StimChannels size="1" desc="00: StimReport Not... whatever that means story: there is no stim option on myodev, please use defaults provided">0</StimChannels>
	            <WorkAvg1 size="4" desc="Ch1 work average, low nibble">2625043694</WorkAvg1>
	            <WorkAvg2 size="4" desc="Ch2 work average, high nibble">0</WorkAvg2>
	            <RestAvg1 size="4" desc="Ch1 rest average, low nibble">2625043694</RestAvg1>
	            <RestAvg2 size="4" desc="Ch2 rest average, high nibble">0</RestAvg2>
	            <WorkAvgDev1 size="4" desc="Ch1 Work Average (dev)">4294508155</WorkAvgDev1>
	            <WorkAvgDev2 size="4" desc="Ch2 Work Average (dev)">1721068030</WorkAvgDev2>
	            <RestAvgDev1 size="4" desc="Ch1 Rest Average (dev)">4294508155</RestAvgDev1>
	            <RestAvgDev2 size="4" desc="Ch2 Rest Average (dev)">1721068030</RestAvgDev2>
	            <PeakValue1 size="4" desc="Ch1 EMG Peak">4294508155</PeakValue1>
	            <PeakValue2 size="4" desc="Ch2 EMG Peak">1721068030</PeakValue2>
	            <StimAvg1 size="4" desc="story: always 0 on MyoDEv">0</StimAvg1>
	            <StimAvg2 size="4" desc="story: always 0 on MyoDEv">0</StimAvg2>
	            <StimAvg3 size="4" desc="story: always 0 on MyoDEv">0</StimAvg3>
	            <StimAvg4 size="4" desc="story: always 0 on MyoDEv">0</StimAvg4>
	            <StimTotal size="4" desc="story: always 0 on MyoDEv">0</StimTotal>
	            <EtsScore size="1" desc="story: always 0 on MyoDEv">0</EtsScore>
	            <EtsStim1 size="4" desc="story: always 0 on MyoDEv">0</EtsStim1>
	            <EtsStim2 size="4" desc="story: always 0 on MyoDEv">0</EtsStim2>
	            <EtsStim3 size="4" desc="story: always 0 on MyoDEv">0</EtsStim3>
	            <EtsStim4 size="4" desc="story: always 0 on MyoDEv">0</EtsStim4>
	            <EtsThrs1 size="2" desc="story: always 0 on MyoDEv">0</EtsThrs1>
	            <EtsThrs2 size="2" desc="story: always 0 on MyoDEv">0</EtsThrs2>
	            <EtsStimTotal size="4" desc="story: always 0 on MyoDEv">0</EtsStimTotal>
	            <EtsTotal size="4" desc="story: always 0 on MyoDEv">0</EtsTotal>
	            <EmgTotal size="4" desc="Total time emg-on a work cycle">0</EmgTotal>
	            <OnsetAvg1 size="4" desc="story: always 0 on NT">0</OnsetAvg1>
	            <OnsetAvg2 size="4" desc="story: always 0 on NT">0</OnsetAvg2>
	            <ReleaseAvg1 size="4" desc="story: always 0 on NT">0</ReleaseAvg1>
	            <ReleaseAvg2 size="4" desc="story: always 0 on NT">0</ReleaseAvg2>
	            <ValidOnset1 size="4" desc="number of times to valid onset">0</ValidOnset1>
	            <ValidOnset2 size="4" desc="number of times to valid onset">0</ValidOnset2>
	            <ValidRelease1 size="4" desc="number of times to valid release">0</ValidRelease1>
	            <ValidRelease2 size="4" desc="number of times to valid release">0</ValidRelease2>
	            <OpenDisplayWorkAbove1 size="2" desc="story: always 0 on MyoDEv">22313</OpenDisplayWorkAbove1>
	            <OpenDisplayRestBelow1 size="2" desc="story: always 0 on MyoDEv">22313</OpenDisplayRestBelow1>
	            <OpenDisplayPeak1 size="2" desc="story: always 0 on MyoDEv">22313</OpenDisplayPeak1>
	            <OpenDisplayWorkAbove2 size="2" desc="story: always 0 on MyoDEv">47511</OpenDisplayWorkAbove2>
	            <OpenDisplayRestBelow2 size="2" desc="story: always 0 on MyoDEv">47511</OpenDisplayRestBelow2>
	            <OpenDisplayPeak2 size="2" desc="story: always 0 on MyoDEv">47511</OpenDisplayPeak2>
	            <OpenDisplayTime size="2" desc="story: always 0 on MyoDEv">47511</OpenDisplayTime>
	            <TemplateTrials size="4" desc="Number of darts fired in the Template session (visual)">0</TemplateTrials>
	            <TemplateScore size="4" desc="Score of darts fired in template session (visual) 0 up">0</TemplateScore>
	            <TemplateTime size="4" type="timestamp" desc="Duration of the template game in miliseconds">0</TemplateTime>
	        </Session>
	    </Statistics>
	</Payload>
</Packet>
    */

    [StructLayout(LayoutKind.Sequential, Pack = 1)]
    public struct Packet191v1
    {
        public byte length;
        public byte type;
        public byte version;
        public UInt16 index;
        public UInt16 total;
        public PatientData patient;
        public SessionStatistics session;

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct PatientData
        {
            public byte version;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 24)]
            public string name;
            public UInt16 sessionCount;

            public string Name => name;
        }

        [StructLayout(LayoutKind.Sequential, Pack = 1)]
        public struct SessionStatistics
        {
            public int sessionTimestamp; /// Unix timestamp
            public byte channel0Blocked; /// Channel 0 blocked
            public byte channel1Blocked; /// Channel 1 blocked
            public byte statsType; /// always 0 on MyoDEv
            public byte stim_channels;

            public UInt32 work_avg1; /// ushort should be WORD but is not
            public UInt32 work_avg2;  /// ushort should be WORD but is not
            public UInt32 rest_avg1; /// ushort should be WORD but is not
            public UInt32 rest_avg2;  /// ushort should be WORD but is not
            public UInt32 work_avg_dev1; /// ushort should be WORD but is not
            public UInt32 work_avg_dev2; /// ushort should be WORD but is not
            public UInt32 rest_avg_dev1; /// ushort should be WORD but is not
            public UInt32 rest_avg_dev2; /// ushort should be WORD but is not
            public UInt32 peak_value1; /// ushort should be WORD but is not
            public UInt32 peak_value2; /// ushort should be WORD but is not

            public UInt32 stim_avg1; /// ushort should be WORD but is not (N/A in Myo+)
            public UInt32 stim_avg2; /// ushort should be WORD but is not (S/R in Myo+)
            public UInt32 stim_avg3; /// ushort should be WORD but is not (RMPUP/DWN in Myo+)
            public UInt32 stim_avg4; /// ushort should be WORD but is not (RMPDN in Myo+)
            public UInt32 stim_total; /// ushort should be WORD but is not (E1 in Myo+)

            public byte ets_score; /// (E2 in Myo+)
            public UInt32 ets_stim1; /// ushort should be WORD but is not
            public UInt32 ets_stim2; /// ushort should be WORD but is not
            public UInt32 ets_stim3; /// ushort should be WORD but is not
            public UInt32 ets_stim4; /// ushort should be WORD but is not

            public UInt16 ets_thrs1;
            public UInt16 ets_thrs2;
            public UInt32 ets_stim_total; /// ushort should be WORD but is not
            public UInt32 ets_total; /// ushort should be WORD but is not
            public UInt32 emg_total;

            public UInt32 onset_avg1;
            public UInt32 onset_avg2;
            public UInt32 release_avg1;
            public UInt32 release_avg2;

            public UInt32 valid_onset1;
            public UInt32 valid_onset2;
            public UInt32 valid_release1;
            public UInt32 valid_release2;

            public UInt16 open_display_work_above1;
            public UInt16 open_display_rest_below1;
            public UInt16 open_display_peak1;
            public UInt16 open_display_work_above2;
            public UInt16 open_display_rest_below2;
            public UInt16 open_display_peak2;
            public UInt16 open_display_time;

            public int templateTrials;
            public int templateScore;
            public int templateTime;

            public DateTime SessionTimestamp => PacketsUtils.UnixTimeStampToDateTime(sessionTimestamp);
            public bool Channel0Blocked => channel0Blocked != 0;
            public bool Channel1Blocked => channel1Blocked != 0;
            public byte StatsType => statsType;
            public byte StimChannels => stim_channels;
            public UInt32 WorkAvg1 => work_avg1;
            public UInt32 WorkAvg2 => work_avg2;
            public UInt32 RestAvg1 => rest_avg1;
            public UInt32 RestAvg2 => rest_avg2;
            public UInt32 WorkAvgDev1 => work_avg_dev1;
            public UInt32 WorkAvgDev2 => work_avg_dev2;
            public UInt32 RestAvgDev1 => rest_avg_dev1;
            public UInt32 RestAvgDev2 => rest_avg_dev2;
            public UInt32 PeakValue1 => peak_value1;
            public UInt32 PeakValue2 => peak_value2;
            public UInt32 StimAvg1 => stim_avg1;
            public UInt32 StimAvg2 => stim_avg2;
            public UInt32 StimAvg3 => stim_avg3;
            public UInt32 StimAvg4 => stim_avg4;
            public UInt32 StimTotal => stim_total;
            public byte EtsScore => ets_score;
            public UInt32 EtsStim1 => ets_stim1;
            public UInt32 EtsStim2 => ets_stim2;
            public UInt32 EtsStim3 => ets_stim3;
            public UInt32 EtsStim4 => ets_stim4;
            public UInt16 EtsThrs1 => ets_thrs1;
            public UInt16 EtsThrs2 => ets_thrs2;
            public UInt32 EtsStimTotal => ets_stim_total;
            public UInt32 EtsTotal => ets_total;
            public UInt32 OnsetAvg1 => onset_avg1;
            public UInt32 OnsetAvg2 => onset_avg2;
            public UInt32 ReleaseAvg1 => release_avg1;
            public UInt32 ReleaseAvg2 => release_avg2;
            public UInt32 ValidOnset1 => valid_onset1;
            public UInt32 ValidOnset2 => valid_onset2;
            public UInt32 ValidRelease1 => valid_release1;
            public UInt32 ValidRelease2 => valid_release2;
            public UInt16 OpenDisplayWorkAbove1 => open_display_work_above1;
            public UInt16 OpenDisplayRestBelow1 => open_display_rest_below1;
            public UInt16 OpenDisplayPeak1 => open_display_peak1;
            public UInt16 OpenDisplayWorkAbove2 => open_display_work_above2;
            public UInt16 OpenDisplayRestBelow2 => open_display_rest_below2;
            public UInt16 OpenDisplayPeak2 => open_display_peak2;
            public UInt16 OpenDisplayTime => open_display_time;
            public int TemplateTrials => templateTrials;
            public int TemplateScore => templateScore;
            public int TemplateTime => templateTime;

        }
    }
}
