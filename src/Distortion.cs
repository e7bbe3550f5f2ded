/*
 * Builds a unit direction vector for every pixel of a 160 by 60 grid, using a lens table that maps
 * distance from the centre to a viewing angle. Those vectors are then scaled by a measured
 * distance to give 3D points. initLensTransform fills xUA, yUA and zUA and transformPixel only
 * reads them, so before initLensTransform runs every pixel maps to (0, 0, 0).
 */
using System;

namespace _2006_ToFLiDAR
{
    class Distortion
    {
        /// <summary>
        /// Viewing angles in degrees, which initLensTransform converts with pi / 180, rising
        /// evenly. RadiusTable holds the matching radius at each index, and both tables must keep
        /// 101 entries to fit angle and rp.
        /// </summary>
        private static readonly double[] AngleTable =
        {
            0.0, 0.649278, 1.298556, 1.947834, 2.597113, 3.246391, 3.895669, 4.544947, 5.194225, 5.843503,
            6.492782, 7.14206, 7.791338, 8.440616, 9.089894, 9.739172, 10.388451, 11.037729, 11.687007, 12.336285,
            12.985563, 13.634841, 14.28412, 14.933398, 15.582676, 16.231954, 16.881232, 17.53051, 18.179789, 18.829067,
            19.478345, 20.127623, 20.776901, 21.426179, 22.075457, 22.724736, 23.374014, 24.023292, 24.67257, 25.321848,
            25.971126, 26.620405, 27.269683, 27.918961, 28.568239, 29.217517, 29.866795, 30.516074, 31.165352, 31.81463,
            32.463908, 33.113186, 33.762464, 34.411743, 35.061021, 35.710299, 36.359577, 37.008855, 37.658133, 38.307412,
            38.95669, 39.605968, 40.255246, 40.904524, 41.553802, 42.20308, 42.852359, 43.501637, 44.150915, 44.800193,
            45.449471, 46.098749, 46.748028, 47.397306, 48.046584, 48.695862, 49.34514, 49.994418, 50.643697, 51.292975,
            51.942253, 52.591531, 53.240809, 53.890087, 54.539366, 55.188644, 55.837922, 56.4872, 57.136478, 57.785756,
            58.435035, 59.084313, 59.733591, 60.382869, 61.032147, 61.681425, 62.330703, 62.979982, 63.62926, 64.278538,
            64.927816
        };

        private static readonly double[] RadiusTable =
        {
            0.0, 0.009109, 0.018221, 0.02734, 0.036469, 0.045612, 0.05477, 0.063949, 0.073151, 0.082379,
            0.091637, 0.100928, 0.110256, 0.119622, 0.129032, 0.138487, 0.147992, 0.157548, 0.16716, 0.176831,
            0.186563, 0.196359, 0.206223, 0.216158, 0.226167, 0.236252, 0.246417, 0.256665, 0.266998, 0.27742,
            0.287933, 0.298541, 0.309246, 0.320052, 0.330961, 0.341977, 0.353103, 0.364342, 0.375698, 0.387174,
            0.398773, 0.4105, 0.422359, 0.434354, 0.446488, 0.458768, 0.471197, 0.483782, 0.496527, 0.509438,
            0.522522, 0.535786, 0.549236, 0.56288, 0.576726, 0.590783, 0.60506, 0.619565, 0.634311, 0.649306,
            0.664563, 0.680093, 0.695909, 0.712025, 0.728453, 0.745209, 0.762308, 0.779765, 0.797597, 0.815821,
            0.834455, 0.853516, 0.873023, 0.892996, 0.913455, 0.934419, 0.95591, 0.97795, 1.00056, 1.023764,
            1.047585, 1.072049, 1.097183, 1.123014, 1.149573, 1.176892, 1.205008, 1.23396, 1.263789, 1.294543,
            1.326272, 1.359031, 1.392875, 1.427865, 1.464057, 1.501507, 1.540263, 1.580362, 1.621823, 1.664646,
            1.7088
        };

        private int distortionTableSize = 101;
        private double[] angle = new double[101];
        private double[] rp = new double[101];

        private double[,] xUA = new double[160, 60]; // xUA [x][y]
        private double[,] yUA = new double[160, 60]; // yUA [x][y]
        private double[,] zUA = new double[160, 60]; // zUA [x][y]

        public void initLensDistortionTable()
        {
            for (int i = 0; i < AngleTable.Length; i++)
            {
                angle[i] = AngleTable[i];
                rp[i] = RadiusTable[i];
            }
        }

        /// <summary>
        /// Straight-line interpolation; identical endpoints return y0 instead of dividing by zero.
        /// Radius 0.013665, midway between rp[1] and rp[2], gives (0.649278 + 1.298556) / 2 =
        /// 0.973917.
        /// </summary>
        private double interpolate(double x_in, double x0, double y0, double x1, double y1)
        {
            if (Math.Abs(x1 - x0) < double.Epsilon)
            {
                return y0;
            }
            return (x_in - x0) * (y1 - y0) / (x1 - x0) + y0;
        }

        /// <summary>
        /// Checks every segment without stopping. A radius exactly on a table entry matches two
        /// segments, and both give that entry's angle. A radius past the last entry, 1.7088, leaves
        /// result at 0.
        /// </summary>
        private double getAngle(double x, double y, double sensorPointSizeMM)
        {
            double radius = sensorPointSizeMM * Math.Sqrt(x * x + y * y);
            double result = 0;

            for (int i = 1; i < distortionTableSize; i++)
            {
                if (radius >= rp[i - 1] && radius <= rp[i])
                {
                    result = interpolate(radius, rp[i - 1], angle[i - 1], rp[i], angle[i]);
                }
            }
            return result;
        }

        public void initLensTransform(double sensorPointSizeMM, int width, int height, int offsetX, int offsetY, int lensType)
        {
            initLensDistortionTable();

            // With width 160, height 60 and no offsets, posX runs from -79 to 80 and posY from -29
            // to 30. After the half-pixel shift, px spans -79.5 to 79.5 and py spans -29.5 to
            // 29.5, centred on zero.
            int startY = 1 - height / 2 + offsetY;
            int startX = 1 - width / 2 + offsetX;

            int posY = startY;
            for (int y = 0; y < height; y++)
            {
                int posX = startX;
                for (int x = 0; x < width; x++)
                {
                    // The half-pixel shift keeps px and py off whole numbers, so dist is never
                    // zero and the divisions below are defined.
                    double px = posX - 0.5;
                    double py = posY - 0.5;

                    double angleRad = getAngle(px, py, sensorPointSizeMM) * 3.14159265 / 180.0;
                    double dist = Math.Sqrt(px * px + py * py);
                    double sinAngle = Math.Sin(angleRad);

                    // (px / dist, py / dist) is the unit direction in the image plane. Scaling it
                    // by sin and adding cos as z gives a vector of length 1.
                    xUA[x, y] = px * sinAngle / dist;
                    yUA[x, y] = py * sinAngle / dist;
                    zUA[x, y] = Math.Cos(angleRad);

                    posX++;
                }
                posY++;
            }
        }

        /// <summary>
        /// Scales the pixel's unit vector by srcZ, so the point lies srcZ from the origin along
        /// that pixel's ray. srcX must be below 160 and srcY below 60.
        /// </summary>
        public void transformPixel(uint srcX, uint srcY, double srcZ, ref double destX, ref double destY, ref double destZ)
        {
            destX = srcZ * xUA[srcX, srcY];
            destY = srcZ * yUA[srcX, srcY];
            destZ = srcZ * zUA[srcX, srcY];
        }
    }
}
