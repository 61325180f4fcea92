// Stand-in for the camera maker's .NET SDK (MvCamCtrl.Net.dll, a device driver), which no
// registry serves. It holds only what MianWindowViewModel calls. Its cameras are image files in
// the folder that the MVCAM_IMAGES environment variable names, one GigE camera per file, named by
// its IP (e.g. 192.168.2.11.png). Where the SDK is installed, its MvCamCtrl.Net.dll is referenced
// instead of this project.
using System;
using System.Drawing;
using System.Drawing.Imaging;
using System.IO;
using System.Runtime.InteropServices;
using System.Threading;

namespace MvCamCtrl.NET
{
    public class MyCamera
    {
        public const int MV_OK = 0;
        public const uint MV_GIGE_DEVICE = 1;
        public const uint MV_USB_DEVICE = 4;

        // This stand-in's own error codes.
        private const int MV_E_NODEVICE = -1;
        private const int MV_E_NODATA = -2;
        private const int MV_E_CALLORDER = -3;

        public enum MV_CAM_ACQUISITION_MODE { MV_ACQ_MODE_CONTINUOUS }
        public enum MV_CAM_TRIGGER_MODE { MV_TRIGGER_MODE_ON }
        public enum MV_CAM_TRIGGER_SOURCE { MV_TRIGGER_SOURCE_SOFTWARE }

        [StructLayout(LayoutKind.Sequential)]
        public struct MV_GIGE_DEVICE_INFO_EX
        {
            public uint nCurrentIp;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MV_SPECIAL_INFO
        {
            [MarshalAs(UnmanagedType.ByValArray, SizeConst = 4)]
            public byte[] stGigEInfo;
        }

        [StructLayout(LayoutKind.Sequential)]
        public struct MV_CC_DEVICE_INFO
        {
            public uint nTLayerType;
            public MV_SPECIAL_INFO SpecialInfo;
        }

        public struct MV_CC_DEVICE_INFO_LIST
        {
            public uint nDeviceNum;
            public IntPtr[] pDeviceInfo;
        }

        public struct MV_FRAME_OUT_INFO
        {
            public int nWidth;
            public int nHeight;
        }

        public struct MV_FRAME_OUT
        {
            public IntPtr pBufAddr;
            public MV_FRAME_OUT_INFO stFrameInfo;
        }

        private string file;        // the camera's image file, once created
        private bool opened;
        private bool grabbing;
        private readonly SemaphoreSlim triggers = new SemaphoreSlim(0);

        private static string[] CameraFiles(string pattern)
        {
            string folder = Environment.GetEnvironmentVariable("MVCAM_IMAGES");
            return Directory.Exists(folder) ? Directory.GetFiles(folder, pattern) : new string[0];
        }

        public static object ByteToStruct(byte[] bytes, Type type)
        {
            GCHandle handle = GCHandle.Alloc(bytes, GCHandleType.Pinned);
            try
            {
                return Marshal.PtrToStructure(handle.AddrOfPinnedObject(), type);
            }
            finally
            {
                handle.Free();
            }
        }

        /// <summary>
        /// Lists one GigE device per image file whose name is an IPv4 address. Each device info
        /// lives in unmanaged memory, as PtrToStructure expects.
        /// </summary>
        public static int MV_CC_EnumDevices_NET(uint nTLayerType, ref MV_CC_DEVICE_INFO_LIST stDevList)
        {
            stDevList.nDeviceNum = 0;
            stDevList.pDeviceInfo = new IntPtr[256];
            if ((nTLayerType & MV_GIGE_DEVICE) == 0)
            {
                return MV_OK;
            }
            foreach (string path in CameraFiles("*.*"))
            {
                string[] parts = Path.GetFileNameWithoutExtension(path).Split('.');
                bool isIp = parts.Length == 4;
                uint ip = 0;
                foreach (string part in parts)
                {
                    isIp &= byte.TryParse(part, out byte b);
                    ip = ip << 8 | b;
                }
                if (!isIp)
                {
                    continue;
                }
                MV_CC_DEVICE_INFO info = new MV_CC_DEVICE_INFO
                {
                    nTLayerType = MV_GIGE_DEVICE,
                    SpecialInfo = new MV_SPECIAL_INFO { stGigEInfo = BitConverter.GetBytes(ip) }
                };
                IntPtr pInfo = Marshal.AllocHGlobal(Marshal.SizeOf(info));
                Marshal.StructureToPtr(info, pInfo, false);
                stDevList.pDeviceInfo[stDevList.nDeviceNum++] = pInfo;
            }
            return MV_OK;
        }

        /// <summary>
        /// Binds this handle to the image file of the device's IP; fails for a device info that
        /// no file stands for.
        /// </summary>
        public int MV_CC_CreateDevice_NET(ref MV_CC_DEVICE_INFO stDevInfo)
        {
            if (stDevInfo.nTLayerType != MV_GIGE_DEVICE)
            {
                return MV_E_NODEVICE;
            }
            uint ip = ((MV_GIGE_DEVICE_INFO_EX)ByteToStruct(stDevInfo.SpecialInfo.stGigEInfo, typeof(MV_GIGE_DEVICE_INFO_EX))).nCurrentIp;
            string[] files = CameraFiles($"{ip >> 24 & 255}.{ip >> 16 & 255}.{ip >> 8 & 255}.{ip & 255}.*");
            file = files.Length > 0 ? files[0] : null;
            return file == null ? MV_E_NODEVICE : MV_OK;
        }

        public int MV_CC_OpenDevice_NET()
        {
            opened = file != null;
            return opened ? MV_OK : MV_E_NODEVICE;
        }

        public int MV_CC_CloseDevice_NET()
        {
            opened = false;
            grabbing = false;
            return MV_OK;
        }

        public int MV_CC_DestroyDevice_NET()
        {
            file = null;
            return MV_OK;
        }

        public int MV_CC_GetOptimalPacketSize_NET()
        {
            return opened ? 1500 : MV_E_CALLORDER;
        }

        public int MV_CC_SetIntValueEx_NET(string strKey, long nValue)
        {
            return opened ? MV_OK : MV_E_CALLORDER;
        }

        public int MV_CC_SetEnumValue_NET(string strKey, uint nValue)
        {
            return opened ? MV_OK : MV_E_CALLORDER;
        }

        public int MV_CC_StartGrabbing_NET()
        {
            grabbing = opened;
            return grabbing ? MV_OK : MV_E_CALLORDER;
        }

        public int MV_CC_StopGrabbing_NET()
        {
            grabbing = false;
            return opened ? MV_OK : MV_E_CALLORDER;
        }

        /// <summary>
        /// "TriggerSoftware" on a grabbing camera makes one frame pending.
        /// </summary>
        public int MV_CC_SetCommandValue_NET(string strKey)
        {
            if (!grabbing || strKey != "TriggerSoftware")
            {
                return MV_E_CALLORDER;
            }
            triggers.Release();
            return MV_OK;
        }

        /// <summary>
        /// Waits up to nMsec for a pending frame and hands it as 8-bit grey, rows of width bytes,
        /// in an unmanaged buffer that MV_CC_FreeImageBuffer_NET frees.
        /// </summary>
        public int MV_CC_GetImageBuffer_NET(ref MV_FRAME_OUT stFrameOut, int nMsec)
        {
            if (!triggers.Wait(nMsec) || file == null)
            {
                return MV_E_NODATA;
            }
            using (Bitmap image = new Bitmap(file))
            {
                int width = image.Width;
                int height = image.Height;
                BitmapData data = image.LockBits(new Rectangle(0, 0, width, height), ImageLockMode.ReadOnly, PixelFormat.Format32bppArgb);
                int[] argb = new int[width * height];
                Marshal.Copy(data.Scan0, argb, 0, argb.Length);
                image.UnlockBits(data);
                byte[] grey = new byte[argb.Length];
                for (int i = 0; i < argb.Length; i++)
                {
                    grey[i] = (byte)(((argb[i] >> 16 & 255) * 299 + (argb[i] >> 8 & 255) * 587 + (argb[i] & 255) * 114) / 1000);
                }
                stFrameOut.pBufAddr = Marshal.AllocHGlobal(grey.Length);
                Marshal.Copy(grey, 0, stFrameOut.pBufAddr, grey.Length);
                stFrameOut.stFrameInfo = new MV_FRAME_OUT_INFO { nWidth = width, nHeight = height };
            }
            return MV_OK;
        }

        public int MV_CC_FreeImageBuffer_NET(ref MV_FRAME_OUT stFrameOut)
        {
            Marshal.FreeHGlobal(stFrameOut.pBufAddr);
            stFrameOut.pBufAddr = IntPtr.Zero;
            return MV_OK;
        }
    }
}
