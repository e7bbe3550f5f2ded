/*
 * Prebuilt command frames laid out as start code, product code, ID, payload length low byte then
 * high byte, payload, and a checksum equal to the XOR of the length bytes and the payload. For
 * DeviceInfo, 2 ^ 0 ^ 0x10 ^ 0 gives its final 0x12.
 */
namespace _2006_ToFLiDAR
{
    class RenvitraCommand
    {
        /// <summary>
        /// Static readonly fields initialise in textual order, so these three must stay above the
        /// arrays that read them.
        /// </summary>
        public static readonly byte NORMAL_MODE = 0x5A;
        public static readonly byte PRODUCT_CODE = 0x77;
        public static readonly byte DEFAULT_ID = 0xFF;

        //Fixed Packet
        public static readonly byte[] DeviceInfo = { NORMAL_MODE, PRODUCT_CODE, DEFAULT_ID, 2, 0, 0x10, 0 ,0x12 };
        public static readonly byte[] SendData2D = { NORMAL_MODE, PRODUCT_CODE, DEFAULT_ID, 2, 0, 0x01, 0, 0x03 }; // CHECKSUM: 03 
        public static readonly byte[] SendData3D = { NORMAL_MODE, PRODUCT_CODE, DEFAULT_ID, 2, 0, 0x08, 0, 0x0a }; // CHECKSUM: 0a 
        public static readonly byte[] DualMode = { NORMAL_MODE, PRODUCT_CODE, DEFAULT_ID, 2, 0, 0x07 , 0, 0x05 };
        public static readonly byte[] StopData = { NORMAL_MODE, PRODUCT_CODE, DEFAULT_ID, 2, 0, 0x02, 0, 0x00 }; // CHECKSUM: 00 

        // Vaired Length Packet
        public static readonly byte[] IntegrationTime = { NORMAL_MODE, PRODUCT_CODE, DEFAULT_ID, 3, 0, 12, 0, 0, 0 };
        /// <summary>
        /// In these packets the parameter bytes and the last checksum slot are left zero. The
        /// arrays are shared statics and readonly fixes only the reference, so writing into one
        /// changes it for every later sender.
        /// </summary>
        public static readonly byte[] FrequencyPacket = { NORMAL_MODE, PRODUCT_CODE, DEFAULT_ID, 2, 0, 15, 0, 0 };
        public static readonly byte[] SensitivityPacket = { NORMAL_MODE, PRODUCT_CODE, DEFAULT_ID, 2, 0, 17, 0, 0 };
        public static readonly byte[] SetBaudRate = { NORMAL_MODE, PRODUCT_CODE, DEFAULT_ID, 2, 0, 18, 0, 0 };
        public static readonly byte[] Debug = { NORMAL_MODE, PRODUCT_CODE, DEFAULT_ID, 2, 0, 0xD0, 0, 0xD2 };
        public static readonly byte[] SetFilter = { NORMAL_MODE, PRODUCT_CODE, DEFAULT_ID, 2, 0, 0x13, 0, 0 };
        public static readonly byte[] SetEdgeFilter = { NORMAL_MODE, PRODUCT_CODE, DEFAULT_ID, 3, 0, 0x14, 0, 0, 0 };
    }
}
