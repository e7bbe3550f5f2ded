/*
 * Drives a WPF window for a serial-connected ranging sensor. It opens the COM port and sends fixed
 * command byte arrays, patching an XOR checksum in wherever a setting changes, and reads replies
 * on a background thread that runs every read on the UI thread. Received bytes go one at a time to
 * a packet parser that alternates between two receive arrays. Each finished packet is routed by
 * its type byte at index 5 to a 2D fan plot, to a 3D colour image or point cloud, or to the
 * version texts. The first packet of each type sizes the shared DATA_INFO buffers, which keep that
 * size until DataControlInit clears the setup flags. A one-second timer shows frame counts and
 * supplies the timestamp used for the optional comma-separated logs.
 */
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Shapes;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using System.Timers;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Input;
using System.Windows.Threading;
using System.ComponentModel;
using System.Windows.Media.Media3D;
using System.Threading;
using System.Runtime.InteropServices;
using System.IO;
using System.Collections.ObjectModel;
using System.IO.Ports;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using SharpGL;
using SharpGL.WPF;
using SharpGL.Enumerations;
using Point = System.Windows.Point;
using Color = System.Windows.Media.Color;
using Pen = System.Windows.Media.Pen;
using PixelFormat = System.Drawing.Imaging.PixelFormat;
using Microsoft.Win32;

namespace _2006_ToFLiDAR
{
    /// <summary>
    /// Interaction logic for MainWindow.xaml
    /// </summary>

    public partial class MainWindow : Window
    {
        // Payload Make
        [DllImport(@"RenvitraParser_Customer2.dll", CallingConvention = CallingConvention.Cdecl)]
        public static extern byte Make_Packet(
            [MarshalAs(UnmanagedType.LPArray, SizeConst = 128)] Byte[] CmdBuff, ref Packet pk, ref Payload pl);
        /// <summary>
        /// Library name used by the second import below; the first import spells the same name as a
        /// literal, so renaming the library means changing both.
        /// </summary>
        private const string ParserDLL = "RenvitraParser_Customer2.dll";

        // Payload Parser
        [DllImport(ParserDLL, CallingConvention = CallingConvention.Cdecl)]
        public static extern byte RenvitraParser(
            [MarshalAs(UnmanagedType.LPArray, SizeConst = 128)] Byte[] CmdBuff,
            byte data);

        /// <summary>
        /// Ticks every 1000 ms once FramePerSec enables it; its Elapsed handler runs on a
        /// thread-pool thread, so any control access from TimeChanged must go through the
        /// Dispatcher.
        /// </summary>
        readonly System.Timers.Timer timer1s = new System.Timers.Timer(1000);

        /// <summary>
        /// Set by PortButtonClick and consumed by PointCloudButton, so the first switch to the
        /// point-cloud view after a connect resets the camera through GLSettingInit;
        /// DataControlInit clears it as well.
        /// </summary>
        private bool ConversionToPC = false;
        /// <summary>
        /// True while the OpenGL point cloud is the active 3D view: Drawing_3D does nothing while
        /// it is set, and SharpGLControlDraw draws only while it is set.
        /// </summary>
        private bool ObjectMode = false;
        /// <summary>
        /// Type codes compared against byte 5 of each parsed packet in Trigger and
        /// BUFFER_SETUP_CHECK.
        /// </summary>
        private const byte HEADER_2D = 0x01;
        private const byte HEADER_3D = 0x08;
        private const byte HEADER_VERSION = 0x10;
        /// <summary>
        /// When false, the GL draw paths emit no points, and only the field-of-view grid and axes
        /// appear; SurfaceButton clears it and boolInit restores it.
        /// </summary>
        private bool PointCloud = true;
        /// <summary>
        /// Port list index that was selected when the drop-down last closed, used to detect that a
        /// different port was picked while one is open.
        /// </summary>
        private int Port_SelectedIndex = -1;
        /// <summary>
        /// Only displayed, rounded up, in the C2R0 text of the 3D view; none of the drawing code
        /// changes it.
        /// </summary>
        private double ActualFoV = 120.0;
        /// <summary>
        /// Screen pixels per millimetre on the 2D fan, equal to BaseRadius divided by the distance
        /// at the outer arc; DisplayPrep sets it, and FlatSurfaceMouseWheel recomputes it after
        /// each zoom step.
        /// </summary>
        private double FSLengthPerMM = 0.0;
        /// <summary>
        /// Pixel origin of the 2D fan: the horizontal centre of FlatSurfaceGrid, EmptySpace above
        /// its bottom edge.
        /// </summary>
        private double FSStartX = 0.0;
        private double FSStartY = 0.0;
        /// <summary>
        /// Number of ring intervals between the origin and the outer arc, computed in DisplayPrep;
        /// it can be fractional.
        /// </summary>
        private double DistanceCount = 0.0;
        /// <summary>
        /// Net count of zoom-in wheel steps on the 2D view, +1 per step in and −1 per step out;
        /// DeviceModelChanged resets it.
        /// </summary>
        private double FSMinDistance = 0.0;
        /// <summary>
        /// Distance in millimetres that the outer arc currently stands for; it starts at
        /// ActualDistance and moves by DISTANCE_DIFFERENCE_2D per wheel step.
        /// </summary>
        private double FSActualDistance = 0.0;
        /// <summary>
        /// Pixel radius of the outer arc, the angle of the side lines above the horizontal in
        /// radians, and the full fan angle in degrees parsed from MaxAngleText.
        /// </summary>
        private double BaseRadius = 0.0;
        private double BaseRadian = 0.0;
        private double BaseAngle = 0.0;
        /// <summary>
        /// Maximum distance in millimetres parsed from MaxDistanceText; it is the unzoomed range of
        /// the 2D view.
        /// </summary>
        private double ActualDistance = 0.0;
        /// <summary>
        /// Frames counted since the last timer tick; TimeChanged shows and then zeroes them, so the
        /// displayed figure is frames per second.
        /// </summary>
        private int FPSFor2D = 0;
        private int FPSFor3D = 0;
        /// <summary>
        /// Toggled by ToUndistort; when true, Drawing_3D samples each output pixel through
        /// undistBuff instead of showing the raw grid.
        /// </summary>
        private bool undistMode = true;
        /// <summary>
        /// 3D distances as unsigned shorts for MappingPointCloud, which reads exactly 160 × 60 =
        /// 9600 entries.
        /// </summary>
        private ushort[] DistanBuffer16 = new ushort[9600];
        /// <summary>
        /// Undistorted distance image rebuilt each frame in Drawing_3D and indexed [row, column];
        /// it is used only for colouring, while logging and the hover readout read the raw
        /// DistBufferFor3D.
        /// </summary>
        private int[,] undistImgBuff = new int[RenvitraValue.ImageHeight, RenvitraValue.ImageWidth];
        /// <summary>
        /// For each output pixel at row-major index x + y·ImageWidth, holds the source x in column
        /// 0 and the source y in column 1 to sample from the raw image; UndistortMapSetUp fills it
        /// once.
        /// </summary>
        private double[,] undistBuff = new double[RenvitraValue.ImageHeight * RenvitraValue.ImageWidth, 2];
        /// <summary>
        /// Lens model set up in the constructor; MappingPointCloud calls its transformPixel to turn
        /// each pixel and its distance into 3D coordinates.
        /// </summary>
        private Distortion pDistortion = new Distortion();
        /// <summary>
        /// Managed packet parser that Trigger feeds one byte at a time; it returns 1 when the
        /// target array holds a complete packet.
        /// </summary>
        private Fendefen.RenvitraParser pParser = new Fendefen.RenvitraParser();

        /// <summary>
        /// Distance labels on the 2D fan: [0] is the origin, [1] the outer arc, and the rest the
        /// inner rings from the outermost inward. The wheel handler edits their text and parses it
        /// back, so this order must be kept.
        /// </summary>
        private ObservableCollection<System.Windows.Controls.TextBlock> DistanceInfo =
            new ObservableCollection<System.Windows.Controls.TextBlock>();
        /// <summary>
        /// Command templates collected by PacketSetUpdate; the send paths in this class write the
        /// RenvitraCommand arrays directly.
        /// </summary>
        private ObservableCollection<byte[]> PacketSet =
            new ObservableCollection<byte[]>();
        /// <summary>
        /// A single SerialPort instance reused for every connection; PortConnection configures and
        /// opens it, and PortClosing closes and disposes it.
        /// </summary>
        private SerialPort Port = new SerialPort();
        /// <summary>
        /// TimerThread only hooks up the timer and then returns; DataReceiverThread loops forever,
        /// which is why WindowClosed ends the process with Environment.Exit.
        /// </summary>
        private Thread TimerThread;
        private Thread DataReceiverThread;

        /// <summary>
        /// Gradient built by ColorList; its stops are read back to fill the colour tables below.
        /// </summary>
        LinearGradientBrush brush = new LinearGradientBrush();
        /// <summary>
        /// brushColors holds one colour per gradient stop. brushColorList holds the stops plus 254
        /// interpolated colours between each adjacent pair and is the depth-colour lookup table.
        /// brushColorListCopied is a copy of that table taken at the start of each draw pass.
        /// </summary>
        private ObservableCollection<System.Drawing.Color> brushColors = new ObservableCollection<System.Drawing.Color>();
        private ObservableCollection<System.Drawing.Color> brushColorList = new ObservableCollection<System.Drawing.Color>();
        private ObservableCollection<System.Drawing.Color> brushColorListCopied = new ObservableCollection<System.Drawing.Color>();
        /// <summary>
        /// Stop sequences for the three schemes: RGB is one blue-yellow-red run, Hue repeats that
        /// run twice so the colours cycle over the range, and Grey goes black-white-black.
        /// </summary>
        private readonly Color[] ColorOneStep = { Colors.Blue, Colors.Yellow, Colors.Red };
        private readonly Color[] ColorTwoSteps = { Colors.Blue, Colors.Yellow, Colors.Red, Colors.Blue, Colors.Yellow, Colors.Red };
        private readonly Color[] GreyScale = { Colors.Black, Colors.White, Colors.Black };
        /// <summary>
        /// Points at one of the three arrays above; set by ColorList.
        /// </summary>
        private Color[] mainColors;

        /// <summary>
        /// Latest mouse position over the 2D canvas, read by Data2DDistanceInfo.
        /// </summary>
        private Point Data2DPoint;
        /// <summary>
        /// Latest mouse position over the 3D image; ImageMouseLastPoint is set equal to it on every
        /// move, and DistanceInfo_3D shows a value only while the two match, so setting
        /// ImageMouseLastPoint to ImageMouseOut hides the readout.
        /// </summary>
        private Point ImageMouseLeftDownPoint;
        private bool PathGridMouseIn = false;
        private Point GLMouseStartPoint;
        private Point GLMouseEndPoint;
        private Point ImageMouseStartPoint;
        private Point ImageMouseLastPoint;
        /// <summary>
        /// Sentinel (−1, −1) meaning the mouse is outside the 3D image.
        /// </summary>
        private Point ImageMouseOut = new Point(-1.0, -1.0);
        /// <summary>
        /// Image column, row and flat index under the mouse, plus the height and left offset of the
        /// hover label and the margins computed from them.
        /// </summary>
        private int info3D_x = 0;
        private int info3D_y = 0;
        private int info3D_index = 0;
        private double info3D_textHeight = 15.0;
        private double info3D_textLeftGap = 10.0;
        private double info3D_marginL, info3D_marginT;

        /// <summary>
        /// Previous drag position; each GLMouseMove applies only the movement since this point and
        /// then advances it.
        /// </summary>
        private Point NewStartPoint;
        /// <summary>
        /// Eye step for one wheel notch, derived from the current yaw and pitch and scaled by
        /// GLMouse_GAP.
        /// </summary>
        private double GLMouse_x;
        private double GLMouse_y;
        private double GLMouse_z;
        /// <summary>
        /// Camera units moved per mouse-wheel notch.
        /// </summary>
        private readonly int GLMouse_GAP = 6000;
        /// <summary>
        /// Pixel deltas of the current drag step and the pan components derived from them in
        /// GLMouseMove.
        /// </summary>
        private double gl_gapX;
        private double gl_gapY;
        private double gl_sideway_x;
        private double gl_sideway_z;
        private double gl_updown_x;
        private double gl_updown_z;
        private double gl_y;
        /// <summary>
        /// Camera yaw and pitch in radians; only the orbit branch of GLMouseMove updates them, and
        /// its pan branch reads them.
        /// </summary>
        private double gl_YawRadian;
        private double gl_PitchRadian;
        /// <summary>
        /// Distance of the eye from the origin, preserved while orbiting.
        /// </summary>
        private double radious;

        /// <summary>
        /// Timestamp text in the form yyyyMMdd-HHmmss, refreshed on each timer tick; it prefixes
        /// every log line and names the log files, and stays null until the first tick.
        /// </summary>
        public string currentTime;
        private string dataSet = string.Empty;
        /// <summary>
        /// Desktop folder, the log root under it, and the full 2D and 3D log file paths;
        /// LogWriteButton sets all of them.
        /// </summary>
        public string desktopPath = string.Empty;
        public string logPath = string.Empty;
        public string timeStamp_2D_Log = string.Empty;
        public string timeStamp_3D_Log = string.Empty;

        /// <summary>
        /// Sequential layout passed by reference to the native Make_Packet: three header bytes, a
        /// 16-bit length, a pointer to the payload, and a checksum byte.
        /// </summary>
        public struct Packet
        {
            public Byte Header1;
            public Byte Header2;
            public Byte Header3;
            public UInt16 Length;
            public IntPtr Payload;
            public Byte Checksum;
        }

        /// <summary>
        /// A payload header byte plus a pointer to unmanaged payload data, also passed by reference
        /// to Make_Packet.
        /// </summary>
        public struct Payload
        {
            public Byte Header;
            public IntPtr Data;
        }

        /// <summary>
        /// DataContext object for the window's bindings; the constructor fills in the two arrow
        /// image file names.
        /// </summary>
        public class xamlValues
        {
            public string arrow_up { get; set; }
            public string arrow_down { get; set; }
        }

        private Packet pk;
        private Payload pl;

        /// <summary>
        /// PortRead is the byte count reported before a read and BufferSize the count actually read
        /// into ByteBuffer; DataReceiver rewrites all three on every pass.
        /// </summary>
        private int PortRead;
        private int BufferSize = 0;
        private byte[] ByteBuffer;

        /// <summary>
        /// Re-entry guards: each drawing method clears its flag on entry and sets it again at the
        /// end, and ToReceive sets both before requesting data. If drawing throws before the end,
        /// the flag stays false and later frames are skipped until ToReceive or a view button sets
        /// it again.
        /// </summary>
        private bool DrawingReady2D = false;
        private bool DrawingReady3D = false;
        /// <summary>
        /// pkLength3D records the 3D value count of the latest frame; Data2DCount is the index of
        /// the last 2D sample (sample count minus one) and is used as the angle divisor.
        /// </summary>
        private int pkLength3D = 0;
        private int Data2DCount = 0;
        /// <summary>
        /// Selects which receive array the parser fills next: 0 for managedArray02 and 1 for
        /// managedArray01. Trigger flips it after each complete packet.
        /// </summary>
        private byte EditableBuff = 0;

        private int roundCnt;
        private int dataState = 0;
        private int dataCnt = 0;
        private byte dataPos;
        private byte buffInUse_2D = 0;
        private byte buffInUse_3D = 0;
        /// <summary>
        /// Set while a completed receive array is being dispatched in Trigger.
        /// </summary>
        private bool buffInUse_00 = false;
        private bool buffInUse_01 = false;
        /// <summary>
        /// Cleared by DataControlInit. The first packet of each type after that sizes the DATA_INFO
        /// buffers in BUFFER_SETUP_CHECK and sets the flag, and the hover readouts and flat 3D
        /// drawing run only once it is set.
        /// </summary>
        private bool buffer_setup_2d = false;
        private bool buffer_setup_3d = false;

        /// <summary>
        /// DebugButtonClicked switches the GL draw paths to 16-bit little-endian decoding of 3D
        /// bytes, and ToReceive clears it. payLoadClicked mirrors the PayLoadChange check box;
        /// angleCustomisationCheck mirrors the AngleCustomisation check box.
        /// </summary>
        private bool DebugButtonClicked = false;
        private bool payLoadClicked = false;
        private bool angleCustomisationCheck = false;
        /// <summary>
        /// Static and read as MainWindow.TimeToWriteLog; while true, each drawn 2D and 3D frame is
        /// appended to its log file.
        /// </summary>
        public static bool TimeToWriteLog = false;
        /// <summary>
        /// Running XOR value used by ChecksumCalc.
        /// </summary>
        private byte csResult = 0;

        #region THREADING
        /// <summary>
        /// The constructor needs InitializeComponent first because every later step touches named
        /// controls. The receiver thread starts before the lens tables are built; it reads only
        /// after a port is open, and opening one needs a user click.
        /// </summary>
        public MainWindow()
        {
            InitializeComponent();
            xamlValues xV = new xamlValues();
            xV.arrow_up = "004-arrow.png";
            xV.arrow_down = "003-arrow.png";
            this.DataContext = xV;
            // Places the logo image and its grey watermark copies.
            FendefenBIMain(RenvitraValue.FendefenBISource2);
            FendefenBIWatermark(RenvitraValue.FendefenBISource);
            Initialization();
            // The port is closed at start-up, so this hides the 2D and 3D views and resets the
            // panels.
            PortStatusCheck();
            InvalidColorList();
            // FramePerSec only wires up and enables timer1s and then returns, so this thread ends
            // at once while the timer keeps running.
            TimerThread = new Thread(new ThreadStart(FramePerSec));
            TimerThread.Start();
            // Endless polling loop; see DataReceiver.
            DataReceiverThread = new Thread(new ThreadStart(DataReceiver));
            DataReceiverThread.Start();

            // Lens setup for MappingPointCloud; UndistortMapSetUp builds the separate table used
            // by the flat 3D image.
            pDistortion.initLensDistortionTable();
            pDistortion.initLensTransform(0.02, RenvitraValue.ImageWidth, RenvitraValue.ImageHeight, 0, 0, 0);
            UndistortMapSetUp();
        }

        /// <summary>
        /// Fills undistBuff with the raw-image position to sample for every pixel of the output
        /// image. Pixel coordinates are normalised by the principal point (cx, cy) and the focal
        /// lengths (fx, fy), scaled by the radial factor 1 + k1·r² + k2·r⁴, and mapped back to
        /// pixels. At the principal point r is 0, so that pixel maps to itself; farther out, the
        /// offset grows or shrinks by the factor.
        /// </summary>
        private void UndistortMapSetUp()
        {
            double xu, yu;
            double x, y, xd, yd;
            double r_u2, r_u4;
            double radial_term;

            // x and y are doubles so the arithmetic stays in floating point; they are cast to int
            // only for the table index.
            for (x = 0; x < RenvitraValue.ImageWidth; x++)
            {
                for (y = 0; y < RenvitraValue.ImageHeight; y++)
                {
                    xd = (x - RenvitraUndistValue.cx) / RenvitraUndistValue.fx;
                    yd = (y - RenvitraUndistValue.cy) / RenvitraUndistValue.fy;

                    r_u2 = xd * xd + yd * yd;
                    r_u4 = r_u2 * r_u2;

                    radial_term = 1.0 + RenvitraUndistValue.k1 * r_u2 + RenvitraUndistValue.k2 * r_u4;

                    xu = radial_term * xd;
                    yu = radial_term * yd;

                    double newX = xu * RenvitraUndistValue.fx + RenvitraUndistValue.cx;
                    double newY = yu * RenvitraUndistValue.fy + RenvitraUndistValue.cy;

                    // The index x + y·ImageWidth matches the row-major order Drawing_3D uses; the
                    // coordinates are stored unrounded and rounded only when sampled.
                    undistBuff[(int)x + ((int)y) * RenvitraValue.ImageWidth, 0] = newX;
                    undistBuff[(int)x + ((int)y) * RenvitraValue.ImageWidth, 1] = newY;
                }
            }
        }

        // INITIALIZATION
        private void Initialization()
        {
            // Resets the combo boxes (display mode back to none), the integration controls, the
            // command list, the control flags and the camera. It runs at start-up, after every
            // connect attempt, and each time PortStatusCheck finds the port closed.
            ComboBoxSetUp();
            IntegrationValueSetUp();
            PacketSetUpdate();
            boolInit();
            GLSettingInit();
            // Keeps the point-cloud host hidden until PointCloudButton shows it.
            Image3DCanvas2.Visibility = Visibility.Hidden;
            AngleStepItems.Text = $"{0} ˚";
        }

        /// <summary>
        /// Builds the legend for the special distance codes from INVALID_COLORS, stacking one
        /// 100×20 box per entry upward from the bottom of InvalidColorCanvas. Entry 0 is purple and
        /// entry 1 light blue, the same colours Drawing_2D uses for SATURATION_VALUE_2D and
        /// ADC_OVERFLOW_2D; entry 2 only gets white text.
        /// </summary>
        private void InvalidColorList()
        {
            InvalidColorCanvas.Children.Clear();
            double marginL = 0;
            double marginB = 3;

            for (int i = 0; i < RenvitraValue.INVALID_COLORS.Length; i++)
            {
                var t = new System.Windows.Controls.TextBlock();
                t.Width = 100;
                t.Height = 20;
                t.TextAlignment = TextAlignment.Center;
                t.HorizontalAlignment = HorizontalAlignment.Center;
                t.VerticalAlignment = VerticalAlignment.Center;
                t.Text = RenvitraValue.INVALID_COLORS[i];

                switch (i)
                {
                    case 0:
                        t.Background = new SolidColorBrush(Colors.Purple);
                        break;
                    case 1:
                        t.Background = new SolidColorBrush(Colors.LightBlue);
                        break;
                    case 2:
                        t.Foreground = new SolidColorBrush(Colors.White);
                        break;
                }
                // The bottom offset grows by the box height plus the gap, so the entries sit at 0,
                // 23 and 46 pixels.
                var MarginB = t.Height * i + marginB * i;

                Canvas.SetLeft(t, marginL);
                Canvas.SetBottom(t, MarginB);
                InvalidColorCanvas.Children.Add(t);
            }
        }

        /// <summary>
        /// Adds the point-cloud and flat-image defaults on top of the stream flags reset by
        /// DataControlInit.
        /// </summary>
        private void boolInit()    // 데이터 제어 Boolean 초기화
        {
            DataControlInit();
            PointCloud = true;
            ObjectMode = false;
        }

        /// <summary>
        /// Clears the flags that must be reset whenever streaming starts or stops: clearing the
        /// buffer setup flags makes BUFFER_SETUP_CHECK re-size from the next packets, and logging
        /// is switched off.
        /// </summary>
        private void DataControlInit()
        {
            ConversionToPC = false;
            buffer_setup_2d = false;
            buffer_setup_3d = false;
            TimeToWriteLog = false;
        }

        /// <summary>
        /// Binds every combo box to its list; display mode and possible baud rate start unselected
        /// (−1), so the buttons that need them ask for a choice first.
        /// </summary>
        private void ComboBoxSetUp()
        {
            BaudRateItems.ItemsSource = RenvitraValue.BaudRates;
            DeviceModelItems.ItemsSource = RenvitraValue.DeviceModels;
            DeviceModelItems.SelectedIndex = 0;
            DisplayModeItems.ItemsSource = RenvitraValue.DisplayModes;
            DisplayModeItems.SelectedIndex = -1;
            ColorSchemeItems.ItemsSource = RenvitraValue.ColorSchemes;
            ColorSchemeItems.SelectedIndex = 0;
            PossibleBaudRateItems.ItemsSource = RenvitraValue.PossibleBaudRates;
            PossibleBaudRateItems.SelectedIndex = -1;
            PointCloudPixelSizes.ItemsSource = RenvitraValue.PointCloudPixelSize;
            PointCloudPixelSizes.SelectedIndex = 0;
            FilterSettingItems.ItemsSource = RenvitraValue.PossibleFilters;
        }

        /// <summary>
        /// Shows or hides all data views together. On show it refreshes the colour-scale labels and
        /// sets ImageMouseLastPoint to the off-image sentinel, so no stale hover value appears.
        /// </summary>
        protected void visibilities(bool status)
        {
            if (status)
            {
                PathGrid.Visibility = Visibility.Visible;
                FlatSurfaceCanvas1.Visibility = Visibility.Visible;
                unitText.Visibility = Visibility.Visible;
                DistanceColors.Visibility = Visibility.Visible;
                testDegree.Visibility = Visibility.Visible;
                InvalidColorCanvas.Visibility = Visibility.Visible;
                DistanceColorInfo();
                Image3DCanvas.Visibility = Visibility.Visible;
                ImageMouseLastPoint = new Point(-1.0, -1.0);
            }
            else
            {
                PathGrid.Visibility = Visibility.Hidden;
                FlatSurfaceCanvas1.Visibility = Visibility.Hidden;
                unitText.Visibility = Visibility.Hidden;
                DistanceColors.Visibility = Visibility.Hidden;
                testDegree.Visibility = Visibility.Hidden;
                Image3DCanvas.Visibility = Visibility.Hidden;
                InvalidColorCanvas.Visibility = Visibility.Hidden;
            }
        }

        /// <summary>
        /// Rebuilds the list in the fixed order noted on each line, so the index positions stay the
        /// same across calls.
        /// </summary>
        private void PacketSetUpdate()
        {
            PacketSet.Clear();
            PacketSet.Add(RenvitraCommand.DeviceInfo);       // [0] DeviceInfo
            PacketSet.Add(RenvitraCommand.DualMode);         // [1] Mode: Dual
            PacketSet.Add(RenvitraCommand.SendData2D);       // [2] Mode: 2D
            PacketSet.Add(RenvitraCommand.SendData3D);       // [3] Mode: 3D
            PacketSet.Add(RenvitraCommand.StopData);         // [4] Stop
            PacketSet.Add(RenvitraCommand.IntegrationTime);  // [5] Integration Time
        }
        #endregion

        #region COMPORT
        /// <summary>
        /// Works as a toggle: an open port is closed; otherwise the port is set to 8 data bits, no
        /// parity, one stop bit and no handshake at the chosen baud rate, then opened. Any failure
        /// is traced and optionally logged, and the finally block resets the panels in every case.
        /// </summary>
        private void PortConnection()
        {
            try
            {
                if (Port.IsOpen)
                {
                    PortClosing();
                }
                else
                {
                    Port.PortName = PortItems.SelectedItem.ToString();
                    // ValueFiltering is applied to the displayed baud-rate text before it is
                    // converted to a number.
                    Port.BaudRate = Convert.ToInt32(RenvitraConversion.ValueFiltering(BaudRateItems.SelectedItem.ToString()));
                    Port.Parity = Parity.None;
                    Port.DataBits = 8;
                    Port.StopBits = StopBits.One;
                    Port.Handshake = Handshake.None;
                    // DTR and RTS are raised with the port even though handshaking is off.
                    Port.DtrEnable = true;
                    Port.RtsEnable = true;
                    Port.Open();

                    // Discards bytes left over from before, so the parser starts on fresh data.
                    Port.DiscardInBuffer();
                    Port.DiscardOutBuffer();
                }
            }
            catch (Exception e)
            {
                PortStatusCheck();
                Trace.WriteLine("Error (PortConnection) ==> " + e.Message + "\n" + e.StackTrace);
                if (RenvitraValue.saveErrorCode)
                {
                    ErrorLogging(e);
                    ReadError();
                }
            }
            finally
            {
                Initialization();
            }
        }

        /// <summary>
        /// Re-lists the system's COM port names each time the drop-down opens and clears the
        /// selection, so the user must pick again.
        /// </summary>
        private void PortDropDownOpened(object sender, EventArgs e)
        {
            PortItems.Items.Clear();
            foreach (string COM in SerialPort.GetPortNames())
            {
                PortItems.Items.Add(COM);
            }
            PortItems.SelectedIndex = -1;
        }

        /// <summary>
        /// If the selection changed, or was left empty, while a port is open, that port is stopped
        /// and closed. The chosen index is remembered and the status refreshed even if closing
        /// throws.
        /// </summary>
        private void PortDropDownClosed(object sender, EventArgs e)
        {
            try
            {
                if (Port.IsOpen)
                {
                    // SelectedIndex is −1 after PortDropDownOpened clears it, so closing the list
                    // without picking also closes the port.
                    if (!PortItems.SelectedIndex.Equals(Port_SelectedIndex) || PortItems.SelectedIndex < 0)
                    {
                        PortClosing();
                    }
                }
            }
            finally
            {
                Port_SelectedIndex = PortItems.SelectedIndex;
                PortStatusCheck();
            }
        }

        /// <summary>
        /// Runs its body on the UI thread itself, so the timer thread can call it. With the port
        /// open it moves the toggle right, shows the connected status and rebuilds the 2D fan; with
        /// it closed it clears the fan and labels, resets the panels, and empties the version
        /// texts.
        /// </summary>
        private void PortStatusCheck()
        {
            Dispatcher.Invoke(new Action(() =>
            {
                if (Port.IsOpen)
                {
                    PortButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Right;
                    PortButton.Background = System.Windows.Media.Brushes.SteelBlue;
                    PortStatus.Text = RenvitraValue.PortStatusType[1];
                    DisplayPrep();
                    visibilities(true);
                }
                else
                {
                    PortButton.HorizontalAlignment = System.Windows.HorizontalAlignment.Left;
                    PortButton.Background = System.Windows.Media.Brushes.DarkGray;
                    PortStatus.Text = RenvitraValue.PortStatusType[0];
                    FlatSurfaceCanvas.Children.Clear();
                    DistanceInfo.Clear();
                    Initialization();
                    visibilities(false);

                    DeviceInfo_Firmware.Text = string.Empty;
                    DeviceInfo_Hardware.Text = string.Empty;
                }
            }));
        }

        /// <summary>
        /// Toggles the connection, and if the port ends up open, asks the device for its info. The
        /// reply arrives as a HEADER_VERSION packet that Trigger writes into the firmware and
        /// hardware texts. ConversionToPC is set either way, so the next switch to the point-cloud
        /// view resets the camera.
        /// </summary>
        private void PortButtonClick(object sender, RoutedEventArgs e)
        {
            if (PortItems.SelectedIndex < 0)
            {
                System.Windows.MessageBox.Show("Please select a serial port.");
            }
            else
            {
                PortConnection();
                PortStatusCheck();
                ConversionToPC = true;
                if (Port.IsOpen)
                {
                    PacketSend(RenvitraCommand.DeviceInfo);
                }
            }
        }
        #endregion

        #region DATA_DISPLAY
        /// <summary>
        /// Sets the fan angle and maximum distance texts that DisplayPrep later parses, and enables
        /// the filter and edge-filter controls only for the second model string. With no selection
        /// it writes zeros and returns. FSMinDistance is reset only when a model is selected, and
        /// the finally block redraws through PortStatusCheck in both cases.
        /// </summary>
        private void DeviceModelChanged(object sender, SelectionChangedEventArgs e)
        {
            try
            {
                if (DeviceModelItems.SelectedIndex < 0)
                {
                    MaxAngleText.Text = $"{0} ˚";
                    MaxDistanceText.Text = $"{0} ㎜";
                    return;
                }
                else
                {
                    string selectedDeviceModel = DeviceModelItems.SelectedItem as string;
                    if (selectedDeviceModel != null)
                    {
                        switch (selectedDeviceModel)
                        {
                            case "RenvitraLiDAR D1":
                                MaxAngleText.Text = $"{120} ˚";
                                MaxDistanceText.Text = $"{15000} ㎜";
                                FilterSettingItems.IsEnabled = false;
                                FilterSettingBtn.IsEnabled = false;
                                EdgeFilterValue.IsEnabled = false;
                                EdgeFilterSettingBtn.IsEnabled = false;
                                break;
                            case "RenvitraLiDAR D2":
                                MaxAngleText.Text = $"{120} ˚";
                                MaxDistanceText.Text = $"{15000} ㎜";
                                FilterSettingItems.IsEnabled = true;
                                FilterSettingBtn.IsEnabled = true;
                                EdgeFilterValue.IsEnabled = true;
                                EdgeFilterSettingBtn.IsEnabled = true;
                                break;
                        }
                    }
                }
                FSMinDistance = 0;
            }
            finally
            {
                PortStatusCheck();
            }
        }

        /// <summary>
        /// Any change of display mode just refreshes the port-dependent views.
        /// </summary>
        private void DisplayModeChanged(object sender, RoutedEventArgs e)
        {
            PortStatusCheck();
        }

        /// <summary>
        /// Rebuilds the 2D fan. It reads the fan angle and range from the on-screen texts, sizes
        /// the outer radius to fit FlatSurfaceGrid, places the side lines, centre line and outer
        /// arc, then adds dotted inner arcs with distance labels. FlatSurfaceCanvas and
        /// DistanceInfo are cleared first, so calling it again replaces the drawing instead of
        /// adding to it.
        /// </summary>
        private void DisplayPrep()
        {
            FlatSurfaceCanvas.Children.Clear();
            DistanceInfo.Clear();
            BaseAngle = Double.Parse(RenvitraConversion.ValueFiltering(MaxAngleText.Text));
            ActualDistance = Double.Parse(RenvitraConversion.ValueFiltering(MaxDistanceText.Text));
            FSActualDistance = ActualDistance;

            try
            {
                // BaseRadian is the angle of each side line above the horizontal: a right angle
                // minus half the fan, so with RightAngle at 90 and a 120° fan it is 30°.
                BaseRadian = DegreeToRadian(RenvitraValue.RightAngle - (BaseAngle / 2));
                // Radius chosen so the side lines reach the grid's left and right margins
                // (horizontal reach = R·cos), then capped so the top of the arc stays inside the
                // grid height.
                BaseRadius = (FlatSurfaceGrid.ActualWidth / 2 - RenvitraValue.EmptySpace) / Math.Cos(BaseRadian);
                if (BaseRadius > FlatSurfaceGrid.ActualHeight - RenvitraValue.EmptySpace * 2)
                {
                    BaseRadius = FlatSurfaceGrid.ActualHeight - RenvitraValue.EmptySpace * 2;
                }
                
                // x is the vertical rise and y the horizontal reach of a side line's end; the
                // points below use them that way.
                var x = Math.Sin(BaseRadian) * BaseRadius;
                var y = Math.Cos(BaseRadian) * BaseRadius;

                FSStartX = FlatSurfaceGrid.ActualWidth / 2;
                FSStartY = FlatSurfaceGrid.ActualHeight - RenvitraValue.EmptySpace;
                // Pixels of outer-arc radius per millimetre of range.
                FSLengthPerMM = BaseRadius / FSActualDistance;

                MidLinePoint.Point = new Point(FSStartX, FSStartY);
                LeftLineStartPoint.StartPoint = new Point(MidLinePoint.Point.X - y, MidLinePoint.Point.Y - x);
                RightLinePoint.Point = new Point(MidLinePoint.Point.X + y, LeftLineStartPoint.StartPoint.Y);
                LineCheckStartPoint.StartPoint = new Point(MidLinePoint.Point.X, MidLinePoint.Point.Y);
                LineCheckPoint.Point = new Point(MidLinePoint.Point.X, MidLinePoint.Point.Y - BaseRadius);
                // The outer arc runs from the left line end to the right line end with the side
                // lines' length as radius, so it meets both lines.
                ArcInfo.Size = new System.Windows.Size(BaseRadius, BaseRadius);
                ArcInfo.Point = new Point(RightLinePoint.Point.X, RightLinePoint.Point.Y);
                ArcStartPoint.StartPoint = new Point(LeftLineStartPoint.StartPoint.X, LeftLineStartPoint.StartPoint.Y);

            }
            finally
            {
                // Label [0] sits at the origin showing 0 and label [1] at the right end of the
                // outer arc showing the full range; the ring labels follow them.
                DistanceInfo.Add(Distances(MidLinePoint.Point.X, MidLinePoint.Point.Y, 0));
                DistanceInfo.Add(Distances(RightLinePoint.Point.X, RightLinePoint.Point.Y, FSActualDistance));
                // Ring spacing: tempMaxDist is the range in divisor units per block of
                // DISTANCE_MAX_VALUE_2D. When it is a whole number, valueDiff equals
                // DISTANCE_DIVISOR_2D exactly; a fractional remainder widens the step. If the
                // divisor were 1000 and a range of 15000 fit in one block, tempMaxDist would be
                // 15, valueDiff 1000, and DistanceCount 15.
                double tempMaxDist = ActualDistance / (Math.Ceiling(ActualDistance / RenvitraValue.DISTANCE_MAX_VALUE_2D) * (RenvitraValue.DISTANCE_DIVISOR_2D));
                double valueDiff = (Math.Ceiling(tempMaxDist) - tempMaxDist + 1) * RenvitraValue.DISTANCE_DIVISOR_2D;
                DistanceCount = ActualDistance / valueDiff;
                // Parses the thousands-separated outer label back; Double.Parse accepts group
                // separators by default.
                double d = Double.Parse(DistanceInfo[1].Text);

                // Draws rings from the outermost inward; ring i has radius
                // BaseRadius·i/DistanceCount and a label one valueDiff below the previous one. In
                // the example, 14 rings are drawn, labelled 14000 down to 1000.
                for (int i = (int)(DistanceCount) - 1; i > 0; i--)
                {
                    double RadiusTemp = BaseRadius * (i / DistanceCount);
                    // Both ring ends lie at the side lines' angle; cos(−a) equals cos(a) and
                    // sin(−a) equals −sin(a), so y1 sits above the origin by the ring's vertical
                    // rise.
                    double x1 = MidLinePoint.Point.X - Math.Cos(BaseRadian * (-1)) * RadiusTemp;
                    double y1 = MidLinePoint.Point.Y + Math.Sin(BaseRadian * (-1)) * RadiusTemp;
                    double x2 = MidLinePoint.Point.X + Math.Cos(BaseRadian) * RadiusTemp;
                    double y2 = y1;
                    d -= valueDiff;

                    FlatSurfaceCanvas.Children.Add(DrawingArc(RadiusTemp, x1, y1, x2, y2));
                    DistanceInfo.Add(Distances((x2), (y2), (d)));
                }

                // DrawingArc gives the arcs ZIndex 2, which places them above these labels
                // whatever the insertion order.
                for (int i = 0; i < DistanceInfo.Count; i++)
                {
                    FlatSurfaceCanvas.Children.Add(DistanceInfo[i]);
                }
            }
        }

        private void PathGridMouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            PathGridMouseIn = true;
        }

        /// <summary>
        /// Every move recomputes the readout for the sample under the cursor.
        /// </summary>
        private void PathGridMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            Data2DPoint = e.GetPosition(FlatSurfaceCanvas);
            Data2DDistanceInfo();
        }

        /// <summary>
        /// Leaving the plot collapses the pointer line and clears the readout.
        /// </summary>
        private void PathGridMouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            PathGridMouseIn = false;
            Data2DDistanceInit();
        }

        /// <summary>
        /// Finds the 2D sample in the direction of the mouse from the fan origin. The angle is
        /// measured from the left horizontal through acos of the horizontal offset over the
        /// distance, and gap is the unused angle on each side of the fan. Taking HalfAngle as 180,
        /// a 120° fan gives a gap of 30; with Data2DCount at 240, a cursor straight above the
        /// origin (90°) gives index (90 − 30)·2 = 120, the middle sample.
        /// </summary>
        private void Data2DDistanceInfo()
        {
            if (PathGridMouseIn && buffer_setup_2d)
            {
                double distanceBetweenMidAndMouse = Math.Sqrt(Math.Pow(MidLinePoint.Point.X - Data2DPoint.X, 2) + Math.Pow(MidLinePoint.Point.Y - Data2DPoint.Y, 2));
                // The radian form of the same angle places the pointer line on the outer arc
                // below.
                double angleToMouseInRadian = Math.Acos((MidLinePoint.Point.X - Data2DPoint.X) / distanceBetweenMidAndMouse);

                double angleToMouse = Math.Acos((MidLinePoint.Point.X - Data2DPoint.X) / distanceBetweenMidAndMouse) * (RenvitraValue.HalfAngle / Math.PI);
                double gap = ((RenvitraValue.HalfAngle - BaseAngle) / 2);

                int index = (int)Math.Floor((angleToMouse - gap) * (Data2DCount / BaseAngle));

                // Indices past the buffer clear the readout; negative indices pass this test but
                // fail the angle window inside.
                if (DATA_INFO.DistBufferFor2D.Length > index)
                {
                    // Only inside the fan's opening; elsewhere the previous readout is left
                    // unchanged.
                    if (angleToMouse > ((RenvitraValue.HalfAngle - BaseAngle) / 2) && angleToMouse < (BaseAngle + ((RenvitraValue.HalfAngle - BaseAngle) / 2)))
                    {
                        // End of the pointer line on the outer arc in the cursor's direction; the
                        // negated radius flips cos and sin, so small angles point left and the
                        // point lies above the origin.
                        var newX = Math.Cos(angleToMouseInRadian) * (BaseRadius * (-1));
                        var newY = Math.Sin(angleToMouseInRadian) * (BaseRadius * (-1));
                        newX = newX + MidLinePoint.Point.X;
                        newY = newY + MidLinePoint.Point.Y;

                        DebugLineStartPoint.StartPoint = new Point(FSStartX, FSStartY);
                        DebugLinePoint.Point = new Point(newX, newY);

                        Data2DDistanceValue.Text = $"{DATA_INFO.DistBufferFor2D[index]} mm";
                        // Shows the cursor's angle inside the fan, counted from the left edge,
                        // against the full fan angle.
                        Data2DDistance_Debug.Text = $"Target Angle\n{(angleToMouse - ((RenvitraValue.HalfAngle - BaseAngle) / 2)).ToString("0.##")}/{BaseAngle}";
                    }
                }
                else
                {
                    Data2DDistanceInit();
                }
            }
        }
        
        /// <summary>
        /// Collapses the pointer line to the origin and empties both texts.
        /// </summary>
        private void Data2DDistanceInit()
        {
            DebugLineStartPoint.StartPoint = new Point(FSStartX, FSStartY);
            DebugLinePoint.Point = new Point(FSStartX, FSStartY);
            Data2DDistanceValue.Text = "";
            Data2DDistance_Debug.Text = "";
        }

        /// <summary>
        /// Sizes both 3D image hosts to the grid's width at the sensor's aspect ratio: with an
        /// ImageWidth of 160 and an ImageHeight of 60, a 480-wide grid gives a height of 180.
        /// </summary>
        private void FlatSurfaceLoaded(object sender, EventArgs e)
        {
            Image3DCanvas2.Width = FlatSurfaceGrid.ActualWidth;
            Image3DCanvas2.Height = (FlatSurfaceGrid.ActualWidth / RenvitraValue.ImageWidth) * RenvitraValue.ImageHeight;
            Image3DCanvas.Width = Image3DCanvas2.Width;
            Image3DCanvas.Height = Image3DCanvas2.Height;
        }

        /// <summary>
        /// Zooms the 2D fan by relabelling the rings rather than moving them. A wheel-up step
        /// lowers label i by DISTANCE_DIFFERENCE_2D times (Count − i), so the outer label moves
        /// most and the innermost least, and every ring interval shrinks by one step. Wheel-down
        /// does the reverse. FSActualDistance moves by one step either way, and the finally block
        /// rescales FSLengthPerMM from the new outer label.
        /// </summary>
        private void FlatSurfaceMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            if (DistanceInfo.Count > 0)
            {
                try
                {
                    if (e.Delta > 0)
                    {
                        // Zooming in is allowed only while the innermost label would stay above
                        // zero after one more step.
                        int tmpDistance = (int)(Double.Parse(DistanceInfo[DistanceInfo.Count - 1].Text) - RenvitraValue.DISTANCE_DIFFERENCE_2D);
                        if (FSMinDistance >= 0 && FSActualDistance > 0 && tmpDistance > 0)
                        {
                            FSActualDistance -= RenvitraValue.DISTANCE_DIFFERENCE_2D;
                            FSMinDistance += 1.0;
                            for (int i = 1; i < DistanceInfo.Count; i++)
                            {
                                DistanceInfo[i].Text = $"{Double.Parse(DistanceInfo[i].Text) - RenvitraValue.DISTANCE_DIFFERENCE_2D * (DistanceInfo.Count - i):#,0}";
                            }
                        }
                    }
                    else if (e.Delta < 0)
                    {
                        // Zooming out is allowed while the step counter exceeds
                        // DISTANCE_DIFFERENCE_2D or the outer label is still below the full range.
                        if (FSMinDistance > RenvitraValue.DISTANCE_DIFFERENCE_2D || ((int)Double.Parse(DistanceInfo[1].Text) < ActualDistance))
                        {
                            FSActualDistance += RenvitraValue.DISTANCE_DIFFERENCE_2D;
                            FSMinDistance -= 1.0;
                            for (int i = 1; i < DistanceInfo.Count; i++)
                            {
                                DistanceInfo[i].Text = $"{Double.Parse(DistanceInfo[i].Text) + RenvitraValue.DISTANCE_DIFFERENCE_2D * (DistanceInfo.Count - i):#,0}";
                            }
                        }
                    }
                }
                finally
                {
                    // Runs even if parsing above throws; with a BaseRadius of 300 and an outer
                    // label of 12,000, points are plotted at 0.025 pixels per millimetre.
                    FSLengthPerMM = BaseRadius / Double.Parse(DistanceInfo[1].Text);
                }
            }
        }

        /// <summary>
        /// Builds the colour lookup for the chosen scheme. The stops are spread evenly across the
        /// gradient (offsets 0, 0.5 and 1 for three colours). brushColorList then gets each stop
        /// followed by 254 colours stepping toward the next stop, giving 255·(n−1)+1 entries: 511
        /// for RGB and Grey, 1276 for Hue. An unknown scheme name leaves mainColors as it was.
        /// </summary>
        protected void ColorList(string ColorMode)
        {
            brush.GradientStops.Clear();
            brushColors.Clear();
            brushColorList.Clear();

            switch (ColorMode)
            {
                case "Hue":
                    mainColors = ColorTwoSteps;
                    break;
                case "RGB":
                    mainColors = ColorOneStep;
                    break;
                case "Grey":
                    mainColors = GreyScale;
                    break;
            }

            float mainColorArrayLength = mainColors.Length;
            float interval = 1.0f / (mainColorArrayLength - 1);

            for (int i = 0; i < mainColorArrayLength; i++)
            {
                brush.GradientStops.Add(new GradientStop(mainColors[i], interval * i));
            }

            brush.StartPoint = new Point(0, 0.5);
            brush.EndPoint = new Point(1, 0.5);
            TempRect.Fill = brush;   // DO NOT DELETE: To add the colours into the colour list, the brush must be designed.
            brush.SpreadMethod = GradientSpreadMethod.Pad;
            for (int i = 0; i < brush.GradientStops.Count; i++)
            {
                System.Drawing.Color temp = System.Drawing.Color.FromArgb(brush.GradientStops[i].Color.R, brush.GradientStops[i].Color.G, brush.GradientStops[i].Color.B);
                brushColors.Add(temp);
            }
            for (int i = 0; i < brush.GradientStops.Count; i++)
            {
                for (int j = 0; j < 2; j++)
                {
                    if (j == 0)
                    {
                        System.Drawing.Color temp = System.Drawing.Color.FromArgb(brush.GradientStops[i].Color.R, brush.GradientStops[i].Color.G, brush.GradientStops[i].Color.B);
                        brushColorList.Add(temp);
                    }
                    else if(i < brush.GradientStops.Count - 1)
                    {
                        // The per-step change is the channel difference integer-divided by 254, so
                        // a full 255 swing gives ±1 and no change gives 0. Blue (0,0,255) to
                        // Yellow (255,255,0) gives −1, −1, +1; subtracting that 254 times reaches
                        // (254,254,1) just before the Yellow stop.
                        int Rmargin = (brush.GradientStops[i].Color.R - brush.GradientStops[i + 1].Color.R) / 254;
                        int Gmargin = (brush.GradientStops[i].Color.G - brush.GradientStops[i + 1].Color.G) / 254;
                        int Bmargin = (brush.GradientStops[i].Color.B - brush.GradientStops[i + 1].Color.B) / 254;

                        for(int k = 0; k < 254; k++)
                        {
                            System.Drawing.Color temp = System.Drawing.Color.FromArgb(brushColorList[brushColorList.Count - 1].R - Rmargin, brushColorList[brushColorList.Count - 1].G - Gmargin, brushColorList[brushColorList.Count - 1].B - Bmargin);
                            brushColorList.Add(temp);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Rebuilds the lookup whenever the scheme changes; the next draw pass copies the new
        /// table.
        /// </summary>
        private void ColorSchemeChanged(object sender, RoutedEventArgs e)
        {
            ColorList(ColorSchemeItems.SelectedItem.ToString());
        }

        /// <summary>
        /// Tells the device to switch baud rate: a per-rate code goes into byte 6 of SetBaudRate,
        /// then the checksum is refreshed and the command sent. A rate not listed in the switch
        /// leaves byte 6 as it was last set. This method does not change the local Port's BaudRate.
        /// </summary>
        private void PossibleBaudRateButton(object sender, RoutedEventArgs e)
        {
            if(Port.IsOpen && PossibleBaudRateItems.SelectedIndex > -1)
            {
                var PossibleBaudRate = Convert.ToInt32(RenvitraConversion.ValueFiltering($"{PossibleBaudRateItems.SelectedItem}"));
                switch (PossibleBaudRate)
                {
                    case 57600:
                        RenvitraCommand.SetBaudRate[6] = 0x39;       // 57
                        break;
                    case 115200:
                        RenvitraCommand.SetBaudRate[6] = 0xAA;       // 170
                        break;
                    case 250000:
                        RenvitraCommand.SetBaudRate[6] = 0x77;       // 119
                        break;
                    case 3000000:
                        RenvitraCommand.SetBaudRate[6] = 0x55;       // 85
                        break;
                }
                ChecksumCalc(RenvitraCommand.SetBaudRate);
                PacketSend(RenvitraCommand.SetBaudRate);
            }
        }

        /// <summary>
        /// Sends the filter choice as byte 6 of SetFilter: 0x01 for the second list entry, 0x02 for
        /// the third, and 0x00 otherwise. Only display-mode index 0 is turned away; with no mode
        /// chosen (−1) the command is still sent when a filter is selected.
        /// </summary>
        private void FilterSettingButton(object sender, RoutedEventArgs e)
        {
            try
            {
                if (DisplayModeItems.SelectedIndex == 0)
                {
                    System.Windows.MessageBox.Show("It is only eligible to control a Filter Setting in either 3D or Dual mode.");
                }
                else
                {
                    byte filter = 0x00;

                    if ((string)FilterSettingItems.SelectedItem == RenvitraValue.PossibleFilters[1])
                    {
                        filter = 0x01;
                    }
                    else if ((string)FilterSettingItems.SelectedItem == RenvitraValue.PossibleFilters[2])
                    {
                        filter = 0x02;
                    }

                    // Nothing is sent unless a filter is selected.
                    if (FilterSettingItems.SelectedIndex > -1)
                    {
                        RenvitraCommand.SetFilter[6] = filter;
                        ChecksumCalc(RenvitraCommand.SetFilter);
                        PacketSend(RenvitraCommand.SetFilter);
                    }
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error (FilterSettingButton) ==> " + ex.Message);
                if (RenvitraValue.saveErrorCode)
                {
                    ErrorLogging(ex);
                    ReadError();
                }
            }
        }

        /// <summary>
        /// An empty box becomes 0; any other text is replaced by NumCharFiltering's result.
        /// </summary>
        private void EdgeFilterChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                if (String.IsNullOrEmpty(EdgeFilterValue.Text))
                {
                    EdgeFilterValue.Text = $"{0}";
                }
                else
                {
                    EdgeFilterValue.Text = RenvitraConversion.NumCharFiltering(EdgeFilterValue.Text);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error (EdgeFilterChanged) ==> " + ex.Message);
                if (RenvitraValue.saveErrorCode)
                {
                    ErrorLogging(ex);
                    ReadError();
                }
            }
        }

        /// <summary>
        /// Splits the value into little-endian bytes at positions 6 and 7 of SetEdgeFilter, so 300
        /// (0x012C) becomes 0x2C then 0x01; the masks drop anything above bit 15.
        /// </summary>
        private void EdgeFilterSettingButton(object sender, RoutedEventArgs e)
        {
            try
            {
                if (DisplayModeItems.SelectedIndex == 0)
                {
                    System.Windows.MessageBox.Show("It is only eligible to control a pulse duration in either 3D or Dual mode.");
                }
                else
                {
                    int dd = Convert.ToInt32(RenvitraConversion.NumCharFiltering(EdgeFilterValue.Text));
                    byte n1 = (byte)(dd & 0xFF);
                    byte n2 = (byte)(((uint)(dd & 0xFF00)) >> 8);

                    RenvitraCommand.SetEdgeFilter[6] = n1;       // LSB
                    RenvitraCommand.SetEdgeFilter[7] = n2;       // MSB

                    ChecksumCalc(RenvitraCommand.SetEdgeFilter);
                    PacketSend(RenvitraCommand.SetEdgeFilter);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error (EdgeFilterSettingButton) ==> " + ex.Message);
                if (RenvitraValue.saveErrorCode)
                {
                    ErrorLogging(ex);
                    ReadError();
                }
            }
        }
        #endregion

        #region 2DDRAWING
        /// <summary>
        /// Decodes the raw 2D payload into distances and plots them as dots along the fan. Sample i
        /// lies at −BaseAngle/2 + i·val from the vertical, where val is BaseAngle divided by
        /// (dataLen − 1), so the first and last samples fall on the side lines; 241 samples over
        /// 120° give 0.50° steps. The dots are rendered into a bitmap the size of FlatSurfaceGrid
        /// and shown in FlatSurfaceCanvas1.
        /// </summary>
        protected void Drawing_2D(int dataLen)
        {
            if (DrawingReady2D)
            {
                DrawingReady2D = false;
                Data2DCount = dataLen - 1;
                double val = BaseAngle / Data2DCount;
                AngleStepItems.Text = $"{val:N2} ˚";
                // Replaces the array BUFFER_SETUP_CHECK created with a fresh one of dataLen
                // entries each frame.
                DATA_INFO.DistBufferFor2D = new int[dataLen];

                // DataProcessing
                int newCnt = 0;
                // Each pair of payload bytes becomes one distance, with the first byte as the high
                // byte: 0x01 and 0xF4 give 500.
                for (int i = 0; i < DATA_INFO.distBufferFor2D.Length - 1; i+=2)
                {
                    var LSB = DATA_INFO.distBufferFor2D[i];
                    var MSB = DATA_INFO.distBufferFor2D[i + 1];
                    DATA_INFO.DistBufferFor2D[newCnt++] = ((LSB & 0xFF) << 8 | (MSB & 0xFF));
                }

                var drawingvisual = new DrawingVisual();
                var drawingcontext = drawingvisual.RenderOpen();
                double angle = 0;

                string tempInfo = currentTime + ",";

                // Drawing Process
                for (int i = 0; i < dataLen; i++)
                {
                    // Distance in millimetres scaled to pixels by FSLengthPerMM; the dot is offset
                    // from the fan origin by the sine and cosine of its angle, upward on screen.
                    double dT = DATA_INFO.DistBufferFor2D[i] * FSLengthPerMM;
                    tempInfo += $"{DATA_INFO.DistBufferFor2D[i]},";
                    double dAngle = ((BaseAngle / 2 * (-1) + angle) * Math.PI / RenvitraValue.HalfAngle);
                    double dGabX = FSStartX + Math.Sin(dAngle) * dT;
                    double dGabY = FSStartY - Math.Cos(dAngle) * dT;

                    angle += val;   // val == Angle Resolution Value
                    
                    // Readings below DISTANCE_MAX_VALUE_2D are drawn yellow; values equal to the
                    // overflow or saturation codes get light blue or purple, and any other value
                    // at or above the maximum draws nothing.
                    if (DATA_INFO.DistBufferFor2D[i] < RenvitraValue.DISTANCE_MAX_VALUE_2D)
                        drawingcontext.DrawEllipse(System.Windows.Media.Brushes.Yellow,
                                   new Pen(System.Windows.Media.Brushes.Yellow, 1.0), new Point(dGabX, dGabY), 1.0, 1.0);

                    if (DATA_INFO.DistBufferFor2D[i] == RenvitraValue.ADC_OVERFLOW_2D)
                        drawingcontext.DrawEllipse(System.Windows.Media.Brushes.LightBlue,
                                   new Pen(System.Windows.Media.Brushes.LightBlue, 1.0), new Point(dGabX, dGabY), 1.0, 1.0);

                    if (DATA_INFO.DistBufferFor2D[i] == RenvitraValue.SATURATION_VALUE_2D)
                        drawingcontext.DrawEllipse(System.Windows.Media.Brushes.Purple,
                                   new Pen(System.Windows.Media.Brushes.Purple, 1.0), new Point(dGabX, dGabY), 1.0, 1.0);
                }
                // Appends one line per frame: the timestamp followed by every distance,
                // comma-separated. The 2D folder is created on demand because LogWriteButton
                // creates only the root.
                if (TimeToWriteLog)
                {
                    if (!Directory.Exists(System.IO.Path.Combine(logPath, "2D")))
                    {
                        Directory.CreateDirectory(System.IO.Path.Combine(logPath, "2D"));
                    }

                    tempInfo += "\n";
                    System.IO.File.AppendAllText(timeStamp_2D_Log, tempInfo);
                }

                drawingcontext.Close();

                // Rendered at 96 DPI, so one drawing unit equals one pixel.
                var bitmap = new RenderTargetBitmap((int)(FlatSurfaceGrid.ActualWidth), (int)(FlatSurfaceGrid.ActualHeight),
                                                        96, 96, PixelFormats.Pbgra32);
                bitmap.Render(drawingvisual);
                FlatSurfaceCanvas1.Source = bitmap;
                FlatSurfaceCanvas1.Width = FlatSurfaceGrid.ActualWidth;
                FlatSurfaceCanvas1.Height = FlatSurfaceGrid.ActualHeight;
                // Refreshes the hover value against the new frame without waiting for a mouse
                // move.
                Data2DDistanceInfo();
                DrawingReady2D = true;
            }
        }
        #endregion

        #region 3DDRAWING
        /// <summary>
        /// Unpacks the 3D payload, in which every three bytes hold two 12-bit distances: 0xAB, 0xCD
        /// and 0xEF give 0xABC (2748) and 0xDEF (3567). Each value goes both to DistBufferFor3D and
        /// to DistanBuffer16 for the point cloud. The loop runs to the payload length set by
        /// BUFFER_SETUP_CHECK, yielding exactly the value count allocated there: 14400 payload
        /// bytes give 9600 values.
        /// </summary>
        private void RawDataToDistance_3D()
        {
            int newCnt = 0;

            for (int i = 0; i < ((DATA_INFO.DATABUFFER_SIZE_3D - RenvitraPacket.PAYLOAD_INDEX) - 1); i += 3)
            {
                var t0 = DATA_INFO.distBufferFor3D[i];
                var t1 = DATA_INFO.distBufferFor3D[i + 1];
                var t2 = DATA_INFO.distBufferFor3D[i + 2];

                int d1 = ((t0 << 4) | (t1 >> 4));
                int d2 = (((t1 & 0x0F) << 8) | t2);

                DistanBuffer16[newCnt] = (ushort)d1;
                DATA_INFO.DistBufferFor3D[newCnt++] = d1;

                DistanBuffer16[newCnt] = (ushort)d2;
                DATA_INFO.DistBufferFor3D[newCnt++] = d2;
            }
        }

        /// <summary>
        /// Renders a 3D frame as a colour image. Each pixel's distance, undistorted if enabled,
        /// picks an entry from a copy of the colour table; special codes get fixed colours, and the
        /// bytes are written straight into a locked 32-bit bitmap. It runs only when no other 3D
        /// draw is in progress, the 3D buffers are sized, and the flat view is active.
        /// </summary>
        protected void Drawing_3D()
        {
            if (DrawingReady3D && buffer_setup_3d && !ObjectMode)
            {
                try
                {
                    // The point-cloud host is hidden whenever a flat frame is drawn.
                    if (Image3DCanvas2.Visibility == Visibility.Visible)
                    {
                        Image3DCanvas2.Visibility = Visibility.Hidden;
                    }
                    Dispatcher.Invoke(new Action(() =>
                    {
                        DrawingReady3D = false;
                        RawDataToDistance_3D();
                        // Copied per frame; every lookup below reads this copy.
                        brushColorListCopied = new ObservableCollection<System.Drawing.Color>(brushColorList);
                        byte[] byteRawData = new byte[RenvitraValue.ImageWidth * RenvitraValue.ImageHeight * 2];

                        Bitmap bmp = new Bitmap(RenvitraValue.ImageWidth, RenvitraValue.ImageHeight, PixelFormat.Format32bppArgb);
                        BitmapData bmpData = bmp.LockBits(new System.Drawing.Rectangle(0, 0, RenvitraValue.ImageWidth, RenvitraValue.ImageHeight),
                        ImageLockMode.ReadWrite,
                        PixelFormat.Format32bppArgb);
                        IntPtr ptr = bmpData.Scan0;
                        // Buffer size follows the bitmap's stride; at 32 bits per pixel the stride
                        // equals ImageWidth·4, which the pos formula below relies on.
                        int bytes = Math.Abs(bmpData.Stride) * RenvitraValue.ImageHeight;
                        byte[] realData = new byte[bytes];

                        // Distance span per colour entry: if DISTANCE_MAX_VALUE_3D were 5110 and
                        // the table held 511 entries, each colour would cover 10 units and a
                        // distance of 1234 would pick entry 123. Results past the end clamp to the
                        // last entry.
                        double value = RenvitraValue.DISTANCE_MAX_VALUE_3D / brushColorListCopied.Count;
                        int pos = 0;
                        int index = 0;
                        int distBufferCnt = 0;

                        for (int y = 0; y < RenvitraValue.ImageHeight; y++)
                        {
                            for (int x = 0; x < RenvitraValue.ImageWidth; x++)
                            {
                                // Byte offset of pixel (x, y), written in B, G, R, A order, which
                                // is how Format32bppArgb lies in memory.
                                pos = (y * (RenvitraValue.ImageWidth * 4)) + x * 4;
                                index = x + (y * RenvitraValue.ImageWidth);

                                distBufferCnt = DATA_INFO.DistBufferFor3D[index];
                                if (undistMode)
                                {
                                    // Nearest-neighbour sampling: the table position is rounded,
                                    // and anything that lands outside the raw image becomes
                                    // INVALID_DATA_3D.
                                    int srcX = (int)Math.Round(undistBuff[index, 0]);
                                    int srcY = (int)Math.Round(undistBuff[index, 1]);
                                    bool inImage = srcX >= 0 && srcX < RenvitraValue.ImageWidth && srcY >= 0 && srcY < RenvitraValue.ImageHeight;
                                    undistImgBuff[y, x] = inImage ? DATA_INFO.DistBufferFor3D[srcX + srcY * RenvitraValue.ImageWidth] : (int)RenvitraValue.INVALID_DATA_3D;
                                    distBufferCnt = undistImgBuff[y, x];
                                }
                                int t = ((int)(distBufferCnt / value) >= brushColorListCopied.Count) ? (brushColorListCopied.Count - 1) : (int)(distBufferCnt / value);


                                // Overflow and saturation codes get fixed colours and readings
                                // below DISTANCE_MAX_VALUE_3D use the table; any other value
                                // leaves the pixel zeroed, which is fully transparent.
                                if (distBufferCnt == RenvitraValue.ADC_OVERFLOW_3D)
                                {
                                    realData[pos] = RenvitraValue.ADC_OVERFLOW_COLOR.B; realData[pos + 1] = RenvitraValue.ADC_OVERFLOW_COLOR.G; realData[pos + 2] = RenvitraValue.ADC_OVERFLOW_COLOR.R; realData[pos + 3] = RenvitraValue.ADC_OVERFLOW_COLOR.A;
                                }
                                else if (distBufferCnt == RenvitraValue.SATURATION_VALUE_3D)
                                {
                                    realData[pos] = RenvitraValue.SATURATION_COLOR.B; realData[pos + 1] = RenvitraValue.SATURATION_COLOR.G; realData[pos + 2] = RenvitraValue.SATURATION_COLOR.R; realData[pos + 3] = RenvitraValue.SATURATION_COLOR.A;
                                }
                                else if (distBufferCnt < RenvitraValue.DISTANCE_MAX_VALUE_3D)
                                {
                                    realData[pos] = brushColorListCopied[t].B; realData[pos + 1] = brushColorListCopied[t].G; realData[pos + 2] = brushColorListCopied[t].R; realData[pos + 3] = brushColorListCopied[t].A;
                                }
                            }
                        }
                        // Copy the RGB values back to the bitmap
                        Marshal.Copy(realData, 0, ptr, bytes);

                        // Unlock the bits.
                        bmp.UnlockBits(bmpData);


                        // The GDI+ bitmap is converted for WPF before it is disposed.
                        Image3DCanvas.Source = RenvitraConversion.BitmapToImageSource(bmp);
                        bmp.Dispose();

                        string tempInfo = currentTime + ",";

                        // The 3D log gets the timestamp, then one line per image row of raw values
                        // (not the undistorted ones), then blank lines that separate frames.
                        if (MainWindow.TimeToWriteLog)
                        {
                            if (!Directory.Exists(System.IO.Path.Combine(logPath, "3D")))
                            {
                                Directory.CreateDirectory(System.IO.Path.Combine(logPath, "3D"));
                            }

                            for (int r = 0; r < RenvitraValue.ImageHeight; r++)
                            {
                                for (int c = 0; c < RenvitraValue.ImageWidth; c++)
                                {
                                    tempInfo += (DATA_INFO.DistBufferFor3D[c + r * RenvitraValue.ImageWidth].ToString() + ", ");
                                }
                                tempInfo += "\n";
                            }
                            tempInfo += "\n\n\n";

                            System.IO.File.AppendAllText(timeStamp_3D_Log, tempInfo);
                        }

                        // Refreshes the hover readout against the new frame.
                        DistanceInfo_3D();
                        DrawingReady3D = true;
                    }));
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Error (Drawing3DData) ==> " + ex.Message + "\n" + ex.StackTrace);
                    if (RenvitraValue.saveErrorCode)
                    {
                        ErrorLogging(ex);
                        ReadError();
                    }
                }
            }
        }
        #endregion

        #region OPENGL

        /// <summary>
        /// Resets the camera: no rotation or translation, the eye 100000 units out on +Z looking
        /// toward −Z with +Y up, and yaw and pitch at zero. The field of view is set to 1 degree
        /// and the far plane to INVALID_DATA_3D.
        /// </summary>
        private void GLSettingInit()
        {
            RenvitraGlValue.ROTX = 0.0f;
            RenvitraGlValue.ROTY = 0.0f;
            RenvitraGlValue.ROTZ = 0.0f;

            RenvitraGlValue.ROTATIONX = 0.0f;
            RenvitraGlValue.ROTATIONY = 0.0f;
            RenvitraGlValue.ROTATIONZ = 0.0f;

            RenvitraGlValue.TRANSLATIONX = 0.0f;
            RenvitraGlValue.TRANSLATIONY = 0.0f;
            RenvitraGlValue.TRANSLATIONZ = 0.0f;

            RenvitraGlValue.PERSPECTIVE_FOV = 1.0;
            RenvitraGlValue.PERSPECTIVE_NEAR = 0.0;
            RenvitraGlValue.PERSPECTIVE_FAR = RenvitraValue.INVALID_DATA_3D;

            RenvitraGlValue.LOOKAT_EYEX = 0.0;              RenvitraGlValue.LOOKAT_EYEY = 0.0;              RenvitraGlValue.LOOKAT_EYEZ = 100000.0;
            RenvitraGlValue.LOOKAT_CENTREX = 0.0;           RenvitraGlValue.LOOKAT_CENTREY = 0.0;           RenvitraGlValue.LOOKAT_CENTREZ = -1000.0;
            RenvitraGlValue.LOOKAT_UPX = 0.0;               RenvitraGlValue.LOOKAT_UPY = 1.0;               RenvitraGlValue.LOOKAT_UPZ = 0.0;

            RenvitraGlValue.GLMouse_YawAngle = 0.0;
            RenvitraGlValue.GLMouse_PitchAngle = 0.0;
        }
        /// <summary>
        /// Draws the sensor's viewing pyramid in dark grey: GL_LINE_COUNT rectangles at evenly
        /// spaced depths down to −GL_LINE_CENTER, each with its outline and four rays from the
        /// origin to its corners. The far half-width is the sensor half-width projected through
        /// FOCAL_LENGTH_3D to that depth, stretched by differenceA_H (and vertically by
        /// differenceA_V).
        /// </summary>
        private void SharpGL_Draw_FoV_Grid(OpenGL gl, double width_half, double height_half, double differenceA_H, double differenceA_V)
        {
            var distGapPerMM = RenvitraValue.GL_LINE_CENTER / RenvitraValue.FOCAL_LENGTH_3D;
            var vertical = height_half * distGapPerMM * differenceA_V;
            var horizontal = width_half * distGapPerMM * differenceA_H;
            var depth = RenvitraValue.GL_LINE_CENTER * (-1);


            // 따라가는 선
            gl.Color(0.15, 0.15, 0.15);
            gl.Begin(OpenGL.GL_LINES);

            // Rectangle i sits at fraction i/GL_LINE_COUNT of the full extent; with a count of 4
            // they are at 25, 50, 75 and 100 percent.
            for (double i = 1; i <= RenvitraValue.GL_LINE_COUNT; i++)
            {
                var x = horizontal * (i / RenvitraValue.GL_LINE_COUNT);
                var y = vertical * (i / RenvitraValue.GL_LINE_COUNT);
                var z = depth * (i / RenvitraValue.GL_LINE_COUNT);

                gl.Vertex(0, 0, 0);
                gl.Vertex(x, y, z);
                
                gl.Vertex(0, 0, 0);
                gl.Vertex(x, y * (-1), z);
                
                gl.Vertex(0, 0, 0);
                gl.Vertex(x * (-1), y * (-1), z);
                
                gl.Vertex(0, 0, 0);
                gl.Vertex(x * (-1), y, z);
                
                gl.Vertex(x, y, z);
                gl.Vertex(x, y * (-1), z);

                gl.Vertex(x, y * (-1), z);
                gl.Vertex(x * (-1), y * (-1), z);

                gl.Vertex(x * (-1), y * (-1), z);
                gl.Vertex(x * (-1), y, z);

                gl.Vertex(x * (-1), y, z);
                gl.Vertex(x, y, z);
            }
            gl.End();
        }

        /// <summary>
        /// Draws axis lines of length GL_LINE_LENGTH: red along +X, green along −Y and blue along
        /// −Z, matching the negated Y and Z used by MappingPointCloud.
        /// </summary>
        private void SharpGL_Draw_Axis(OpenGL gl)
        {
            // Draw_Axis - X, Y, Z - RGB
            gl.Begin(OpenGL.GL_LINE_STRIP);
            gl.Color(1.0f, 0.0f, 0.0f);
            gl.Vertex(0, 0, 0);
            gl.Vertex(RenvitraValue.GL_LINE_LENGTH, 0, 0);
            gl.End();
            gl.Flush();

            gl.Begin(OpenGL.GL_LINE_STRIP);
            gl.Color(0.0f, 1.0f, 0.0f);
            gl.Vertex(0, 0, 0);
            gl.Vertex(0, RenvitraValue.GL_LINE_LENGTH * (-1), 0);
            gl.End();
            gl.Flush();

            gl.Begin(OpenGL.GL_LINE_STRIP);
            gl.Color(0.0f, 0.0f, 1.0f);
            gl.Vertex(0, 0, 0);
            gl.Vertex(0, 0, RenvitraValue.GL_LINE_LENGTH * (-1));
            gl.End();
            gl.Flush();
        }
        
        /// <summary>
        /// Draw handler of the OpenGL control; it works only while the point-cloud view is active
        /// and no other 3D draw is running. Each pass rebuilds projection and camera from the
        /// stored values, decodes the latest 3D payload again, draws the points, the field-of-view
        /// grid and the axes, and updates the camera readouts.
        /// </summary>
        private void SharpGLControlDraw(object sender, EventArgs e)
        {
            try
            {
                if (ObjectMode && DrawingReady3D)
                {
                    if (Image3DCanvas.Visibility == Visibility.Visible)
                    {
                        Image3DCanvas.Visibility = Visibility.Hidden;
                    }

                    DrawingReady3D = false;
                    OpenGL gl = SharpGLControl.OpenGL;
                    gl.ShadeModel((uint)ShadeModel.Smooth);

                    // Clear The Screen And The Depth Buffer
                    gl.Clear(OpenGL.GL_COLOR_BUFFER_BIT | OpenGL.GL_DEPTH_BUFFER_BIT);
                    // Projection is rebuilt each pass from the current field of view and the
                    // control's aspect ratio, and gl.LookAt then applies the camera.
                    gl.MatrixMode(OpenGL.GL_PROJECTION);
                    gl.LoadIdentity();
                    gl.Perspective(RenvitraGlValue.PERSPECTIVE_FOV,
                                   (float)gl.RenderContextProvider.Width / (float)gl.RenderContextProvider.Height,
                                   RenvitraGlValue.PERSPECTIVE_NEAR,
                                   RenvitraGlValue.PERSPECTIVE_FAR);
                    gl.LookAt(RenvitraGlValue.LOOKAT_EYEX, RenvitraGlValue.LOOKAT_EYEY, RenvitraGlValue.LOOKAT_EYEZ,
                              RenvitraGlValue.LOOKAT_CENTREX, RenvitraGlValue.LOOKAT_CENTREY, RenvitraGlValue.LOOKAT_CENTREZ,
                              RenvitraGlValue.LOOKAT_UPX, RenvitraGlValue.LOOKAT_UPY, RenvitraGlValue.LOOKAT_UPZ);


                    gl.MatrixMode(OpenGL.GL_MODELVIEW);
                    gl.Viewport(0, 0, gl.RenderContextProvider.Width, gl.RenderContextProvider.Height);
                    gl.PointSize(RenvitraGlValue.PIXELSIZE);

                    // Normal frames use the packed 12-bit decoding; after ToDebug the bytes are
                    // read as 16-bit little-endian pairs, so 0x34 and 0x12 give 0x1234 (4660).
                    if (!DebugButtonClicked)
                    {
                        RawDataToDistance_3D();
                    }
                    else
                    {
                        int newCnt = 0;
                        for (int i = 0; i < DATA_INFO.distBufferFor3D.Length - 1; i += 2)
                        {
                            var LSB = DATA_INFO.distBufferFor3D[i];
                            var MSB = DATA_INFO.distBufferFor3D[i + 1];
                            int tempVal = ((MSB << 8) | (LSB));
                            DistanBuffer16[newCnt] = (ushort)tempVal;
                            DATA_INFO.DistBufferFor3D[newCnt++] = tempVal;
                        }
                    }

                    double width_half = RenvitraValue.ImageWidth / 2;
                    double height_half = RenvitraValue.ImageHeight / 2;
                    var angle_H_half = RenvitraValue.HORIZONTAL_ANGLE_3D / 2.0;
                    var angle_V_half = RenvitraValue.VERTICAL_ANGLE_3D / RenvitraValue.ImageHeight;

                    // Find a degree that extended center line meet sensor's edge
                    var angle_centerH = Math.Atan((width_half / RenvitraValue.FOCAL_LENGTH_3D)) * (RenvitraValue.HalfAngle / Math.PI);
                    var angle_centerV = Math.Atan((height_half / RenvitraValue.FOCAL_LENGTH_3D)) * (RenvitraValue.HalfAngle / Math.PI);

                    // Ratios of the configured half-angles to the geometric half-angles at which
                    // the image edges meet the focal length; they stretch the grid to the
                    // configured field of view.
                    var differenceA_H = angle_H_half / angle_centerH;
                    var differenceA_V = RenvitraValue.VERTICAL_ANGLE_3D / 2 / angle_centerV; 

                    brushColorListCopied = new ObservableCollection<System.Drawing.Color>(brushColorList);

                    if (PointCloud)
                    {
                        // All in-range pixels of the grid go out as one GL_POINTS batch.
                        gl.Begin(OpenGL.GL_POINTS);
                        gl.Enable(OpenGL.GL_POINT_SMOOTH);
                        
                        MappingPointCloud(ref gl, ref DistanBuffer16, RenvitraValue.ImageWidth, RenvitraValue.ImageHeight, 80, 30, 180);
                        gl.End();
                    }

                    // Shows the rounded-up field of view and eye position; the rotation and
                    // translation values are zeroed after every draw.
                    C2R0.Text = String.Format("{0}˚", Math.Ceiling(ActualFoV)) ?? "";
                    C2R1.Text = String.Format("{0}", Math.Ceiling(RenvitraGlValue.LOOKAT_EYEX));
                    C2R2.Text = String.Format("{0}", Math.Ceiling(RenvitraGlValue.LOOKAT_EYEY));
                    C2R3.Text = String.Format("{0}", Math.Ceiling(RenvitraGlValue.LOOKAT_EYEZ));
                    RenvitraGlValue.ROTX = 0.0f;
                    RenvitraGlValue.ROTY = 0.0f;
                    RenvitraGlValue.ROTZ = 0.0f;
                    RenvitraGlValue.TRANSLATIONX = 0.0f;
                    RenvitraGlValue.TRANSLATIONY = 0.0f;
                    RenvitraGlValue.TRANSLATIONZ = 0.0f;

                    SharpGL_Draw_FoV_Grid(gl, width_half, height_half, differenceA_H, differenceA_V);
                    SharpGL_Draw_Axis(gl);
                    DrawingReady3D = true;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error (SharpGLControlDraw) ==> " + ex.Message + "\n" + ex.StackTrace);
                if (RenvitraValue.saveErrorCode)
                {
                    ErrorLogging(ex);
                    ReadError();
                }
            }
        }

        /// <summary>
        /// Same drawing pass as SharpGLControlDraw for a supplied context, but without the
        /// view-mode and busy checks and without exception handling; it sets DrawingReady3D to true
        /// on exit.
        /// </summary>
        private void SharpGLDrawWithInstance(OpenGL gl)
        { 
            gl.ShadeModel((uint)ShadeModel.Smooth);

            // Clear The Screen And The Depth Buffer
            gl.Clear(OpenGL.GL_COLOR_BUFFER_BIT | OpenGL.GL_DEPTH_BUFFER_BIT);
            gl.MatrixMode(OpenGL.GL_PROJECTION);
            gl.LoadIdentity();
            gl.Perspective(RenvitraGlValue.PERSPECTIVE_FOV,
                            (float)gl.RenderContextProvider.Width / (float)gl.RenderContextProvider.Height,
                            RenvitraGlValue.PERSPECTIVE_NEAR,
                            RenvitraGlValue.PERSPECTIVE_FAR);
            gl.LookAt(RenvitraGlValue.LOOKAT_EYEX, RenvitraGlValue.LOOKAT_EYEY, RenvitraGlValue.LOOKAT_EYEZ,
                        RenvitraGlValue.LOOKAT_CENTREX, RenvitraGlValue.LOOKAT_CENTREY, RenvitraGlValue.LOOKAT_CENTREZ,
                        RenvitraGlValue.LOOKAT_UPX, RenvitraGlValue.LOOKAT_UPY, RenvitraGlValue.LOOKAT_UPZ);


            gl.MatrixMode(OpenGL.GL_MODELVIEW);
            gl.Viewport(0, 0, gl.RenderContextProvider.Width, gl.RenderContextProvider.Height);
            gl.PointSize(RenvitraGlValue.PIXELSIZE);

            if (!DebugButtonClicked)
            {
                RawDataToDistance_3D();
            }
            else
            {
                int newCnt = 0;
                for (int i = 0; i < DATA_INFO.distBufferFor3D.Length - 1; i += 2)
                {
                    var LSB = DATA_INFO.distBufferFor3D[i];
                    var MSB = DATA_INFO.distBufferFor3D[i + 1];
                    int tempVal = ((MSB << 8) | (LSB));
                    DistanBuffer16[newCnt] = (ushort)tempVal;
                    DATA_INFO.DistBufferFor3D[newCnt++] = tempVal;
                }
            }

            double width_half = RenvitraValue.ImageWidth / 2;
            double height_half = RenvitraValue.ImageHeight / 2;
            var angle_V_half = RenvitraValue.VERTICAL_ANGLE_3D / RenvitraValue.ImageHeight;
            var angle_H_half = RenvitraValue.HORIZONTAL_ANGLE_3D / 2.0;

            var angle_centerH = Math.Atan((width_half / RenvitraValue.FOCAL_LENGTH_3D)) * (RenvitraValue.HalfAngle / Math.PI);
            var angle_centerV = Math.Atan((height_half / RenvitraValue.FOCAL_LENGTH_3D)) * (RenvitraValue.HalfAngle / Math.PI);
            var differenceA_H = angle_H_half / angle_centerH;
            var differenceA_V = RenvitraValue.VERTICAL_ANGLE_3D / 2 / angle_centerV; 

            brushColorListCopied = new ObservableCollection<System.Drawing.Color>(brushColorList);

            if (PointCloud)
            {
                gl.Begin(OpenGL.GL_POINTS);
                gl.Enable(OpenGL.GL_POINT_SMOOTH);
                MappingPointCloud(ref gl, ref DistanBuffer16, RenvitraValue.ImageWidth, RenvitraValue.ImageHeight, 80, 30, 180);

                gl.End();
            }

            C2R0.Text = String.Format("{0}˚", Math.Ceiling(ActualFoV)) ?? "";
            C2R1.Text = String.Format("{0}", Math.Ceiling(RenvitraGlValue.LOOKAT_EYEX));
            C2R2.Text = String.Format("{0}", Math.Ceiling(RenvitraGlValue.LOOKAT_EYEY));
            C2R3.Text = String.Format("{0}", Math.Ceiling(RenvitraGlValue.LOOKAT_EYEZ));
            RenvitraGlValue.ROTX = 0.0f;
            RenvitraGlValue.ROTY = 0.0f;
            RenvitraGlValue.ROTZ = 0.0f;
            RenvitraGlValue.TRANSLATIONX = 0.0f;
            RenvitraGlValue.TRANSLATIONY = 0.0f;
            RenvitraGlValue.TRANSLATIONZ = 0.0f;

            SharpGL_Draw_FoV_Grid(gl, width_half, height_half, differenceA_H, differenceA_V);
            SharpGL_Draw_Axis(gl);
            DrawingReady3D = true;
        }

        /// <summary>
        /// Labels the colour scale with 0, half, and the full 3D range, thousands-separated.
        /// </summary>
        protected void DistanceColorInfo()
        {
            colorStart.Text = $"{0:#,0}";
            colorMiddle.Text = $"{RenvitraValue.DISTANCE_MAX_VALUE_3D / 2.0:#,0}";
            colorEnd.Text = $"{RenvitraValue.DISTANCE_MAX_VALUE_3D:#,0}";
        }


        /// <summary>
        /// Switches to the flat colour image; setting DrawingReady3D lets the next packet draw even
        /// if an earlier frame left it false.
        /// </summary>
        private void FlatImageButton(object sender, RoutedEventArgs e)
        {        
            Image3DCanvas2.Visibility = Visibility.Hidden;
            Image3DCanvas.Visibility = Visibility.Visible;
            ObjectMode = false;
            DrawingReady3D = true;
        }

        /// <summary>
        /// Switches to the point cloud; the camera is reset only on the first switch after a
        /// connection, so later switches keep the user's view.
        /// </summary>
        private void PointCloudButton(object sender, RoutedEventArgs e)
        {
            Image3DCanvas2.Visibility = Visibility.Visible;
            Image3DCanvas.Visibility = Visibility.Hidden;
            ObjectMode = true;
            DrawingReady3D = true;
            if (ConversionToPC)
            {
                GLSettingInit();
                ConversionToPC = false;
            }
        }

        /// <summary>
        /// Turns off point drawing; only boolInit, run through Initialization, turns it back on.
        /// </summary>
        private void SurfaceButton(object sender, RoutedEventArgs e)
        {
            if (PointCloud)
            {
                PointCloud = false;
            }
        }

        private void DisplayResetButton(object sender, RoutedEventArgs e)
        {
            GLSettingInit();
        }

        /// <summary>
        /// Records the entry position; the hover readout itself is driven by ImageMouseMove.
        /// </summary>
        private void ImageMouseEnter(object sender, System.Windows.Input.MouseEventArgs e)
        {
            ImageMouseStartPoint = e.GetPosition(Image3DCanvas);
        }

        /// <summary>
        /// Marking the mouse as outside makes DistanceInfo_3D clear the readout.
        /// </summary>
        private void ImageMouseLeave(object sender, System.Windows.Input.MouseEventArgs e)
        {
            ImageMouseLastPoint = ImageMouseOut;
            DistanceInfo_3D();
        }

        /// <summary>
        /// Setting both points to the same position is what enables the readout in DistanceInfo_3D.
        /// </summary>
        private void ImageMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            ImageMouseLeftDownPoint = e.GetPosition(Image3DCanvas);
            ImageMouseLastPoint = ImageMouseLeftDownPoint;
            DistanceInfo_3D();
        }

        /// <summary>
        /// Shows the raw 3D distance under the cursor, next to it. Canvas coordinates are scaled to
        /// image pixels and clamped to the last row and column: with ImageWidth 160 on a 480-wide
        /// canvas, x = 300 maps to column 100. The label sits 10 pixels right of the cursor and is
        /// pushed up to stay inside the bottom edge.
        /// </summary>
        private void DistanceInfo_3D()
        {
            if (ImageMouseLastPoint == ImageMouseLeftDownPoint && buffer_setup_3d)
            {
                info3D_x = (int)(ImageMouseLeftDownPoint.X * (RenvitraValue.ImageWidth / Image3DCanvas.Width));
                if (info3D_x >= RenvitraValue.ImageWidth) { info3D_x = RenvitraValue.ImageWidth - 1; }
                info3D_y = (int)(ImageMouseLeftDownPoint.Y * (RenvitraValue.ImageHeight / Image3DCanvas.Height));
                if (info3D_y >= RenvitraValue.ImageHeight) { info3D_y = RenvitraValue.ImageHeight - 1; }
                info3D_index = info3D_x + (info3D_y * RenvitraValue.ImageWidth);


                info3D_marginL = ImageMouseLeftDownPoint.X + info3D_textLeftGap;
                info3D_marginT = ImageMouseLeftDownPoint.Y;

                ImageDistanceValue.Height = info3D_textHeight;
                ImageDistanceValue.Text = $"{DATA_INFO.DistBufferFor3D[info3D_index]} mm";
                if((ImageMouseLeftDownPoint.Y + info3D_textHeight) > Image3DCanvas.Height)
                {
                    info3D_marginT = Image3DCanvas.Height - info3D_textHeight;
                }
                ImageDistanceValue.Margin = new Thickness(info3D_marginL, info3D_marginT, 0, 0);
            }
            else
            {
                ImageDistanceValue.Text = "";
            }
        }

        /// <summary>
        /// Moves the eye by GLMouse_GAP along a direction from the current yaw and pitch. At yaw
        /// and pitch 0 the step is (0, 0, 6000), so one wheel-up notch moves the eye from z =
        /// 100000 to 94000, closer to the cloud. The locals here shadow the gl_YawRadian and
        /// gl_PitchRadian fields.
        /// </summary>
        private void GLMouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
        {
            double gl_YawRadian = DegreeToRadian(RenvitraGlValue.GLMouse_YawAngle);
            double gl_PitchRadian = DegreeToRadian(RenvitraGlValue.GLMouse_PitchAngle);

            GLMouse_x = ((-Math.Sin(gl_YawRadian) * (-Math.Cos(gl_PitchRadian)) * GLMouse_GAP));
            GLMouse_y = ((Math.Sin(gl_PitchRadian) * GLMouse_GAP));
            GLMouse_z = ((-Math.Cos(gl_YawRadian) * (-Math.Cos(gl_PitchRadian))) * GLMouse_GAP);

            if (e.Delta > 0)
            {
                RenvitraGlValue.LOOKAT_EYEX = RenvitraGlValue.LOOKAT_EYEX - GLMouse_x;
                RenvitraGlValue.LOOKAT_EYEY = RenvitraGlValue.LOOKAT_EYEY - GLMouse_y;
                RenvitraGlValue.LOOKAT_EYEZ = RenvitraGlValue.LOOKAT_EYEZ - GLMouse_z;
            }
            else
            {
                RenvitraGlValue.LOOKAT_EYEX = RenvitraGlValue.LOOKAT_EYEX + GLMouse_x;
                RenvitraGlValue.LOOKAT_EYEY = RenvitraGlValue.LOOKAT_EYEY + GLMouse_y;
                RenvitraGlValue.LOOKAT_EYEZ = RenvitraGlValue.LOOKAT_EYEZ + GLMouse_z;
            }
        }

        /// <summary>
        /// Drag origin in window coordinates.
        /// </summary>
        private void GLMouseLeftDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
        {
            GLMouseStartPoint = e.GetPosition(this);
            NewStartPoint = GLMouseStartPoint;
        }

        /// <summary>
        /// While the left button is held, applies the movement since the last event. With Ctrl it
        /// pans eye and look-at centre together, ten camera units per pixel along the camera's
        /// sideways and up directions. Otherwise it orbits: yaw and pitch change by a third of a
        /// degree per pixel (30 pixels give 10°), and the eye stays at its current distance from
        /// the origin.
        /// </summary>
        private void GLMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
        {
            if (Mouse.LeftButton == MouseButtonState.Pressed)
            {
                GLMouseEndPoint = e.GetPosition(this);

                gl_gapX = NewStartPoint.X - GLMouseEndPoint.X;
                gl_gapY = -(NewStartPoint.Y - GLMouseEndPoint.Y);

                if (Keyboard.IsKeyDown(Key.LeftCtrl))
                {
                    gl_sideway_z = -Math.Sin(gl_YawRadian) * (gl_gapX * 10);
                    gl_sideway_x = Math.Cos(gl_YawRadian) * (gl_gapX * 10);

                    gl_y = Math.Cos(gl_PitchRadian) * (gl_gapY * 10);

                    gl_updown_x = Math.Sin(gl_PitchRadian) * -Math.Sin(gl_YawRadian) * (gl_gapY * 10);
                    gl_updown_z = Math.Sin(gl_PitchRadian) * -Math.Cos(gl_YawRadian) * (gl_gapY * 10);

                    RenvitraGlValue.LOOKAT_EYEX += (gl_sideway_x + gl_updown_x);
                    RenvitraGlValue.LOOKAT_EYEY += gl_y;
                    RenvitraGlValue.LOOKAT_EYEZ += (gl_sideway_z + gl_updown_z);

                    RenvitraGlValue.LOOKAT_CENTREX += (gl_sideway_x + gl_updown_x);
                    RenvitraGlValue.LOOKAT_CENTREY += gl_y;
                    RenvitraGlValue.LOOKAT_CENTREZ += (gl_sideway_z + gl_updown_z);
                }
                else
                {
                    RenvitraGlValue.GLMouse_YawAngle += gl_gapX / 3;
                    // Angles are wrapped with % only once they pass ±360; values within that range
                    // are left as they are.
                    if(RenvitraGlValue.GLMouse_YawAngle > 360 || RenvitraGlValue.GLMouse_YawAngle < -360)
                    {
                        RenvitraGlValue.GLMouse_YawAngle %= 360;
                    }
                    RenvitraGlValue.GLMouse_PitchAngle += gl_gapY / 3;
                    if (RenvitraGlValue.GLMouse_PitchAngle > 360 || RenvitraGlValue.GLMouse_PitchAngle < -360)
                    {
                        RenvitraGlValue.GLMouse_PitchAngle %= 360;
                    }
                    gl_YawRadian = DegreeToRadian(RenvitraGlValue.GLMouse_YawAngle);
                    gl_PitchRadian = DegreeToRadian(RenvitraGlValue.GLMouse_PitchAngle);

                    // Current eye distance from the origin; at yaw and pitch 0 the formulas below
                    // give (0, 0, radius), the GLSettingInit start position.
                    radious = Math.Sqrt(Math.Pow(RenvitraGlValue.LOOKAT_EYEX, 2) + Math.Pow(RenvitraGlValue.LOOKAT_EYEY, 2) + Math.Pow(RenvitraGlValue.LOOKAT_EYEZ, 2));

                    // Convert Spherical Coordinates into Cartesian Coordinates
                    RenvitraGlValue.LOOKAT_EYEX = radious * Math.Sin(gl_YawRadian) * Math.Cos(gl_PitchRadian);
                    RenvitraGlValue.LOOKAT_EYEY = radious * Math.Sin(gl_PitchRadian);
                    RenvitraGlValue.LOOKAT_EYEZ = radious * Math.Cos(gl_YawRadian) * Math.Cos(gl_PitchRadian);
                }
                // The next event measures from here, so each delta counts once.
                NewStartPoint = GLMouseEndPoint;
            }
        }
        #endregion

        #region FPS & READ_DATA
        /// <summary>
        /// Runs on TimerThread but only configures timer1s; with AutoReset set, the Elapsed handler
        /// repeats every second on the thread pool.
        /// </summary>
        private void FramePerSec()
        {
            timer1s.Elapsed += TimeChanged;
            timer1s.AutoReset = true;
            timer1s.Enabled = true;
        }

        /// <summary>
        /// Each second it refreshes currentTime, shows the frame counts gathered since the last
        /// tick, and zeroes them. With the port closed it also calls PortStatusCheck, so the
        /// closed-state reset runs once a second.
        /// </summary>
        private void TimeChanged(object sender, ElapsedEventArgs e)
        {
            // Fixed pattern yyyyMMdd-HHmmss; it is used in file names and contains no path
            // separators.
            currentTime = DateTime.Now.ToString("yyyyMMdd-HHmmss", CultureInfo.CreateSpecificCulture("ko-KR"));
            Dispatcher.Invoke(new Action(() =>{
                FPSTextFor2D.Text = $"{FPSFor2D}";
                FPSTextFor3D.Text = $"{FPSFor3D}";
            }));

            if (Port.IsOpen)
            {
                FPSFor2D = 0;
                FPSFor3D = 0;
            }
            else
            {
                FPSFor2D = 0;
                FPSFor3D = 0;
                PortStatusCheck();
            }
        }

        // PACKET CHECK
        private void DataReceiver()
        {
            // Endless polling loop on DataReceiverThread: each pass runs a read synchronously on
            // the UI thread, so all parsing and drawing happen there; there is no pause between
            // passes.
            while (true)
            {
                try
                {
                    Dispatcher.Invoke(new Action(() => {
                    if (Port.IsOpen)
                    {
                        // Reads whatever has arrived; Trigger gets the count actually read.
                        PortRead = Port.BytesToRead;
                        ByteBuffer = new byte[PortRead];
                        BufferSize = Port.Read(ByteBuffer, 0, PortRead);

                        if (BufferSize > 0)
                        {
                            Trigger(BufferSize, ByteBuffer);
                        }
                    }}));
                }
                catch (Exception ex)
                {
                    Trace.WriteLine("Error (DataReceiver)\nMessage: " + ex.Message + "\nStackTrace: " + ex.StackTrace + "\n");
                    if (RenvitraValue.saveErrorCode)
                    {
                        ErrorLogging(ex);
                        ReadError();
                    }
                    // Any error stops the device stream and closes the port, and the loop
                    // continues; the next timer tick sees the closed port and resets the view.
                    if (Port.IsOpen)
                    {
                        StopDataPacket();
                        Port.Close();
                    }
                    continue;
                }
            }
        }

        /// <summary>
        /// Feeds each received byte to the parser, alternating between two receive arrays: bytes go
        /// into managedArray02 until it holds a complete packet, then into managedArray01, and
        /// back. A completed packet is sized on first sight by BUFFER_SETUP_CHECK and routed by
        /// byte 5: 2D and 3D payloads are copied from PAYLOAD_INDEX into their raw buffers and
        /// drawn, and version packets fill the version texts.
        /// </summary>
        protected void Trigger(int BufferSize, byte[] ByteBuffer)
        {
            for (int i = 0; i < BufferSize; i++)
            {
                switch (EditableBuff)
                {
                    case 0: // Buffer 00 --> Editable
                        dataPos = pParser.Parser(ByteBuffer[i], ref DATA_INFO.managedArray02);

                        if (dataPos == 1 && !buffInUse_00)
                        {
                            buffInUse_00 = true;
                            EditableBuff = 1;

                            // Runs before the copy so the raw buffers have the length given in
                            // this packet's length field.
                            BUFFER_SETUP_CHECK(DATA_INFO.managedArray02, DATA_INFO.managedArray02[5]);

                            switch (DATA_INFO.managedArray02[5])
                            {
                                case HEADER_2D: // 2D
                                    // Copies exactly the raw buffer's length, starting at the
                                    // payload.
                                    System.Array.Copy(
                                        DATA_INFO.managedArray02, RenvitraPacket.PAYLOAD_INDEX, DATA_INFO.distBufferFor2D, 0, DATA_INFO.distBufferFor2D.Length);
                                    Drawing_2D(DATA_INFO.DATASET_LENGTH_2D);
                                    FPSFor2D += 1;
                                    break;

                                case HEADER_3D: // 3D
                                    pkLength3D = DATA_INFO.DATASET_LENGTH_3D;
                                    System.Array.Copy(
                                        DATA_INFO.managedArray02, RenvitraPacket.PAYLOAD_INDEX, DATA_INFO.distBufferFor3D, 0, DATA_INFO.distBufferFor3D.Length);
                                    Drawing_3D();
                                    FPSFor3D += 1;
                                    break;

                                case HEADER_VERSION: // FW & HW Version
                                    // Each version is three bytes shown as a dotted triple: bytes
                                    // 6–8 for firmware and 9–11 for hardware.
                                    DeviceInfo_Firmware.Text = $"{DATA_INFO.managedArray02[6]}.{DATA_INFO.managedArray02[7]}.{DATA_INFO.managedArray02[8]}";
                                    DeviceInfo_Hardware.Text = $"{DATA_INFO.managedArray02[9]}.{DATA_INFO.managedArray02[10]}.{DATA_INFO.managedArray02[11]}";
                                    break;
                            }

                            buffInUse_00 = false;
                        }
                        break;

                    case 1: // Buffer 01 --> Editable
                        dataPos = pParser.Parser(ByteBuffer[i], ref DATA_INFO.managedArray01);

                        if (dataPos == 1 && !buffInUse_01)
                        {
                            buffInUse_01 = true;
                            EditableBuff = 0;

                            BUFFER_SETUP_CHECK(DATA_INFO.managedArray01, DATA_INFO.managedArray01[5]);

                            switch (DATA_INFO.managedArray01[5])
                            {
                                case HEADER_2D: // 2D
                                    System.Array.Copy(
                                        DATA_INFO.managedArray01, RenvitraPacket.PAYLOAD_INDEX, DATA_INFO.distBufferFor2D, 0, DATA_INFO.distBufferFor2D.Length);
                                    Drawing_2D(DATA_INFO.DATASET_LENGTH_2D);
                                    FPSFor2D += 1;
                                    break;

                                case HEADER_3D: // 3D
                                    pkLength3D = DATA_INFO.DATASET_LENGTH_3D;
                                    System.Array.Copy(
                                        DATA_INFO.managedArray01, RenvitraPacket.PAYLOAD_INDEX, DATA_INFO.distBufferFor3D, 0, DATA_INFO.distBufferFor3D.Length);
                                    Drawing_3D();
                                    FPSFor3D += 1;
                                    break;

                                case HEADER_VERSION: // FW & HW Version
                                    DeviceInfo_Firmware.Text = $"{DATA_INFO.managedArray01[6]}.{DATA_INFO.managedArray01[7]}.{DATA_INFO.managedArray01[8]}";
                                    DeviceInfo_Hardware.Text = $"{DATA_INFO.managedArray01[9]}.{DATA_INFO.managedArray01[10]}.{DATA_INFO.managedArray01[11]}";
                                    break;
                            }
                            buffInUse_01 = false;
                        }
                        break;

                    default:
                        break;
                }
            }
        }

        /// <summary>
        /// Sizes the shared DATA_INFO buffers from the first packet of each type after
        /// DataControlInit. The payload byte count comes from the packet's length bytes, high then
        /// low; 2D packets carry two bytes per sample and 3D packets three bytes per two values, so
        /// 0x38 and 0x40 give 14400 bytes and 9600 values. The stored DATABUFFER sizes include
        /// PAYLOAD_INDEX, and the raw byte arrays are sized back to the payload alone.
        /// </summary>
        private void BUFFER_SETUP_CHECK(byte[] buf, byte type)
        {
            switch (type)
            {
                case HEADER_2D: // 2D
                    if (!buffer_setup_2d)
                    {
                        DATA_INFO.DATABUFFER_SIZE_2D = buf[DATA_INFO.DATA_MSB] << 8 | buf[DATA_INFO.DATA_LSB];
                        // For example, 482 payload bytes give 241 samples.
                        DATA_INFO.DATASET_LENGTH_2D = (int)(DATA_INFO.DATABUFFER_SIZE_2D / 2.0);
                        DATA_INFO.DATABUFFER_SIZE_2D += RenvitraPacket.PAYLOAD_INDEX;
                        Trace.WriteLine($"[2D] DATA BUFFER SET-UP COMPLETED >> {DATA_INFO.DATABUFFER_SIZE_2D}, {DATA_INFO.DATASET_LENGTH_2D}");

                        DATA_INFO.distBufferFor2D = new byte[DATA_INFO.DATABUFFER_SIZE_2D - RenvitraPacket.PAYLOAD_INDEX];
                        DATA_INFO.DistBufferFor2D = new int[DATA_INFO.DATASET_LENGTH_2D];
                        DATA_INFO.TestBufferFor2D = new double[DATA_INFO.DATASET_LENGTH_2D];
                        buffer_setup_2d = true;
                    }
                    break;

                case HEADER_3D: // 3D
                    if (!buffer_setup_3d)
                    {
                        DATA_INFO.DATABUFFER_SIZE_3D = buf[DATA_INFO.DATA_MSB] << 8 | buf[DATA_INFO.DATA_LSB];
                        DATA_INFO.DATASET_LENGTH_3D = (int)(DATA_INFO.DATABUFFER_SIZE_3D * (2.0 / 3.0));
                        DATA_INFO.DATABUFFER_SIZE_3D += RenvitraPacket.PAYLOAD_INDEX;
                        Trace.WriteLine($"[3D] DATA BUFFER SET-UP COMPLETED >> {DATA_INFO.DATABUFFER_SIZE_3D}, {DATA_INFO.DATASET_LENGTH_3D}");

                        DATA_INFO.distBufferFor3D = new byte[DATA_INFO.DATABUFFER_SIZE_3D - RenvitraPacket.PAYLOAD_INDEX];
                        DATA_INFO.DistBufferFor3D = new int[DATA_INFO.DATASET_LENGTH_3D];
                        DATA_INFO.NewDistBufferFor3D = new int[DATA_INFO.DATASET_LENGTH_3D];
                        buffer_setup_3d = true;
                    }
                    break;
            }
        }
        #endregion

        #region DATA_STREAM
        // Data Collection
        private void ToReceive(object sender, RoutedEventArgs e)
        {
            // Starts streaming in the chosen mode. It resets the control flags so the buffers are
            // re-sized from the first packets, leaves debug decoding, enables both draw paths, and
            // sends the mode command: index 0 is 2D, 1 is 3D, anything else is dual. Only the dual
            // command gets a fresh checksum here; PayLoadClicked refreshes the 3D one.
            if (Port.IsOpen)
            {
                if (DisplayModeItems.SelectedIndex >= 0)
                {
                    DataControlInit();
                    DebugButtonClicked = false;
                    DrawingReady2D = true;
                    DrawingReady3D = true;

                    if (DisplayModeItems.SelectedIndex == 0)
                    {
                        PacketSend(RenvitraCommand.SendData2D);
                    }
                    else if (DisplayModeItems.SelectedIndex == 1)
                    {
                        PacketSend(RenvitraCommand.SendData3D);
                    }
                    else
                    {
                        ChecksumCalc(RenvitraCommand.DualMode);
                        PacketSend(RenvitraCommand.DualMode);
                    }
                }
                else
                {
                    System.Windows.MessageBox.Show("Please choose a display mode.");
                }
            }
        }

        /// <summary>
        /// Sends the stop command if the port is open; see StopDataPacket.
        /// </summary>
        private void ToStop(object sender, RoutedEventArgs e)
        {
            StopDataPacket();
        }

        /// <summary>
        /// Stops the current stream, then sends the debug command and switches the GL draw paths to
        /// 16-bit decoding until ToReceive runs again.
        /// </summary>
        private void ToDebug(object sender, RoutedEventArgs e)
        {
            if (Port.IsOpen)
            {
                if (DisplayModeItems.SelectedIndex >= 0)
                {
                    StopDataPacket();
                    ChecksumCalc(RenvitraCommand.Debug);
                    PacketSend(RenvitraCommand.Debug);
                    DebugButtonClicked = true;
                }
                else
                {
                    System.Windows.MessageBox.Show("Please choose a display mode.");
                }
            }
        }

        /// <summary>
        /// Flips the undistortion used by Drawing_3D; does nothing while the port is closed and
        /// asks for a mode when none is chosen.
        /// </summary>
        private void ToUndistort(object sender, RoutedEventArgs e)
        {
            if (Port.IsOpen)
            {
                if (DisplayModeItems.SelectedIndex >= 0)
                {
                    if (undistMode)
                    {
                        undistMode = false;
                    }
                    else
                    {
                        undistMode = true;
                    }
                }
                else
                {
                    System.Windows.MessageBox.Show("Please choose a display mode.");
                }
            }
        }

        /// <summary>
        /// Toggles byte 6 of the 3D start command between 0x00 and the value noted below and
        /// refreshes its checksum; the change takes effect the next time ToReceive sends that
        /// command. The code sets the check box itself to mirror the flag.
        /// </summary>
        private void PayLoadClicked(object sender, RoutedEventArgs e)
        {
            if (payLoadClicked)
            {
                PayLoadChange.IsChecked = false;
                payLoadClicked = false;
                RenvitraCommand.SendData3D[6] = 0x00;
            }
            else
            {
                PayLoadChange.IsChecked = true;
                payLoadClicked = true;
                RenvitraCommand.SendData3D[6] = 0x0E;        // 0b00001110 = 14
            }
            ChecksumCalc(RenvitraCommand.SendData3D);
        }
        #endregion

        #region PARAMETERS
        /// <summary>
        /// Starts with integration mode on, which disables manual entry.
        /// </summary>
        protected void IntegrationValueSetUp()
        {
            IntegrationModeON.IsChecked = true;
            IntegrationModePacket();
        }

        /// <summary>
        /// Keeps the ON and OFF boxes exclusive by hand: ON dims and disables the input and writes
        /// the minimum into it; otherwise the input is enabled and OFF is checked. Nothing is sent
        /// to the device here; IntegrationButton does that.
        /// </summary>
        private void IntegrationModePacket()
        {
            try
            {
                if (IntegrationModeON.IsChecked == true)
                {
                    PulseDurationText.Opacity = 0.3;
                    IntegrationInput.Opacity = 0.3;
                    IntegrationModeOFF.IsChecked = false;
                    IntegrationInput.IsEnabled = false;
                    IntegrationInput.Text = $"{RenvitraValue.INTEGRATION_MIN_VALUE}";
                }
                else
                {
                    PulseDurationText.Opacity = 1.0;
                    IntegrationInput.Opacity = 1.0;
                    IntegrationModeOFF.IsChecked = true;
                    IntegrationInput.IsEnabled = true;
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error (IntegrationModePacket) ==> " + ex.Message + "\n" + ex.StackTrace);
                if (RenvitraValue.saveErrorCode)
                {
                    ErrorLogging(ex);
                    ReadError();
                }
            }
        }

        private void IntegrationModeOnClicked(object sender, RoutedEventArgs e)
        {
            IntegrationModePacket();
        }

        private void IntegrationModeOFFClicked(object sender, RoutedEventArgs e)
        {
            IntegrationModePacket();
        }

        /// <summary>
        /// Clamps typed text into the integration range: empty text or a value below the minimum
        /// becomes INTEGRATION_MIN_VALUE, and a value above the maximum becomes
        /// INTEGRATION_MAX_VALUE. Non-numeric text makes Convert.ToInt32 throw, which is only
        /// traced and logged.
        /// </summary>
        private void IntegrationChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                if (String.IsNullOrEmpty(IntegrationInput.Text))
                {
                    IntegrationInput.Text = $"{RenvitraValue.INTEGRATION_MIN_VALUE}";
                }
                else if (Convert.ToInt32(RenvitraConversion.ValueFiltering(IntegrationInput.Text)) > RenvitraValue.INTEGRATION_MAX_VALUE)
                {
                    IntegrationInput.Text = $"{RenvitraValue.INTEGRATION_MAX_VALUE}";
                }
                else if (Convert.ToInt32(RenvitraConversion.ValueFiltering(IntegrationInput.Text)) < RenvitraValue.INTEGRATION_MIN_VALUE)
                {
                    IntegrationInput.Text = $"{RenvitraValue.INTEGRATION_MIN_VALUE}";
                }
                else
                {
                    IntegrationInput.Text = RenvitraConversion.ValueFiltering(IntegrationInput.Text);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error (IntegrationChanged) ==> " + ex.Message);
                if (RenvitraValue.saveErrorCode)
                {
                    ErrorLogging(ex);
                    ReadError();
                }
            }
        }

        /// <summary>
        /// Refused in 2D mode and when no mode is selected. Otherwise IntegrationValueSplitter
        /// packs the value and mode flags into bytes 6 and 7, the checksum is refreshed, and the
        /// packet is sent and its bytes traced.
        /// </summary>
        private void IntegrationButton(object sender, RoutedEventArgs e)
        {
            try
            {
                if(DisplayModeItems.SelectedIndex <= 0)
                {
                    System.Windows.MessageBox.Show("It is only eligible to control a pulse duration in either 3D or Dual mode.");
                }
                else
                {
                    var bytes = IntegrationValueSplitter(IntegrationInput.Text);

                    RenvitraCommand.IntegrationTime[6] = bytes[0];
                    RenvitraCommand.IntegrationTime[7] = bytes[1];

                    ChecksumCalc(RenvitraCommand.IntegrationTime);
                    PacketSend(RenvitraCommand.IntegrationTime);

                    foreach (var b in RenvitraCommand.IntegrationTime)
                    {
                        Trace.Write($"{b},");
                    }
                    Trace.WriteLine(" ==> INTEGRATION SETTING");
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error (IntegrationButton) ==> " + ex.Message + "\n" + ex.StackTrace);
                if (RenvitraValue.saveErrorCode)
                {
                    ErrorLogging(ex);
                    ReadError();
                }
            }
        }

        /// <summary>
        /// Raises the frequency by one, holding it at FREQUENCY_MAX_VALUE once it reaches that
        /// limit.
        /// </summary>
        private void Frequency_Up(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Convert.ToInt32(RenvitraConversion.NumCharFiltering(FrequencyValue.Text)) >= RenvitraValue.FREQUENCY_MAX_VALUE)
                {
                    FrequencyValue.Text = $"{RenvitraValue.FREQUENCY_MAX_VALUE}";
                }
                else
                {
                    FrequencyValue.Text = $"{Convert.ToInt32(RenvitraConversion.NumCharFiltering(FrequencyValue.Text)) + 1}";
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error (Frequency_Up) ==> " + ex.Message);
                if (RenvitraValue.saveErrorCode)
                {
                    ErrorLogging(ex);
                    ReadError();
                }
            }
        }

        /// <summary>
        /// Lowers the frequency by one, holding it at FREQUENCY_MIN_VALUE once it reaches that
        /// limit.
        /// </summary>
        private void Frequency_Down(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Convert.ToInt32(RenvitraConversion.NumCharFiltering(FrequencyValue.Text)) <= RenvitraValue.FREQUENCY_MIN_VALUE)
                {
                    FrequencyValue.Text = $"{RenvitraValue.FREQUENCY_MIN_VALUE}";
                }
                else
                {
                    FrequencyValue.Text = $"{Convert.ToInt32(RenvitraConversion.NumCharFiltering(FrequencyValue.Text)) - 1}";
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error (Frequency_Down) ==> " + ex.Message);
                if (RenvitraValue.saveErrorCode)
                {
                    ErrorLogging(ex);
                    ReadError();
                }
            }
        }

        /// <summary>
        /// Empty text becomes the minimum; other text is replaced by NumCharFiltering's result.
        /// </summary>
        private void FrequencyChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                if (String.IsNullOrEmpty(FrequencyValue.Text))
                {
                    FrequencyValue.Text = $"{RenvitraValue.FREQUENCY_MIN_VALUE}";
                }
                else
                {
                    FrequencyValue.Text = RenvitraConversion.NumCharFiltering(FrequencyValue.Text);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error (FrequencyChanged) ==> " + ex.Message);
                if (RenvitraValue.saveErrorCode)
                {
                    ErrorLogging(ex);
                    ReadError();
                }
            }
        }

        /// <summary>
        /// Only the upper limit is checked here. The value goes into byte 6 of FrequencyPacket, and
        /// Convert.ToByte throws for anything outside 0–255, which the catch logs.
        /// </summary>
        private void FrequencyButton(object sender, RoutedEventArgs e)
        {
            try
            {
                if (Convert.ToInt32(RenvitraConversion.ValueFiltering(FrequencyValue.Text)) > RenvitraValue.FREQUENCY_MAX_VALUE)
                {
                    System.Windows.MessageBox.Show("It allows only in case of a value between +0 and +15.");
                }
                else
                {
                    RenvitraCommand.FrequencyPacket[6] = Convert.ToByte(Convert.ToInt32(RenvitraConversion.ValueFiltering(FrequencyValue.Text)));
                    ChecksumCalc(RenvitraCommand.FrequencyPacket);
                    PacketSend(RenvitraCommand.FrequencyPacket);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error (FrequencyButton) ==> " + ex.Message + "\n" + ex.StackTrace);
                if (RenvitraValue.saveErrorCode)
                {
                    ErrorLogging(ex);
                    ReadError();
                }
            }
        }

        /// <summary>
        /// Increments first, then clamps to SENSITIVITY_MAX_VALUE, so the box does not stay above
        /// the maximum after a click.
        /// </summary>
        private void Sensitivity_Up(object sender, RoutedEventArgs e)
        {
            try
            {
                SensitivityValue.Text = $"{Convert.ToInt32(RenvitraConversion.NumCharFiltering(SensitivityValue.Text)) + 1}";
                if (Convert.ToInt32(RenvitraConversion.NumCharFiltering(SensitivityValue.Text)) > RenvitraValue.SENSITIVITY_MAX_VALUE)
                {
                    SensitivityValue.Text = $"{RenvitraValue.SENSITIVITY_MAX_VALUE}";
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error (Sensitivity_Up) ==> " + ex.Message);
                if (RenvitraValue.saveErrorCode)
                {
                    ErrorLogging(ex);
                    ReadError();
                }
            }
        }

        /// <summary>
        /// Decrements first, then clamps to SENSITIVITY_MIN_VALUE.
        /// </summary>
        private void Sensitivity_Down(object sender, RoutedEventArgs e)
        {
            try
            {
                SensitivityValue.Text = $"{Convert.ToInt32(RenvitraConversion.NumCharFiltering(SensitivityValue.Text)) - 1}";
                if (Convert.ToInt32(RenvitraConversion.NumCharFiltering(SensitivityValue.Text)) < RenvitraValue.SENSITIVITY_MIN_VALUE)
                {
                    SensitivityValue.Text = $"{RenvitraValue.SENSITIVITY_MIN_VALUE}";
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error (Sensitivity_Down) ==> " + ex.Message);
                if (RenvitraValue.saveErrorCode)
                {
                    ErrorLogging(ex);
                    ReadError();
                }
            }
        }

        private void SensitivityChanged(object sender, RoutedEventArgs e)
        {
            try
            {
                if (String.IsNullOrEmpty(SensitivityValue.Text))
                {
                    SensitivityValue.Text = $"{RenvitraValue.SENSITIVITY_MIN_VALUE}";
                }
                else
                {
                    SensitivityValue.Text = RenvitraConversion.NumCharFiltering(SensitivityValue.Text);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error (SensitivityChanged) ==> " + ex.Message);
                if (RenvitraValue.saveErrorCode)
                {
                    ErrorLogging(ex);
                    ReadError();
                }
            }
        }

        /// <summary>
        /// Checked against both limits before the byte is placed at index 6 of SensitivityPacket
        /// and sent with a fresh checksum.
        /// </summary>
        private void SensitivityButton(object sender, RoutedEventArgs e)
        {
            try
            {
                int tmpSensitivity = Convert.ToInt32(RenvitraConversion.ValueFiltering(SensitivityValue.Text));
                if(tmpSensitivity < RenvitraValue.SENSITIVITY_MIN_VALUE || tmpSensitivity > RenvitraValue.SENSITIVITY_MAX_VALUE)
                {
                    System.Windows.MessageBox.Show("It allows only in case of a value between +10 and +250.");
                }
                else
                {
                    RenvitraCommand.SensitivityPacket[6] = Convert.ToByte(tmpSensitivity);
                    ChecksumCalc(RenvitraCommand.SensitivityPacket);
                    PacketSend(RenvitraCommand.SensitivityPacket);
                }
            }
            catch (Exception ex)
            {
                Trace.WriteLine("Error (SensitivityButton) ==> " + ex.Message + "\n" + ex.StackTrace);
                if (RenvitraValue.saveErrorCode)
                {
                    ErrorLogging(ex);
                    ReadError();
                }
            }
        }

        /// <summary>
        /// Sets the point size that the GL draw paths pass to gl.PointSize on their next pass.
        /// </summary>
        private void PointCloudPixelSizes_SelectionChanged(object sender, SelectionChangedEventArgs e)
        {
            RenvitraGlValue.PIXELSIZE = (float)Convert.ToDouble(RenvitraConversion.ValueFiltering($"{PointCloudPixelSizes.SelectedItem}"));
        }

        /// <summary>
        /// Starts logging: creates the log root on the desktop and names the 2D and 3D files after
        /// the current timestamp; the drawing methods create the per-mode subfolders on their first
        /// write. Before the first timer tick currentTime is null, so the file names are just the
        /// suffixes.
        /// </summary>
        private void LogWriteButton(object sender, RoutedEventArgs e)
        {
            try
            {
                desktopPath = Environment.GetFolderPath(Environment.SpecialFolder.Desktop);
                logPath = System.IO.Path.Combine(desktopPath, "RenvitraLidar_D1_Log");

                if (!Directory.Exists(logPath))
                {
                    Directory.CreateDirectory(logPath);
                }

                timeStamp_2D_Log = System.IO.Path.Combine(System.IO.Path.Combine(logPath, "2D"), currentTime + "_2D.txt");
                timeStamp_3D_Log = System.IO.Path.Combine(System.IO.Path.Combine(logPath, "3D"), currentTime + "_3D.txt");
                TimeToWriteLog = true;
            }
            catch(Exception ex)
            {
                Trace.WriteLine("Error (LogWriteButton) ==> " + ex.Message + "\n" + ex.StackTrace);
                if (RenvitraValue.saveErrorCode)
                {
                    ErrorLogging(ex);
                    ReadError();
                }
            }
        }

        /// <summary>
        /// Stops appending; DataControlInit also clears the flag on every start and stop.
        /// </summary>
        private void LogStopButton(object sender, RoutedEventArgs e)
        {
            TimeToWriteLog = false;
        }
        #endregion

        #region ExceptionHandling
        /// <summary>
        /// Appends a framed entry with the message, stack trace and start and end times to a fixed
        /// log file, creating the file first if absent; the catch blocks call it when saveErrorCode
        /// is true.
        /// </summary>
        public static void ErrorLogging(Exception ex)
        {
            string strPath = @"D:\RenvitraViewerErrorLog.txt";

            if (!File.Exists(strPath))
            {
                File.Create(strPath).Dispose();
            }

            using (StreamWriter sw = File.AppendText(strPath))
            {
                sw.WriteLine("=============Error Logging ===========");
                sw.WriteLine("===========Start============= " + DateTime.Now);
                sw.WriteLine("Error Message: " + ex.Message);
                sw.WriteLine("Stack Trace: " + ex.StackTrace);
                sw.WriteLine("===========End============= " + DateTime.Now);
            }
        }

        /// <summary>
        /// Echoes the whole error log to the console after each logged error.
        /// </summary>
        public static void ReadError()
        {
            using (StreamReader sr = new StreamReader(@"D:\RenvitraViewerErrorLog.txt"))
            {
                string line;
                while ((line = sr.ReadLine()) != null)
                {
                    Console.WriteLine(line);
                }
            }
        }
        #endregion

        #region PACKET_CALCULATION
        /// <summary>
        /// XORs every byte from index 3 up to the second-to-last and stores the result in the last
        /// byte, so the three leading bytes are excluded. If bytes 3 to n−2 are 0x02, 0x05 and
        /// 0x10, the checksum is 0x17. The array is changed in place, so this must run after each
        /// field edit and before PacketSend.
        /// </summary>
        private void ChecksumCalc(byte[] dataSet)
        {
            csResult = 0x00;

            for (int i = 3; i < dataSet.Length - 1; i++)
            {
                csResult ^= dataSet[i];
            }
            dataSet[dataSet.Length - 1] = csResult;
        }

        /// <summary>
        /// Writes the whole array in one call; SerialPort.Write throws when the port is not open,
        /// and each caller either checks IsOpen first or sits inside a try block.
        /// </summary>
        private void PacketSend(byte[] dataSet)
        {
            Port.Write(dataSet, 0, dataSet.Length);
        }
        #endregion

        #region USER_DEFINED_METHODS
        /// <summary>
        /// Multiplies by π/HalfAngle; the same factor appears inline in Drawing_2D and
        /// DrawTestDegree.
        /// </summary>
        private double DegreeToRadian(double Angle)
        {
            return Angle * (Math.PI / RenvitraValue.HalfAngle);
        }

        /// <summary>
        /// Packs the integration value into two bytes: the low byte unchanged, and the high byte
        /// with its top bit replaced by the mode (0 for 3D, 1 for dual) and the next bit by the
        /// integration mode (0 when ON is checked, 1 when unchecked). For 1000 (0x03E8) in dual
        /// mode with integration off, the bytes are 0xE8 and 0xC3. Bits 14 and 15 of the value are
        /// lost.
        /// </summary>
        private byte[] IntegrationValueSplitter(string s)
        {
            var value = Convert.ToInt32(RenvitraConversion.NumCharFiltering(s));
            byte n1 = (byte)(value & 0xFF);
            byte n2 = (byte)(((uint)(value & 0xFF00)) >> 8);
             
            var convertedStr1 = Convert.ToString(n1, 2).PadLeft(8, '0');
            var convertedStr2 = Convert.ToString(n2, 2).PadLeft(8, '0');

            string tempValue = string.Empty;

            for(int i = 0; i < convertedStr2.Length; i++)
            {
                if (i == 0)
                {
                    switch (DisplayModeItems.SelectedIndex)
                    {
                        case 1: // Only 3D mode
                            tempValue += "0";
                            break;
                        case 2: // Dual mode
                            tempValue += "1";
                            break;
                    }
                }
                else if (i == 1)
                {
                    if (IntegrationModeON.IsChecked == true)
                    {
                        tempValue += "0";
                    }
                    else if (IntegrationModeON.IsChecked.HasValue)
                    {
                        tempValue += "1";
                    }
                }
                else
                {
                    tempValue += $"{convertedStr2[i]}";
                }
            }
            n2 = Convert.ToByte(tempValue, 2);

            return new byte[] { n1, n2 };
        }

        /// <summary>
        /// Creates a small white label showing d with group separators in the current culture (for
        /// example 15,000), its top-left at (x, y); the zoom code parses this text back.
        /// </summary>
        private System.Windows.Controls.TextBlock Distances(double x, double y, double d)
        {
            var tB = new System.Windows.Controls.TextBlock()
            {
                Text = $"{d:#,0}",
                FontSize = 10,
                HorizontalAlignment = HorizontalAlignment.Right,
                Foreground = System.Windows.Media.Brushes.White
            };
            Canvas.SetLeft(tB, x);
            Canvas.SetTop(tB, y);

            return tB;
        }

        /// <summary>
        /// Builds a dotted blue arc from the left point to the right point, clockwise with the
        /// given radius and the short way round, so between two points at the same height it bulges
        /// upward. A dash of 0.25 with a gap of 3 and round caps draws a row of dots.
        /// </summary>
        private System.Windows.Shapes.Path DrawingArc(double Size, double LeftX, double LeftY, double RightX, double RightY)
        {
            var arcSegment = new ArcSegment()
            {
                Point = new Point(RightX, RightY),
                Size = new System.Windows.Size(Size, Size),
                RotationAngle = 0.0,
                IsLargeArc = false,
                SweepDirection = SweepDirection.Clockwise,
                IsStroked = true
            };

            var seg = new PathSegmentCollection();
            seg.Add(arcSegment);

            var pathFigure = new PathFigure();
            pathFigure.StartPoint = new Point(LeftX, LeftY);
            pathFigure.Segments = seg;

            var figures = new PathFigureCollection();
            figures.Add(pathFigure);

            var pathGeometry = new PathGeometry();
            pathGeometry.Figures = figures;

            var arc = new System.Windows.Shapes.Path()
            {
                Fill = System.Windows.Media.Brushes.Transparent,
                Stroke = System.Windows.Media.Brushes.Blue,
                StrokeThickness = 2,

                StrokeEndLineCap = PenLineCap.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeDashCap = PenLineCap.Round
            };
            arc.StrokeDashArray = new DoubleCollection() { 0.25, 3.0 };

            arc.Data = pathGeometry;
            Panel.SetZIndex(arc, 2);

            return arc;
        }

        /// <summary>
        /// Loads the image at Source and shows it small and half-transparent at the bottom right.
        /// </summary>
        private void FendefenBIMain(string Source)
        {
            FormatConvertedBitmap fendefenLogo = new FormatConvertedBitmap();
            fendefenLogo.BeginInit();

            fendefenLogo.Source = new BitmapImage(new Uri(Source, UriKind.RelativeOrAbsolute));
            fendefenLogo.EndInit();

            FendefenBI.Source = fendefenLogo;
            FendefenBI.Height = 35;
            FendefenBI.Opacity = 0.5;
            FendefenBI.HorizontalAlignment = HorizontalAlignment.Right;
            FendefenBI.VerticalAlignment = VerticalAlignment.Bottom;
        }

        /// <summary>
        /// Shows two greyscale copies of the image. Gray32Float has no alpha channel, so the
        /// original image serves as an opacity mask to keep its transparent areas; one large, faint
        /// copy is centred and a smaller one sits at the bottom left.
        /// </summary>
        private void FendefenBIWatermark(string Source)
        {
            BitmapImage fendefenLogo = new BitmapImage(new Uri(Source, UriKind.RelativeOrAbsolute));
            ImageBrush imgBrush = new ImageBrush(fendefenLogo);
            FormatConvertedBitmap newImage = new FormatConvertedBitmap();
            newImage.BeginInit();
            newImage.Source = fendefenLogo;
            newImage.DestinationFormat = PixelFormats.Gray32Float;
            newImage.EndInit();

            FendefenWatermark.Source = newImage;
            FendefenWatermark.OpacityMask = imgBrush;
            FendefenWatermark.Width = 350;
            FendefenWatermark.Opacity = 0.3;
            FendefenWatermark.HorizontalAlignment = HorizontalAlignment.Center;

            FendefenWatermark2.Source = newImage;
            FendefenWatermark2.OpacityMask = imgBrush;
            FendefenWatermark2.Margin = new Thickness(5, 0, 5, 13);
            FendefenWatermark2.Width = 130;
            FendefenWatermark2.Opacity = 0.7;
            FendefenWatermark2.HorizontalAlignment = HorizontalAlignment.Left;
            FendefenWatermark2.VerticalAlignment = VerticalAlignment.Bottom;
        }

        /// <summary>
        /// Drops pending input and output, sends the stop command, and clears the control flags so
        /// the next start re-sizes the buffers and logging stays off until re-enabled.
        /// </summary>
        private void StopDataPacket()
        {
            if (Port.IsOpen)
            {
                Port.DiscardOutBuffer();
                Port.DiscardInBuffer();
                Port.BaseStream.Flush();
                PacketSend(RenvitraCommand.StopData);
                DataControlInit();
            }
        }

        /// <summary>
        /// Stops the device stream before closing and disposing the port; PortConnection later
        /// reopens the same Port object.
        /// </summary>
        private void PortClosing()
        {   
            if (Port.IsOpen)
            {
                StopDataPacket();
                Port.Close();
                Port.Dispose();
            }
        }
        #endregion

        #region ANGLE_TEST
        /// <summary>
        /// Turns the fixed 160×60 distance grid into coloured points. transformPixel maps each
        /// pixel and raw distance to (ox, oy, oz), and the depth oz selects the colour entry,
        /// clamped to the last. Points whose raw distance is at or above DISTANCE_MAX_VALUE_3D are
        /// skipped. Y and Z are negated so rows go down and depth points along −Z, and w = 2 halves
        /// every coordinate after the homogeneous divide.
        /// </summary>
        private void MappingPointCloud(ref OpenGL gl, ref UInt16 [] DistanceBuffer, int BuffWidth, int BuffHeight, 
            float cx, float cy, float f)
        {
            UInt16 xMin = 0;
            UInt32 yMin = 0;
            UInt16 xMax = 160;
            UInt16 yMax = 60;
            // Distance span per colour entry, as in Drawing_3D.
            double result = RenvitraValue.DISTANCE_MAX_VALUE_3D / brushColorListCopied.Count;
            double ox = 0.0;
            double oy = 0.0;
            double oz = 0.0;
            int count = 0;

            for (uint y = yMin; y < yMax; ++y)
            {
                for (uint x = xMin; x < xMax; ++x)
                {
                    pDistortion.transformPixel(x, y, DistanceBuffer[count], ref ox, ref oy, ref oz);

                    int num = (int)(oz / result) >= (brushColorListCopied.Count - 1) ? (brushColorListCopied.Count - 1) : (int)(oz / result);
                    num = num % brushColorListCopied.Count;

                    if (DistanceBuffer[count] < RenvitraValue.DISTANCE_MAX_VALUE_3D)
                    {
                        gl.Color((brushColorListCopied[num].R / 255.0), (brushColorListCopied[num].G / 255.0), (brushColorListCopied[num].B / 255.0));
                        gl.Vertex4f((float)(ox), (float)(-oy), (float)(-oz), 2);
                    }

                    // count walks the buffer row by row in step with x and y.
                    ++count;
                }
            }
        }

        /// <summary>
        /// Replaces the custom-angle text with its ValueFiltering result and moves the caret to the
        /// end.
        /// </summary>
        private void AngleChanged(object sender, TextChangedEventArgs e)
        {
            testAngle.CaretIndex = testDegree.SelectionStart;
            testAngle.SelectionStart = testAngle.Text.Length;
            testAngle.Text = RenvitraConversion.ValueFiltering(testAngle.Text) ?? "";
        }

        /// <summary>
        /// Toggles a custom fan angle. Turning it on writes the testAngle value into MaxAngleText
        /// with a fixed range of 15000 mm; turning it off re-runs DeviceModelChanged to restore the
        /// model's values. DisplayPrep then rebuilds the fan from those texts.
        /// </summary>
        private void AngleCustomisationClicked(object sender, RoutedEventArgs e)
        {
            if (angleCustomisationCheck)
            {
                AngleCustomisation.IsChecked = false;
                angleCustomisationCheck = false;
                DeviceModelChanged(DeviceModelItems, null);
            }
            else
            {
                AngleCustomisation.IsChecked = true;
                angleCustomisationCheck = true;
                MaxAngleText.Text = $"{testAngle.Text} ˚";
                MaxDistanceText.Text = $"{15000} ㎜";
            }
            DisplayPrep();
        }

        /// <summary>
        /// Shows the typed angle as two debug lines on either side of the fan's centre. If
        /// filtering changed the text, it is rewritten, which raises this event again with the
        /// filtered text; empty text draws at 0. Values beyond half the fan are capped, so with a
        /// 120° fan, 75 becomes 60, and the sign is ignored.
        /// </summary>
        private void DegreeChanged(object sender, TextChangedEventArgs e)
        {
            testDegree.CaretIndex = testDegree.SelectionStart;
            double degree = BaseAngle / 2;
            string tempStr = RenvitraConversion.ValueFiltering(testDegree.Text);

            if (testDegree.Text != tempStr)
            {
                testDegree.Text = tempStr;
            }
            else if (String.IsNullOrEmpty(testDegree.Text))
            {
                DrawTestDegree(0);
            }
            else
            {
                double tempDegree = Math.Abs(double.Parse(tempStr));

                if (tempDegree > degree)
                {
                    testDegree.Text = $"{degree}";
                    testDegree.SelectionStart = testDegree.Text.Length;
                }
                else
                {
                    DrawTestDegree(tempDegree);
                }
            }
        }

        /// <summary>
        /// Both lines start at the fan origin and end on the outer arc at ±degree from the
        /// vertical: at 30° with a radius of 200, the ends are 100 pixels left and right of the
        /// origin and about 173 pixels above it.
        /// </summary>
        private void DrawTestDegree(double degree)
        {
            var val = (degree) * (Math.PI / RenvitraValue.HalfAngle);

            var y = FSStartY - Math.Cos(val) * BaseRadius;
            var xFromLeft = FSStartX - Math.Sin(val) * BaseRadius;
            var xFromRight = FSStartX + Math.Sin(val) * BaseRadius;

            DebugLeftStartPoint.StartPoint = new Point(FSStartX, FSStartY);
            DebugLeftPoint.Point = new Point(xFromLeft, y);

            DebugRightStartPoint.StartPoint = new Point(FSStartX, FSStartY);
            DebugRightPoint.Point = new Point(xFromRight, y);
        }
        #endregion

        #region PROGRAM_END
        /// <summary>
        /// Stops the device stream before the window goes away.
        /// </summary>
        private void WindowClosing(object sender, CancelEventArgs e)
        {
            StopDataPacket();
        }

        /// <summary>
        /// Ends the process, which also ends the endless receiver thread.
        /// </summary>
        private void WindowClosed(object sender, EventArgs e)
        {
            System.Environment.Exit(0);
        }
        #endregion
    }
}
