/*
 * Holds program-wide settings in static fields: option lists shown as text, numeric limits,
 * distance codes that flag 2D and 3D readings, colours for those codes, 3D view state and an
 * undistortion camera model. Nearly everything is static readonly and is set once by the type
 * initializer. saveErrorCode and every field of RenvitraGlValue are writable statics, so a change to
 * any of them is seen by the whole program.
 */
using System.Windows.Media;

namespace _2006_ToFLiDAR
{
    class RenvitraValue
    {
        /// <summary>
        /// A writable flag shared by all code; it starts false.
        /// </summary>
        public static bool saveErrorCode = false;

        public static readonly string FendefenBISource = "Fendefen_BI.png";
        public static readonly string FendefenBISource2 = "Fendefen.png";

        /// <summary>
        /// The rates carry thousands separators, so they are display text: int.Parse with default
        /// styles rejects "115,200" until the commas are removed.
        /// </summary>
        public static readonly string[] BaudRates = { "3,000,000", "250,000", "115,200", "57,600" };
        public static readonly string[] PossibleBaudRates = { "3,000,000", "250,000", "115,200", "57,600" };
        public static readonly string[] DeviceModels = { "RenvitraLiDAR D1", "RenvitraLiDAR D2" };
        public static readonly string[] DisplayModes = { "2D", "3D", "2D/3D" };
        public static readonly string[] PortStatusType = { "Disconnected", "Connected" };
        public static readonly string[] ColorSchemes = { "Hue", "RGB", "Grey" };
        public static readonly string[] PossibleFilters = { "None", "Median Filter", "Average FIlter" };
        
        /// <summary>
        /// 160 by 60 gives 9,600 values per 3D image, the same grid that Distortion's xUA, yUA and
        /// zUA arrays are sized for.
        /// </summary>
        public static readonly int ImageWidth = 160;
        public static readonly int ImageHeight = 60;
        public static readonly double EmptySpace = 30f;
        public static readonly double QuarterAngle = 45f;
        public static readonly double RightAngle = 90f;
        public static readonly double HalfAngle = 180f;
        public static readonly double CompleteAngle = 360f;
        
        public readonly static int FREQUENCY_MIN_VALUE = 0;
        public readonly static int FREQUENCY_MAX_VALUE = 15;
        public readonly static int SENSITIVITY_MIN_VALUE = 10;
        public readonly static int SENSITIVITY_MAX_VALUE = 250;
        public readonly static int INTEGRATION_MIN_VALUE = 0;
        public readonly static int INTEGRATION_MAX_VALUE = 10000;

        // For 3D 
        
        public readonly static double HORIZONTAL_ANGLE_3D = 120; // degree
        public readonly static double VERTICAL_ANGLE_3D = 70; // degree
        public readonly static double FOCAL_LENGTH_3D = 51;
        /// <summary>
        /// Every 3D code from 4001 to 4087 lies above this 3000 maximum. Likewise every 2D code
        /// from 16000 to 16004 lies above DISTANCE_MAX_VALUE_2D, so a range check separates codes
        /// from distances.
        /// </summary>
        public readonly static double DISTANCE_MAX_VALUE_3D = 3000f;
        public readonly static double TRACKING_VALUE_3D = 4001;
        public readonly static double INVALID_DATA_3D = 4080;
        public readonly static double LOW_AMPLITUDE_3D = 4081;
        public readonly static double ADC_OVERFLOW_3D = 4082;
        public readonly static double SATURATION_VALUE_3D = 4083;

        public readonly static double INTERFERENCE_VALUE_3D = 4087;
        public readonly static float GL_LINE_COUNT = 2;
        public readonly static float GL_LINE_LENGTH = 200;
        public readonly static float GL_LINE_CENTER = 1000;

        public readonly static double DISTANCE_MAX_VALUE_2D = 10000f;
        /// <summary>
        /// Dividing by this value scales a raw 2D value, so 2500 becomes 2.5.
        /// </summary>
        public readonly static double DISTANCE_DIVISOR_2D = 1000f;
        public readonly static double DISTANCE_DIFFERENCE_2D = 50f;
        public readonly static double INVALID_DATA_2D = 16000;
        public readonly static double LOW_AMPLITUDE_2D = 16001;
        public readonly static double ADC_OVERFLOW_2D = 16002;
        public readonly static double SATURATION_VALUE_2D = 16003;
        public readonly static double BAD_PIXEL_2D = 16004;

        public readonly static string[] PointCloudPixelSize = { "1", "2", "3", "4", "5" };

        /// <summary>
        /// Alpha is the first argument, so this colour is fully opaque with red 73, green 255 and
        /// blue 0.
        /// </summary>
        public static readonly System.Drawing.Color TRACKING_COLOR = System.Drawing.Color.FromArgb(255, 73, 255, 0);
        /// <summary>
        /// WPF's Media.Color and System.Drawing.Color are different types, so each brush colour is
        /// copied channel by channel, alpha first.
        /// </summary>
        public static readonly System.Drawing.Color SATURATION_COLOR = System.Drawing.Color.FromArgb(Brushes.Purple.Color.A, Brushes.Purple.Color.R, Brushes.Purple.Color.G, Brushes.Purple.Color.B) ;
        public static readonly System.Drawing.Color LOW_AMPLITUDE_COLOR = System.Drawing.Color.FromArgb(Brushes.DarkMagenta.Color.A, Brushes.DarkMagenta.Color.R, Brushes.DarkMagenta.Color.G, Brushes.DarkMagenta.Color.B);
        public static readonly System.Drawing.Color ADC_OVERFLOW_COLOR = System.Drawing.Color.FromArgb(Brushes.LightBlue.Color.A, Brushes.LightBlue.Color.R, Brushes.LightBlue.Color.G, Brushes.LightBlue.Color.B);
        public static readonly System.Drawing.Color BAD_PIXEL_COLOR = System.Drawing.Color.FromArgb(Brushes.SaddleBrown.Color.A, Brushes.SaddleBrown.Color.R, Brushes.SaddleBrown.Color.G, Brushes.SaddleBrown.Color.B);
        public static readonly System.Drawing.Color INTERFERENCE_COLOR = System.Drawing.Color.FromArgb(Brushes.RosyBrown.Color.A, Brushes.RosyBrown.Color.R, Brushes.RosyBrown.Color.G, Brushes.RosyBrown.Color.B);
 
        public static readonly string[] INVALID_COLORS = {"Saturation", "ADC Overflow", "Color Info" };
    }

    class RenvitraGlValue
    {
        /// <summary>
        /// Rotation and translation state for the 3D view. All values start at zero and are shared
        /// by every reader.
        /// </summary>
        public static float ROTX = 0.0F, ROTY = 0.0F, ROTZ = 0.0F,
                            ROTATIONX = 0.0F, ROTATIONY = 0.0F, ROTATIONZ = 0.0F,    // For Rotation 
                            TRANSLATIONX = 0.0F, TRANSLATIONY = 0.0F, TRANSLATIONZ = 0.0F; // For Translation

        /// <summary>
        /// The perspective and look-at values start at zero, including a zero up vector, until code
        /// assigns them.
        /// </summary>
        public static double PERSPECTIVE_FOV = 0;
        public static double PERSPECTIVE_NEAR = 0;
        public static double PERSPECTIVE_FAR = 0;

        public static double LOOKAT_EYEX = 0;
        public static double LOOKAT_EYEY = 0;
        public static double LOOKAT_EYEZ = 0;
        public static double LOOKAT_CENTREX = 0;
        public static double LOOKAT_CENTREY = 0;
        public static double LOOKAT_CENTREZ = 0;
        public static double LOOKAT_UPX = 0;
        public static double LOOKAT_UPY = 0;
        public static double LOOKAT_UPZ = 0;

        public static double GLMouse_YawAngle = 0;
        public static double GLMouse_PitchAngle = 0;

        /// <summary>
        /// A shared point size; PointCloudPixelSize lists the choices 1 to 5 as strings.
        /// </summary>
        public static float PIXELSIZE = 1;
    }

    class RenvitraUndistValue
    {
        public static readonly double fx = 45; // focal length x
        public static readonly double fy = 45; // focal length y 
        public static readonly double cx = 78; // principal point(optical center) x 
        public static readonly double cy = 30; // principal point(optical center) y
        public static readonly double k1 = 0.059230986798945104;
        public static readonly double k2 = -0.013372466010805550;
        public static readonly double k3 = 0.001600337688729184;
        public static readonly double p1 = 0.010592147490434283;
        public static readonly double p2 = 0.024787573910715618;

        /// <summary>
        /// Static initializers run in textual order, so fx, fy, cx and cy are already set here.
        /// Moving this field above them would fill the matrix with zeros.
        /// </summary>
        public static readonly double[,] CameraMatrix = new double[,]{{fx, 0, cx},
                                                                      {0, fy, cy},
                                                                      {0, 0, 1}};

        /// <summary>
        /// The coefficients are listed as k1, k2, p1, p2, k3 rather than in declaration order, so
        /// k3 sits at index 4.
        /// </summary>
        public static readonly double[] DistortionCoefficients = {k1, k2, p1, p2, k3};
    }
}
