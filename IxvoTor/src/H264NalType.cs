using System;

namespace IxvoTor
{
    /// <summary>
    /// Types 24-29 are RTP payload packet types from the H.264 RTP payload format, not coded NAL
    /// types.
    /// </summary>
    public enum H264NalType
    {
        H264_NAL_TYPE_NON_IDR_SLICE = 1,      // 1-23  NAL unit  Single NAL unit packet  
        H264_NAL_TYPE_DP_A_SLICE = 2,
        H264_NAL_TYPE_DP_B_SLICE = 3,
        H264_NAL_TYPE_DP_C_SLICE = 4,
        H264_NAL_TYPE_IDR_SLICE = 5,
        H264_NAL_TYPE_SEI = 6,
        H264_NAL_TYPE_SEQ_PARAM = 7,
        H264_NAL_TYPE_PIC_PARAM = 8,
        H264_NAL_TYPE_ACCESS_UNIT = 9,
        H264_NAL_TYPE_END_OF_SEQ = 10,
        H264_NAL_TYPE_END_OF_STREAM = 11,
        H264_NAL_TYPE_FILLER_DATA = 12,

        NAL_Unit = 23,
        STAP_A = 24,   // Single-time aggregation packet  
        STAP_B = 25,   // Single-time aggregation packet  
        MTAP16 = 26,   // Multi-time aggregation packet  
        MTAP24 = 27,   // Multi-time aggregation packet  
        FU_A = 28,   // Fragmentation unit  
        FU_B = 29,   // Fragmentation unit  
    }

    
}
