/*
 * A second frame reader that assembles bytes into a caller-supplied buffer and returns 1 only when
 * the final byte equals the XOR of the length and payload bytes. Unlike RenvitraParser, it accepts any
 * ID byte, but only payload lengths of 7 or the current DATA_INFO.DATASET_LENGTH_2D or
 * DATABUFFER_SIZE_3D. All state sits in static fields, so every caller shares one parse in
 * progress.
 */
namespace _2006_ToFLiDAR
{
    class RenvitraPacket
    {
        public enum Packet_Index
        {
            POS_HEADER = 0,
            POS_DEVICE = 1,
            POS_ID = 2,
            POS_LENGTH_1 = 3,
            POS_LENGTH_2 = 4,
            POS_PAYLOAD_HEADER = 5,
            PAYLOAD_DATA = 6,
            CHECKSUM = 7
        }

        enum CMDMode
        {
            Idle,
            NormalMode
        }

        public static readonly int PAYLOAD_INDEX = 6;
        public static readonly int DATASET_LENGTH_VERSION = 7;

        /// <summary>
        /// Resets to waiting for a start byte. If the rejected byte is itself a start byte, that
        /// byte opens the next frame instead.
        /// </summary>
        private static void Init_Packet(byte data)
        {
            if (data == RenvitraCommand.NORMAL_MODE)
            {
                CM = (int)CMDMode.NormalMode;
                PCL = 1;
            }
            else
            {
                CM = (int)CMDMode.Idle;
                PCL = 0;
            }
            PayloadCounter = 0;
        }

        /// <summary>
        /// XORs indexes 3 up to buffSize - 2. Parser passes PayloadSize + 6, so for a 2-byte
        /// payload this covers indexes 3 to 6: both length bytes and the payload.
        /// </summary>
        private static byte Calc_CheckSum(byte[] dataBuff, int buffSize)
        {
            byte CheckSumValue = 0x00;
            int i;
            for (i = (int)Packet_Index.POS_LENGTH_1; i < buffSize - 1; i++)
            {
                CheckSumValue ^= dataBuff[i];
            }
            return CheckSumValue;
        }

        private static int PCL = 0;                             // Parser Calc_CheckSum
        private static int CM = (int)CMDMode.Idle;              // Command
        private static byte CPC = 0;                            // Cal_Checksum
        private static int PayloadCounter = 0;                  // Payload Counter
        private static int PayloadSize = 0;                     // Payload Size


        /// <summary>
        /// CmdBuff needs at least PayloadSize + 6 bytes: the header at 0 to 4, the payload from 5,
        /// and the checksum right after the payload.
        /// </summary>
        public static byte Parser(byte[] CmdBuff, byte data)
        {
            switch (PCL)
            {
                case 0:
                    if (data == RenvitraCommand.NORMAL_MODE)
                    {
                        CmdBuff[(int)Packet_Index.POS_HEADER] = RenvitraCommand.NORMAL_MODE;
                        CM = (int)CMDMode.NormalMode;
                        PCL = 1;
                    }
                    break;

                case 1:
                    if (data == RenvitraCommand.PRODUCT_CODE && CM == (int)CMDMode.NormalMode)
                    {
                        CmdBuff[(int)Packet_Index.POS_DEVICE] = RenvitraCommand.PRODUCT_CODE;
                        PCL = 2;
                    }
                    else
                    {
                        Init_Packet(data);
                    }
                    break;

                case 2:
                    CmdBuff[(int)Packet_Index.POS_ID] = data;
                    PCL = 3;
                    break;

                case 3:
                    CmdBuff[(int)Packet_Index.POS_LENGTH_1] = data;
                    PCL = 4;
                    break;

                case 4:
                    CmdBuff[(int)Packet_Index.POS_LENGTH_2] = data;
                    PayloadSize = (CmdBuff[(int)Packet_Index.POS_LENGTH_2] << 8 & 0xFF00) | (CmdBuff[(int)Packet_Index.POS_LENGTH_1] & 0xFF);
   
                    // The DATA_INFO sizes are read on every call and are 0 until assigned, so
                    // their current values decide which lengths pass.
                    if (PayloadSize == DATASET_LENGTH_VERSION || PayloadSize == DATA_INFO.DATASET_LENGTH_2D || PayloadSize == DATA_INFO.DATABUFFER_SIZE_3D)
                    {
                        PCL = 5;
                    }
                    else
                    {
                        Init_Packet(data);
                    }
                    break;

                case 5:
                    // Payload byte n, counting from 0, is stored at index 5 + n, and
                    // PayloadCounter counts the bytes stored so far.
                    CmdBuff[(int)Packet_Index.POS_PAYLOAD_HEADER] = data;
                    PCL = 6;
                    PayloadCounter++;
                    break;

                case 6:
                    CmdBuff[(int)Packet_Index.POS_PAYLOAD_HEADER + PayloadCounter] = data;
                    PayloadCounter++;

                    if (PayloadCounter > PayloadSize)
                    {
                        Init_Packet(data);
                        break;
                    }

                    // For a 2-byte payload, step 5 sets the counter to 1 and the second byte sets
                    // it to 2 here, which moves the parse to the checksum step.
                    if (PayloadSize == PayloadCounter)
                    {
                        PCL = 7;
                        PayloadCounter = 0;
                    }
                    break;

                case 7:
                    // The reset runs first, so the parser returns to idle whether or not the
                    // checksum matches. A mismatch returns 0 and does not store the byte.
                    Init_Packet(0x00);
                    CPC = Calc_CheckSum(CmdBuff, (PayloadSize + PAYLOAD_INDEX));
                    
                    if(CPC == data)
                    {
                        CmdBuff[(int)Packet_Index.POS_PAYLOAD_HEADER + PayloadSize] = data;
                        return 1;
                    }
                    break;

                default:
                    Init_Packet(0x00);
                    break;
            }
            return 0;
        }


    }
}
