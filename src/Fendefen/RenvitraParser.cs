/*
 * Reassembles device frames one byte at a time. Each byte is first copied into the caller's
 * buffer, then Step routes it through header matching, payload counting and a final checksum
 * compare. The checksum is a running XOR in ChecksumValue, fed only by the two length bytes and
 * the payload. All progress lives in instance fields, so one RenvitraParser must see the bytes of a
 * single stream in arrival order. Every reset clears both the step and the write position cnt.
 */
namespace Fendefen
{
    class RenvitraParser
    {
        public const byte CODE_PACKET_START = 0x5A;
        public const byte CODE_DEIVCE_CYGLIDAR_D1 = 0x77;
        public const byte CODE_DEFAULT_ID = 0xFF;

        const int INDEX_HEADER_START = 0;
        const int INDEX_HEADER_DEVICE = 1;
        const int INDEX_HEADER_ID = 2;
        const int INDEX_HEADER_PAYLOAD_LENGTH_LSB = 3;
        const int INDEX_HEADER_PAYLOAD_LENGTH_MSB = 4;

        enum ParserStep
        {
            Header,
            Payload,
            Checksum
        };

        const int PacketHeaderSize = 5;
        private byte Payload_Length_LSB;
        private byte Payload_Length_MSB;

        private ushort Payload_Length = 0;
        private int Index_PacketHeader = 0;
        private int Index_Payload = 0;
        private int Index_DistnaceBuffer = 0;
        int cnt = 0;
        byte ChecksumValue = 0;
        ParserStep Step = ParserStep.Header;

        /// <summary>
        /// Returns 1 only on the checksum byte of a frame that matched, and 0 for every other byte.
        /// Every byte, header and checksum included, is written at cnt. A frame is stored from
        /// index 0, even after stray bytes or a rejected start code, so the next frame overwrites
        /// the start of the stored one.
        /// </summary>
        public byte Parser(byte data, ref byte[] DistBuffer)
        {
            // A full buffer restarts the parse at this byte and drops the partial frame. An empty
            // buffer returns 0 before the write that would index past it.
            if (cnt >= DistBuffer.Length)
            {
                initParserStep(0);
                if (DistBuffer.Length == 0)
                {
                    return 0;
                }
            }

            // While the start code is sought, or was just found, the frame begins at index 0.
            if (Step == ParserStep.Header && Index_PacketHeader <= INDEX_HEADER_DEVICE)
            {
                DistBuffer[INDEX_HEADER_START] = CODE_PACKET_START;
                cnt = Index_PacketHeader;
            }

            DistBuffer[cnt++] = data;

            byte rc = 0;
            
            switch (Step)
            {
                case ParserStep.Header:
                    StepHeader(data);                  
                    break;
                    
                case ParserStep.Payload:
                    StepPayload(data, ref DistBuffer);
                    break;

                case ParserStep.Checksum:                   
                    if (StepCheckSum(data) == true)
                    {
                        rc = 1;
                    }
                    else
                    {
                        rc = 0;
                    }                   
                    break;

                default:
                    initParserStep(data);
                    break;
            }

            return rc;
        }


        void StepHeader(byte data)
        {
            switch (Index_PacketHeader)
            {
                case INDEX_HEADER_START:
                    // Bytes other than the start code are skipped without a reset, so the search
                    // stays on the first header byte.
                    if (data == CODE_PACKET_START) Index_PacketHeader++;                  
                    break;

                case INDEX_HEADER_DEVICE:
                    if (data == CODE_DEIVCE_CYGLIDAR_D1) Index_PacketHeader++;
                    else initParserStep(data);
                    break;

                case INDEX_HEADER_ID:
                    if (data == CODE_DEFAULT_ID) Index_PacketHeader++;
                    else initParserStep(data);
                    break;

                // The checksum starts here; the start, device and ID bytes never enter it.
                case INDEX_HEADER_PAYLOAD_LENGTH_LSB:
                    Payload_Length_LSB = data;
                    Index_PacketHeader++;
                    calcCheckSum(data);
                    break;

                case INDEX_HEADER_PAYLOAD_LENGTH_MSB:
                    Payload_Length_MSB = data;
                    // The MSB goes first, so LSB 0x2C with MSB 0x01 gives 0x012C, 300 payload
                    // bytes.
                    Payload_Length = ByteToUInt16(Payload_Length_MSB, Payload_Length_LSB);
                    Step = ParserStep.Payload;
                    Index_PacketHeader = 0;
                     calcCheckSum(data);

                    Index_Payload = 0;
                    Index_DistnaceBuffer = 0; 
                    break;

                default:
                    initParserStep(data);
                    break;
            }
        }

        void StepPayload(byte data, ref byte[] DisBuff)
        {
            calcCheckSum(data);
            Index_Payload++;

            // Payload_Length - 1 is computed as int. For length 2, the second byte gives 2 > 1 and
            // moves to Checksum. A length of 0 still consumes one payload byte, since 1 > -1.
            if((Index_Payload) > (Payload_Length - 1))
            {
                Step = ParserStep.Checksum;
                Index_Payload = 0;
            }
        }

        void calcCheckSum(byte data)
        {
            ChecksumValue ^= data;
        }

        void initCheckSum()
        {
            ChecksumValue = 0;
        }

        /// <summary>
        /// On a mismatch the failing byte is passed to the reset, so a 0x5A there can open the next
        /// frame.
        /// </summary>
        bool StepCheckSum(byte data)
        {
            if (data == ChecksumValue)
            {
                initCheckSum();
                initParserStep(0);              
                return true;
            }
            else
            {              
                initCheckSum();
                initParserStep(data);
                return false;
            }
        }

        void initParserStep(byte curData)
        {
            // A rejected byte equal to the start code counts as the next frame's first header
            // byte, so a frame that begins right after a broken one is still found.
            if (curData == CODE_PACKET_START)
                recoveryParserStep();
            else
            {
                Step = ParserStep.Header;
                Index_PacketHeader = 0;
            }
            initCheckSum();
            cnt = 0;
        }

        void recoveryParserStep()
        {
            Step = ParserStep.Header;
            Index_PacketHeader = 1;
        }

        /// <summary>
        /// Takes the high byte first: ByteToUInt16(0x01, 0x2C) returns 300.
        /// </summary>
        public static ushort ByteToUInt16(byte a, byte b)
        {
            return (ushort)(((a & 0xFF) << 8) | (b & 0xFF));
        }
        
    }
}
