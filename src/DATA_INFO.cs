/*
 * Shared static storage for frame sizes and distance buffers. The size fields and typed buffers
 * start as 0 or null; only the two byte arrays are allocated up front, at 20000 bytes each.
 */
namespace _2006_ToFLiDAR
{
    class DATA_INFO
    {
        private static readonly int BUFFER_SIZE_MAX = 20000;
        /// <summary>
        /// 4 and 3 are the header positions of the length MSB and LSB, the same indexes RenvitraPacket
        /// uses for POS_LENGTH_2 and POS_LENGTH_1.
        /// </summary>
        public static int DATA_MSB = 4; // current Protocol index   (2471 MHz case, but this code is universal)
        public static int DATA_LSB = 3; // current Protocol index   (2471 MHz case, but this code is universal)

        // 2D Case
        public static int DATASET_LENGTH_2D;
        public static int DATABUFFER_SIZE_2D;

        // 3D Case
        public static int DATASET_LENGTH_3D;
        public static int DATABUFFER_SIZE_3D;

        public static double DATASET_RATIO_3D = 0.6666666666666665; // 160 * 60 /14400;

        //  Common Case
        public static byte[] managedArray01 = new byte[BUFFER_SIZE_MAX];
        public static byte[] managedArray02 = new byte[BUFFER_SIZE_MAX];

        public static byte[] distBufferFor2D;
        public static int[] DistBufferFor2D;
        public static double[] TestBufferFor2D;

        public static byte[] distBufferFor3D;
        public static int[] DistBufferFor3D;
        public static int[] NewDistBufferFor3D;
    }
}
