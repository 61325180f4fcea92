/*
 * Runs a two-camera barcode station. OpenCamera picks two MvCamCtrl cameras by the IPs in app
 * settings and sets both to software trigger. A DispatcherTimer polls a PLC over Modbus RTU every
 * 500 ms, and a set register bit triggers the matching camera. A frame from m_MyCamera is decoded
 * for CODE_128 inside the IMAGEINFO rectangles, shown, saved as JPEG and inserted as a SCAN_MIAN
 * row whose GUID is queued. A frame from m_MyCamera2 is saved and its path written into the row of
 * the oldest queued GUID, so the two cameras' frames are paired in arrival order. Frame work runs
 * on pool threads and reaches the UI through the Dispatcher.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics.Eventing.Reader;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using QuariVio.Commons;
using MvCamCtrl.NET;
using ZXing;
using ZXing.Common;
using Encoder = System.Drawing.Imaging.Encoder;
using Application = System.Windows.Application;
using System.Windows.Input;
using GARVOZA.DBUtility;
using System.Data.SqlClient;
using Modbus.Device;
using System.IO.Ports;
using Modbus.Serial;
using Modbus.IO;
using System.Windows.Threading;
using System.Data;
using System.Threading.Tasks;


namespace QuariVio.ViewModel
{
    public class MianWindowViewModel : INotifyPropertyChanged
    {

        private bool video1State;
        /// <summary>
        /// Set true only when OpenCamera gets through every step and a GigE device matched the
        /// VideoIP1 setting.
        /// </summary>
        public bool Video1State
        {
            get => video1State;
            set { video1State = value; OnPropertyChanged(nameof(Video1State)); }
        }

        private bool video2State;
        /// <summary>
        /// Set true only when OpenCamera gets through every step and a GigE device matched the
        /// VideoIP2 setting.
        /// </summary>
        public bool Video2State
        {
            get => video2State;
            set { video2State = value; OnPropertyChanged(nameof(Video2State)); }
        }

        private bool readerState;
        /// <summary>
        /// True after a frame in which no region decoded, and false after a successful decode.
        /// </summary>
        public bool ReaderState
        {
            get => readerState;
            set { readerState = value; OnPropertyChanged(nameof(ReaderState)); }
        }

        private string readerText;
        /// <summary>
        /// Holds the decoded text, or the not-found message when no region decoded.
        /// </summary>
        public string ReaderText
        {
            get => readerText;
            set { readerText = value; OnPropertyChanged(nameof(ReaderText)); }
        }

        /// <summary>
        /// The current frame's decoded text, or "" when nothing decoded. This is what gets written
        /// to the database, so the not-found message shown in ReaderText never reaches the goodcode
        /// column.
        /// </summary>
        private string readerText_temp;

        private string readerTextTime;
        /// <summary>
        /// Shows how long the decoder setup and region loop took, for example "0.153 秒".
        /// </summary>
        public string ReaderTextTime
        {
            get => readerTextTime;
            set { readerTextTime = value; OnPropertyChanged(nameof(ReaderTextTime)); }
        }

        private ImageSource _imageSource;
        public ImageSource ImageSource
        {
            get => _imageSource;
            set
            {
                if (_imageSource != value)
                {
                    // 如果有旧的资源，先进行清理
                    if (_imageSource is BitmapSource oldBitmapSource)
                    {
                        DisposeBitmapSource(oldBitmapSource);
                    }

                    _imageSource = value;
                    OnPropertyChanged(nameof(ImageSource));
                }
            }
        }

        private void DisposeBitmapSource(BitmapSource bitmapSource)
        {
            if (bitmapSource is IDisposable disposableBitmapSource)
            {
                disposableBitmapSource.Dispose();
            }
        }



        private ImageSource _imageSource2;
        /// <summary>
        /// Shows the latest m_MyCamera2 frame. Change is raised only when a new reference is
        /// assigned.
        /// </summary>
        public ImageSource ImageSource2
        {
            get => _imageSource2;
            set
            {
                if (_imageSource2 != value)
                {
                    _imageSource2 = value;
                    OnPropertyChanged(nameof(ImageSource2));
                }
            }
        }

        private ICommand buttonGatherCommand;
        /// <summary>
        /// Created on first access and reused after that. It runs TriggerExec.
        /// </summary>
        public ICommand ButtonGatherCommand => buttonGatherCommand ?? (buttonGatherCommand = new RelayCommand(TriggerExec));

        private ICommand buttonCloseCommand;
        /// <summary>
        /// Created on first access and reused after that. It runs CloseCamera.
        /// </summary>
        public ICommand ButtonCloseCommand => buttonCloseCommand ?? (buttonCloseCommand = new RelayCommand(CloseCamera));

        private void CloseCamera()
        {
            // Both cameras stop grabbing, so a later trigger reads no frame, and both handles are
            // closed and destroyed.
            m_bGrabbing = false;
            m_bGrabbing2 = false;
            m_MyCamera.MV_CC_StopGrabbing_NET();
            m_MyCamera.MV_CC_CloseDevice_NET();
            m_MyCamera.MV_CC_DestroyDevice_NET();
            m_MyCamera2.MV_CC_StopGrabbing_NET();
            m_MyCamera2.MV_CC_CloseDevice_NET();
            m_MyCamera2.MV_CC_DestroyDevice_NET();
        }

        /// <summary>
        /// 相机连接
        /// </summary>
        private void OpenCamera()
        {
            string leftCameraIP = SetUpViewModel.GetSetting("VideoIP1");  // 设置左相机IP
            string rightCameraIP = SetUpViewModel.GetSetting("VideoIP2"); // 设置右相机IP

            bool isLeftCameraConnected = false;
            bool isRightCameraConnected = false;

            // ch:枚举设备 | en:Enum device
            GC.Collect();
            m_stDeviceList.nDeviceNum = 0;
            int nRet = MyCamera.MV_CC_EnumDevices_NET(MyCamera.MV_GIGE_DEVICE | MyCamera.MV_USB_DEVICE, ref m_stDeviceList);
            if (MyCamera.MV_OK != nRet)
            {
                MessageBox.Show("MV_CC_EnumDevices_NET 初始化失败: " + nRet.ToString());
                return;
            }

            MyCamera.MV_CC_DEVICE_INFO m_stLeftDeviceInfo = new MyCamera.MV_CC_DEVICE_INFO();
            MyCamera.MV_CC_DEVICE_INFO m_stRightDeviceInfo = new MyCamera.MV_CC_DEVICE_INFO();

            // 获取每个设备的IP
            for (Int32 i = 0; i < m_stDeviceList.nDeviceNum; i++)
            {
                // Only GigE entries can match a configured IP, so USB devices found by the
                // enumeration are never used. If both settings hold the same IP, both device infos
                // point at the same device.
                MyCamera.MV_CC_DEVICE_INFO device = (MyCamera.MV_CC_DEVICE_INFO)System.Runtime.InteropServices.Marshal.PtrToStructure(m_stDeviceList.pDeviceInfo[i], typeof(MyCamera.MV_CC_DEVICE_INFO));

                if (device.nTLayerType == MyCamera.MV_GIGE_DEVICE)
                {
                    MyCamera.MV_GIGE_DEVICE_INFO_EX deviceInfo = (MyCamera.MV_GIGE_DEVICE_INFO_EX)MyCamera.ByteToStruct(device.SpecialInfo.stGigEInfo, typeof(MyCamera.MV_GIGE_DEVICE_INFO_EX));
                    string IptxtInfo = string.Format("{0}.{1}.{2}.{3}", deviceInfo.nCurrentIp >> 24 & 255, deviceInfo.nCurrentIp >> 16 & 255, deviceInfo.nCurrentIp >> 8 & 255, deviceInfo.nCurrentIp >> 0 & 255);
                    //先选择左相机
                    if (IptxtInfo == leftCameraIP)
                    {
                        m_stLeftDeviceInfo = (MyCamera.MV_CC_DEVICE_INFO)System.Runtime.InteropServices.Marshal.PtrToStructure(m_stDeviceList.pDeviceInfo[i], typeof(MyCamera.MV_CC_DEVICE_INFO));
                        isLeftCameraConnected = true;
                    }
                    //先选择右相机
                    if (IptxtInfo == rightCameraIP)
                    {
                        m_stRightDeviceInfo = (MyCamera.MV_CC_DEVICE_INFO)System.Runtime.InteropServices.Marshal.PtrToStructure(m_stDeviceList.pDeviceInfo[i], typeof(MyCamera.MV_CC_DEVICE_INFO));
                        isRightCameraConnected = true;
                    }
                }
            }

            // ch:实例化相机 | en:Instantiate camera
            if (m_MyCamera == null)
            {
                m_MyCamera = new MyCamera();
                if (null == m_MyCamera)
                {
                    return;
                }
            }

            // ch:实例化相机 | en:Instantiate camera
            if (m_MyCamera2 == null)
            {
                m_MyCamera2 = new MyCamera();
                if (null == m_MyCamera2)
                {
                    return;
                }
            }


            // 相机1

            // ch:创建设备 | en:Create device
            nRet = m_MyCamera.MV_CC_CreateDevice_NET(ref m_stLeftDeviceInfo);
            // Create failures return without a message, and Video1State and Video2State stay
            // false. If the second create fails, the first camera is closed and destroyed.
            if (nRet != MyCamera.MV_OK)
            {
                return;
            }

            // ch:打开设备 | en:Open device
            nRet = m_MyCamera.MV_CC_OpenDevice_NET();
            // When the first camera fails to open, both handles are closed and destroyed.
            // Video1State and Video2State stay false.
            if (nRet != MyCamera.MV_OK)
            {
                m_MyCamera.MV_CC_CloseDevice_NET();
                m_MyCamera.MV_CC_DestroyDevice_NET();
                m_MyCamera2.MV_CC_CloseDevice_NET();
                m_MyCamera2.MV_CC_DestroyDevice_NET();
                return;
            }

            // 相机2

            // ch:创建设备 | en:Create device
            nRet = m_MyCamera2.MV_CC_CreateDevice_NET(ref m_stRightDeviceInfo);
            if (nRet != MyCamera.MV_OK)
            {
                m_MyCamera.MV_CC_CloseDevice_NET();
                m_MyCamera.MV_CC_DestroyDevice_NET();
                return;
            }

            // ch:打开设备 | en:Open device
            nRet = m_MyCamera2.MV_CC_OpenDevice_NET();
            if (nRet != MyCamera.MV_OK)
            {
                m_MyCamera.MV_CC_CloseDevice_NET();
                m_MyCamera.MV_CC_DestroyDevice_NET();
                m_MyCamera2.MV_CC_CloseDevice_NET();
                m_MyCamera2.MV_CC_DestroyDevice_NET();
                return;
            }
            // 设置最佳网络包大小
            if (m_stLeftDeviceInfo.nTLayerType == MyCamera.MV_GIGE_DEVICE)
            {
                // Packet size is tuned only for GigE devices. A non-positive size or a failed set
                // shows a message, but opening goes on.
                int nPacketSize = m_MyCamera.MV_CC_GetOptimalPacketSize_NET();
                if (nPacketSize > 0)
                {
                    nRet = m_MyCamera.MV_CC_SetIntValueEx_NET("GevSCPSPacketSize", nPacketSize);
                    if (nRet != MyCamera.MV_OK)
                    {
                        MessageBox.Show("MV_CC_SetIntValueEx_NET 初始化失败: " + nRet.ToString());
                    }
                }
                else
                {
                    MessageBox.Show("MV_CC_SetIntValueEx_NET 初始化失败: " + nPacketSize.ToString());
                }
            }

            // 设置最佳网络包大小
            if (m_stRightDeviceInfo.nTLayerType == MyCamera.MV_GIGE_DEVICE)
            {
                int nPacketSize = m_MyCamera2.MV_CC_GetOptimalPacketSize_NET();
                if (nPacketSize > 0)
                {
                    nRet = m_MyCamera2.MV_CC_SetIntValueEx_NET("GevSCPSPacketSize", nPacketSize);
                    if (nRet != MyCamera.MV_OK)
                    {
                        MessageBox.Show("MV_CC_SetIntValueEx_NET 初始化失败: " + nRet.ToString());
                    }
                }
                else
                {
                    MessageBox.Show("MV_CC_SetIntValueEx_NET 初始化失败: " + nPacketSize.ToString());
                }
            }

            // Continuous acquisition with a software trigger source means a camera yields a frame
            // only after a TriggerSoftware command. TriggerExec and TriggerExec_Left send that
            // command.
            m_MyCamera.MV_CC_SetEnumValue_NET("AcquisitionMode", (uint)MyCamera.MV_CAM_ACQUISITION_MODE.MV_ACQ_MODE_CONTINUOUS);
            m_MyCamera.MV_CC_SetEnumValue_NET("TriggerMode", (uint)MyCamera.MV_CAM_TRIGGER_MODE.MV_TRIGGER_MODE_ON);
            m_MyCamera.MV_CC_SetEnumValue_NET("TriggerSource",(uint)MyCamera.MV_CAM_TRIGGER_SOURCE.MV_TRIGGER_SOURCE_SOFTWARE);

            m_MyCamera2.MV_CC_SetEnumValue_NET("AcquisitionMode", (uint)MyCamera.MV_CAM_ACQUISITION_MODE.MV_ACQ_MODE_CONTINUOUS);
            m_MyCamera2.MV_CC_SetEnumValue_NET("TriggerMode", (uint)MyCamera.MV_CAM_TRIGGER_MODE.MV_TRIGGER_MODE_ON);
            m_MyCamera2.MV_CC_SetEnumValue_NET("TriggerSource", (uint)MyCamera.MV_CAM_TRIGGER_SOURCE.MV_TRIGGER_SOURCE_SOFTWARE);

            // ch:开始取流 | en:Start grab image
            m_bGrabbing = true;
            m_bGrabbing2 = true;

            // The grabbing flags are set before StartGrabbing and cleared when it fails. The
            // trigger methods check them before fetching a frame.
            nRet = m_MyCamera.MV_CC_StartGrabbing_NET();
            if (nRet != MyCamera.MV_OK)
            {
                m_bGrabbing = false;
                MessageBox.Show("MV_CC_StartGrabbing_NET 初始化失败: " + nRet.ToString());
                return;
            }

            nRet = m_MyCamera2.MV_CC_StartGrabbing_NET();
            if (nRet != MyCamera.MV_OK)
            {
                m_bGrabbing2 = false;
                MessageBox.Show("MV_CC_StartGrabbing_NET 初始化失败: " + nRet.ToString());
                return;
            }

            // Reached only when both cameras have started grabbing. Each state also needs its IP
            // to have matched during enumeration.
            if (isLeftCameraConnected == true)
                Video1State = true;
            if (isRightCameraConnected == true)
                Video2State = true;
        }
        /// <summary>
        /// 左相机读码
        /// </summary>
        public void ReceiveThreadProcess()
         {
            // Handles one frame from m_MyCamera: decode, insert its row, queue the GUID, then save
            // the JPEG. The SDK buffer is freed in finally on every path that got a frame.
            MyCamera.MV_FRAME_OUT stFrameOut = new MyCamera.MV_FRAME_OUT();
            // Waits up to 1000 ms for the triggered frame. On a timeout or error the code is
            // shown, and nothing is written to the database, the queue or disk.
            int nRet = m_MyCamera.MV_CC_GetImageBuffer_NET(ref stFrameOut, 1000);

            if (nRet == MyCamera.MV_OK)
            {
                try
                {
                    int width = stFrameOut.stFrameInfo.nWidth;
                    int height = stFrameOut.stFrameInfo.nHeight;
                    int stride = width;//able to do manipulations
                    // The Bitmap uses the SDK's frame memory directly and reads it as one byte per
                    // pixel. All use of it therefore has to finish inside this try, before finally
                    // frees the buffer.
                    Bitmap bitmap = new Bitmap(width, height, stride, System.Drawing.Imaging.PixelFormat.Format8bppIndexed, stFrameOut.pBufAddr);
                    ColorPalette cp = bitmap.Palette;
                    // The indexed format needs a palette. Mapping index i to gray (i,i,i) shows
                    // each byte as its own brightness, so 0 is black and 255 is white.
                    for (int i = 0; i < 256; i++)
                    {
                        cp.Entries[i] = System.Drawing.Color.FromArgb(i, i, i);
                    }
                    bitmap.Palette = cp;

                    DateTime beforDT = System.DateTime.Now;
                    // A new reader is built for each frame. It accepts only CODE_128, tries harder
                    // and auto-rotates each cropped region.
                    BarcodeReader reader = new BarcodeReader();
                    reader.AutoRotate = true;
                    reader.Options = new DecodingOptions()
                    {
                        TryHarder = true,
                        PureBarcode = false, //当它是true时，解码器将假定图像只包含编码的数据——它不会检查任何类型的标记/校正，因此如果图像不是只包含条码，则不会从图像返回结果
                        AssumeCode39CheckDigit = false,
                        PossibleFormats = new List<BarcodeFormat> { BarcodeFormat.CODE_128 },

                        CharacterSet = "UTF-8"
                    };


                    // Regions are tried in list order, and the first decode wins. For example,
                    // with three regions where the second yields "A123", the third is never
                    // cropped. Each failed region resets readerText_temp to "", so it ends empty
                    // when no region decodes.
                    foreach (var region in possibleRegions)
                    {
                        Bitmap croppedBitmap = CropBarcodeRegion(bitmap, region);
                        Result result = reader.Decode(croppedBitmap);
                        croppedBitmap.Dispose();
                        croppedBitmap = null;

                        if (result != null)
                        {
                            readerText_temp = result.Text; // 识读结果
                            ReaderText = result.Text; // 识读结果
                            ReaderState = false;
                            break; // 如果找到结果，停止循环

                        }
                        readerText_temp = "";
                    }
                    // 如果没有找到条码
                    if (string.IsNullOrEmpty(readerText_temp))
                    {
                        ReaderText = "未检测到条码！";
                        ReaderState = true;
                    }

                    // The measured span covers only decoder setup and the region loop. Display,
                    // database and file work come after it.
                    DateTime afterDT = System.DateTime.Now;
                    TimeSpan ts = afterDT.Subtract(beforDT);
                    ReaderTextTime = ts.TotalSeconds.ToString() + " 秒";


                    // 必须调用主线程更新UI（WPF中需使用Dispatcher）
                    Application.Current.Dispatcher.Invoke(() => {
                        // Invoke blocks this pool thread until the UI thread has converted the
                        // bitmap. The conversion reads the SDK frame memory, which finally frees
                        // right afterwards.
                        ImageSource = Common.BitmapToBitmapSource2(bitmap);
                    });

                    // The GUID becomes the row's ex value and its file name. ReceiveThreadProcess2
                    // later uses it to find this row.
                    string guid = Guid.NewGuid().ToString();

                    // Images go to a per-day folder under the ImagePath folder, which is relative to
                    // the program directory unless it is absolute.
                    ReaderImagePath_Temp = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SetUpViewModel.GetSetting("ImagePath"), DateTime.Now.ToString("yyyy-MM-dd"), guid + @".jpeg");
                    // img_after stays empty until a frame from m_MyCamera2 is paired with this
                    // row.
                    string ReaderImagePath_After = "";


                    SqlParameter[] insertParameters =
                    {
                        new SqlParameter("@time", System.DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")),
                        new SqlParameter("@goodcode", readerText_temp),
                        new SqlParameter("@img", ReaderImagePath_Temp),
                        new SqlParameter("@img_after", ReaderImagePath_After),
                        new SqlParameter("@ex", guid)
                    };

                    // A row is inserted even when nothing decoded, with goodcode set to "".
                    GARVOZA.DBUtility.DbHelperSQL.ExecuteSql("INSERT INTO SCAN_MIAN (time, goodcode, img, img_after,ex) VALUES (@time, @goodcode, @img, @img_after, @ex);", insertParameters);

                    // The GUID is queued only after the insert returned. If the insert throws, the
                    // catch skips this line, so the queue never names a row that was not written.
                    ReadImageGuid_Temp.Add(guid);

                    // The file is written after the row, so a failed save leaves a row whose img
                    // path has no file.
                    SaveBitmapToFile(bitmap, ReaderImagePath_Temp);

                    bitmap.Dispose();

                    bitmap = null;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("图像处理失败: " + ex.Message);
                }
                finally
                {
                    // 必须释放内存！
                    m_MyCamera.MV_CC_FreeImageBuffer_NET(ref stFrameOut);

                }
            }
            else
            {
                MessageBox.Show("获取图像失败，错误码：" + nRet);
            }
        }

        /// <summary>
        /// 右相机读码
        /// </summary>
        public void ReceiveThreadProcess2()
        {
            // No decoding happens here. The frame is displayed, saved, and attached to the row
            // that has waited longest in ReadImageGuid_Temp.
            MyCamera.MV_FRAME_OUT stFrameOut = new MyCamera.MV_FRAME_OUT();
            int nRet = m_MyCamera2.MV_CC_GetImageBuffer_NET(ref stFrameOut, 1000);

            if (nRet == MyCamera.MV_OK)
            {
                try
                {
                    int width = stFrameOut.stFrameInfo.nWidth;
                    int height = stFrameOut.stFrameInfo.nHeight;
                    int stride = width;//able to do manipulations
                    Bitmap bitmap = new Bitmap(width, height, stride, System.Drawing.Imaging.PixelFormat.Format8bppIndexed, stFrameOut.pBufAddr);
                    ColorPalette cp = bitmap.Palette;
                    for (int i = 0; i < 256; i++)
                    {
                        cp.Entries[i] = System.Drawing.Color.FromArgb(i, i, i);
                    }
                    bitmap.Palette = cp;
                    
                    // 必须调用主线程更新UI（WPF中需使用Dispatcher）
                    Application.Current.Dispatcher.Invoke(() => { ImageSource2 = Common.BitmapToBitmapSource2(bitmap); });

                    // The file name uses a fresh GUID, not the row's ex value.
                    ReaderImagePath_Temp2 = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, SetUpViewModel.GetSetting("ImagePath"), DateTime.Now.ToString("yyyy-MM-dd"), Guid.NewGuid().ToString() + @".jpeg");                   

                    

                    // Index 0 is the oldest queued GUID. For example, with queue [g1, g2] row g1
                    // gets this path and the queue becomes [g2]. With an empty queue the indexing
                    // throws, the catch shows the message, no file is saved, and the buffer is
                    // still freed.
                    SqlParameter[] updateParameters =
                    {
                        new SqlParameter("@img_after", ReaderImagePath_Temp2),
                        new SqlParameter("@ex", ReadImageGuid_Temp[0])
                    };

                    DbHelperSQL.ExecuteSql("update SCAN_MIAN set img_after=@img_after WHERE ex = @ex", updateParameters);

                    // Removal comes after the update, so a failed update leaves the GUID queued
                    // for the next frame.
                    ReadImageGuid_Temp.Remove(ReadImageGuid_Temp[0]);
                    SaveBitmapToFile(bitmap, ReaderImagePath_Temp2);
                   
                    bitmap.Dispose();
                    bitmap = null;
                }
                catch (Exception ex)
                {
                    MessageBox.Show("图像处理失败: " + ex.Message);
                }
                finally
                {
                    // 必须释放内存！
                    m_MyCamera2.MV_CC_FreeImageBuffer_NET(ref stFrameOut);

                }
            }
            else
            {
                MessageBox.Show("获取图像失败，错误码：" + nRet);
            }
        }

        private void SaveBitmapToFile(Bitmap bitmap, string filePath)
        {
            // Encodes fully in memory first, so no file is created if encoding throws. The day's
            // folder is created when it is missing.
            using (MemoryStream ms = new MemoryStream())
            {
                bitmap.Save(ms, ImageFormat.Jpeg);
                Directory.CreateDirectory(Path.GetDirectoryName(filePath));
                File.WriteAllBytes(filePath, ms.ToArray());
            }
        }
        public void TriggerExec()
        {
            string InsertSql = @"
                                IF NOT EXISTS (SELECT 1 FROM SCAN_MIAN WHERE goodcode = @goodcode)
                                BEGIN
                                    INSERT INTO SCAN_MIAN (time, goodcode, img, img_after, ex) 
                                    VALUES (@time, @goodcode, @img, @img_after, @ex)
                                END";
            SqlParameter[] parameters =
                    {
                        new SqlParameter("@time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")),
                        new SqlParameter("@goodcode", "123"),
                        new SqlParameter("@img","321"),
                        new SqlParameter("@img_after","imgpath_after"),
                        new SqlParameter("@ex","guid")
                    };

            // Sends a software trigger to m_MyCamera and reads the frame on a pool thread.
            m_MyCamera.MV_CC_SetCommandValue_NET("TriggerSoftware");

            // The trigger command is sent even when not grabbing; only the frame read is skipped.
            // Task.Run returns at once, so the timer tick is not held for the up to 1000 ms frame
            // wait.
            if (m_bGrabbing)
            {
                Task.Run(() => ReceiveThreadProcess());
            }
        }
        public void TriggerExec_Left()
        {
            // The same trigger and read, applied to m_MyCamera2 and ReceiveThreadProcess2.
            m_MyCamera2.MV_CC_SetCommandValue_NET("TriggerSoftware");

            if (m_bGrabbing2)
            {
                Task.Run(() => ReceiveThreadProcess2());
            }
        }


        /// <summary>
        /// 裁剪
        /// </summary>
        /// <param name="original"></param>
        /// <param name="roi"></param>
        /// <returns></returns>
        public static Bitmap CropBarcodeRegion(Bitmap original, Rectangle roi)
        {
            // Clips the rectangle to the image bounds. For example, on a 2448×2048 frame, (2400,
            // 0, 100, 50) becomes (2400, 0, 48, 50).
            roi.Intersect(new Rectangle(0, 0, original.Width, original.Height));
            // The copy keeps the 8bpp indexed format and owns its own pixels. The caller disposes
            // it.
            return original.Clone(roi, original.PixelFormat);
        }

        #region PLC

        private bool _leftCameraTriggered;
        /// <summary>
        /// Bit 0 of holding register 0 at the last poll.
        /// </summary>
        public bool LeftCameraTriggered
        {
            get => _leftCameraTriggered;
            set { _leftCameraTriggered = value; OnPropertyChanged(nameof(LeftCameraTriggered)); }
        }

        private bool _rightCameraTriggered;
        /// <summary>
        /// Bit 1 of holding register 1 at the last poll.
        /// </summary>
        public bool RightCameraTriggered
        {
            get => _rightCameraTriggered;
            set { _rightCameraTriggered = value; OnPropertyChanged(nameof(RightCameraTriggered)); }
        }

        /// <summary>
        /// Created by InitializeModbus and StartPolling from the constructor, and released by
        /// Dispose.
        /// </summary>
        private SerialPort _serialPort;
        private IModbusSerialMaster _modbusMaster;
        private DispatcherTimer _timer;
                 
        private void InitializeModbus()
        {
            
            try
            {
                // Port name and framing are fixed here (COM10, 115200 baud, 8N1) and are not taken
                // from settings.
                _serialPort = new SerialPort("COM10", 115200, Parity.None, 8, StopBits.One);
                _serialPort.ReadTimeout = 1000;
                _serialPort.WriteTimeout = 1000;
                _serialPort.Open();

                _modbusMaster = ModbusSerialMaster.CreateRtu(_serialPort);
                // Retries happen inside the transport, so each ReadHoldingRegisters call in
                // ReadPlcData may try up to three more times before throwing.
                _modbusMaster.Transport.Retries = 3; // 设置重试次数
                _modbusMaster.Transport.WaitToRetryMilliseconds = 100; // 每次重试前的等待时间

                _modbusMaster.Transport.SlaveBusyUsesRetryCount = true;

                Console.WriteLine("MODBUS 连接成功！");
            }
            catch (Exception ex)
            {
                // After a failure _modbusMaster stays null. Every later poll then throws in
                // ReadPlcData and is only logged, so no camera is ever triggered.
                Console.WriteLine($"MODBUS 连接失败: {ex.Message}");
            }
        }

        private void StartPolling()
        {
            // A DispatcherTimer ticks on the dispatcher thread that created it. Each tick holds
            // that thread for as long as the Modbus read takes.
            _timer = new DispatcherTimer
            {
                Interval = TimeSpan.FromMilliseconds(500)
            };
            _timer.Tick += (s, e) => ReadPlcData();
            _timer.Start();

        }

        private async Task<ushort[]> ReadHoldingRegistersWithRetry(byte slaveId, ushort startAddress, ushort numRegisters)
        {
            int retryCount = 3;  // 设置重试次数
            int waitTimeMs = 100; // 重试前的等待时间

            ushort[] result = null;

            for (int i = 0; i < retryCount; i++)
            {
                try
                {
                    result = _modbusMaster.ReadHoldingRegisters(slaveId, startAddress, numRegisters);
                    return result; // 如果读取成功，返回结果
                }
                catch (Exception ex)
                {
                    Console.WriteLine($"Modbus 读取失败: {ex.Message}");
                    // 如果不是最后一次尝试，等待指定时间再重试
                    if (i < retryCount - 1)
                    {
                        await Task.Delay(waitTimeMs);
                    }
                }
            }

            return result; // 如果所有重试失败，返回null
        }

        private void ReadPlcData()
        {
            try
            {
                byte slaveId = 3;
                ushort startAddress = 0;
                ushort numRegisters = 2;

                // Reads holding registers 0 and 1 of slave 3. Any read error skips both triggers
                // for this tick.
                ushort[] registers = _modbusMaster.ReadHoldingRegisters(slaveId, startAddress, numRegisters);

                // For example, registers {0x0001, 0x0002} set both flags, while {0x0002, 0x0001}
                // set neither.
                LeftCameraTriggered = (registers[0] & 0x1) != 0;
                RightCameraTriggered = (registers[1] & 0x2) != 0;

                // The right check runs first, so when both bits are set TriggerExec fires before
                // TriggerExec_Left.
                if (RightCameraTriggered == true)
                    TakePhoto("右相机");

                if (LeftCameraTriggered == true)
                    TakePhoto("左相机");
            }
            catch (Exception ex)
            {
                Console.WriteLine($"PLC 读取失败: {ex.Message}");
            }
        }

        /// <summary>
        /// Writes 1 to holding register 7 of slave 3. Errors are only logged.
        /// </summary>
        public void SendRightCameraOkSignal()
        {
            try
            {
                byte slaveId = 3;
                ushort startAddress = 7;
                ushort value = 1;
                _modbusMaster.WriteSingleRegister(slaveId, startAddress, value);
            }
            catch (Exception ex)
            {
                Console.WriteLine("PLC信号发送失败: " + ex.Message);
            }
        }

        /// <summary>
        /// DateTime.MinValue makes the first comparison for each camera far above one second, so
        /// the first trigger always passes.
        /// </summary>
        private DateTime lastLeftTriggerTime = DateTime.MinValue;
        private DateTime lastRightTriggerTime = DateTime.MinValue;

        private void TakePhoto(string camera)
        {
            DateTime now = DateTime.Now;

            if (camera == "左相机")
            {
                // Each camera fires at most once per second. With 500 ms polling, a bit that stays
                // set fires again on the first poll after a full second has passed.
                if ((now - lastLeftTriggerTime).TotalSeconds < 1)
                {
                    Console.WriteLine("左相机触发太快，请稍等...");
                    return;
                }
                lastLeftTriggerTime = now;
                Console.WriteLine($"左相机触发{now.ToString("yyyy-MM-dd HH:mm:ss")}");
                // "左相机" triggers m_MyCamera2 through TriggerExec_Left, and "右相机" triggers
                // m_MyCamera through TriggerExec. Any other string does nothing.
                TriggerExec_Left();
            }
            else if (camera == "右相机")
            {
                if ((now - lastRightTriggerTime).TotalSeconds < 1)
                {
                    Console.WriteLine("右相机触发太快，请稍等...");
                    return;
                }
                lastRightTriggerTime = now;
                Console.WriteLine($"右相机触发{now.ToString("yyyy-MM-dd HH:mm:ss")}");
                TriggerExec();
            }
        }

        #endregion

        #region 


        /// <summary>
        /// The timer stops first, so no later tick uses the disposed master. Cameras are released
        /// only by CloseCamera.
        /// </summary>
        public void Dispose()
        {
            _timer?.Stop();
            _modbusMaster?.Dispose();
            if (_serialPort?.IsOpen == true) _serialPort.Close();
        }



        #endregion

        /// <summary>
        /// Barcode search rectangles in frame pixels, tried in this order by ReceiveThreadProcess
        /// and refilled by GetPossibleRegions.
        /// </summary>
        public List<Rectangle> possibleRegions = new List<Rectangle>();

        /// <summary>
        /// Filled by MV_CC_EnumDevices_NET in OpenCamera. Only the first nDeviceNum entries of
        /// pDeviceInfo are read.
        /// </summary>
        private MyCamera.MV_CC_DEVICE_INFO_LIST m_stDeviceList = new MyCamera.MV_CC_DEVICE_INFO_LIST();//创建设备列表

        /// <summary>
        /// Bound to the VideoIP1 device. Its frames are decoded and create the SCAN_MIAN rows.
        /// </summary>
        public MyCamera m_MyCamera = new MyCamera();                        //创建摄像头

        private bool m_bGrabbing = false;                                   //是否拍摄标志位

        /// <summary>
        /// Bound to the VideoIP2 device. Its frames fill img_after of existing rows.
        /// </summary>
        public MyCamera m_MyCamera2 = new MyCamera();                        //创建摄像头

        private bool m_bGrabbing2 = false;                                   //是否拍摄标志位

        /// <summary>
        /// FIFO of row GUIDs: ReceiveThreadProcess appends and ReceiveThreadProcess2 takes from the
        /// front.
        /// </summary>
        private List<string> ReadImageGuid_Temp = new List<string>();   //图片GUID

        public string ReaderImagePath_Temp;   //读码图片路径

        public string ReaderImagePath_Temp2;   //过机图片路径

        /// <summary>
        /// Regions load before cameras open, and polling starts last, after Modbus is set up.
        /// Triggers can only arrive once the rest is in place.
        /// </summary>
        public MianWindowViewModel()
        {
            // 从数据库读取可能的条码区域
            GetPossibleRegions();
            OpenCamera();
            InitializeModbus();
            StartPolling();

        }

        public void GetPossibleRegions()
        {
            possibleRegions.Clear();
            // Database or parse errors are not caught here and propagate out of the constructor.
            DataView imageInfo = GARVOZA.DBUtility.DbHelperSQL.Query("select * from IMAGEINFO").Tables[0].DefaultView;
            foreach (DataRowView row in imageInfo)
            {
                // Each IMAGEINFO row becomes one rectangle from its x, y, width and height
                // columns, parsed from their text. A non-integer value throws FormatException.
                possibleRegions.Add(new Rectangle(int.Parse(row["x"].ToString()), int.Parse(row["y"].ToString()), int.Parse(row["width"].ToString()), int.Parse(row["height"].ToString())));
            }
        }

        public event PropertyChangedEventHandler PropertyChanged;

        protected void OnPropertyChanged(string propertyName)
        {
            if (PropertyChanged != null)
            {
                PropertyChanged(this, new PropertyChangedEventArgs(propertyName));
            }
        }
    }


}
