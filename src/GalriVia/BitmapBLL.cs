/*
 * Provides static helpers that capture the screen or a single window into System.Drawing bitmaps,
 * resize bitmaps, and convert bitmaps, ints and marshalable structs to byte arrays and back.
 * Region capture copies pixels from the screen with Graphics.CopyFromScreen. GetWindow instead
 * renders one window through GDI device contexts and PrintWindow, and gets the window rectangle
 * from the nested User32.GetWindowRect. The DPI property caches the screen's logical DPI in a
 * static field on its first read, and both DIP conversions scale through it. The struct helpers
 * stage their bytes in unmanaged memory from Marshal.AllocHGlobal and free it in finally blocks.
 */
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System;
using System.IO;
using System.Drawing;
using System.Drawing.Imaging;
using System.Windows.Forms;
using System.Windows;
using System.Drawing.Drawing2D;

namespace GalriVia
{
    /// <summary>
    /// 描述：一些关于System.Drawing.Bitmap与Byte[]的转换
    /// </summary>
    public class BitmapBLL
    {
        /// <summary>
        /// Cached logical DPI. Zero means it has not been read yet, so the first read of DPI
        /// queries the device and stores the result here.
        /// </summary>
        static int _dpi;

        [DllImport("User32.dll", ExactSpelling = true, CharSet = CharSet.Auto)]
        static extern IntPtr GetDC(HandleRef hWnd);
        [DllImport("User32.dll", ExactSpelling = true, CharSet = CharSet.Auto)]
        static extern int ReleaseDC(HandleRef hWnd, HandleRef hDC);
        [DllImport("GDI32.dll", ExactSpelling = true, CharSet = CharSet.Auto)]
        static extern int GetDeviceCaps(HandleRef hDC, int nIndex);
        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateDC(string lpszDriver, string lpszDevice, string lpszOutput, IntPtr lpInitData);//创建一个DC
        [DllImport("gdi32.dll")]
        public static extern int BitBlt(IntPtr hdcDest, // 目标DC的句柄
                                            int nXDest, // 目标X坐标
                                            int nYDest, // 目标Y坐标
                                            int nWidth, // 目标宽度
                                            int nHeight,// 目标高度
                                            IntPtr hdcSrc,  // 源DC的句柄
                                            int nXSrc,  // 源DCX坐标
                                            int nYSrc,  // 源DCY坐标
                                            uint dwRop  // 光栅的处理数值
                                            );
        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateCompatibleDC(IntPtr hdc);//CreateCompatibleDC
        [DllImport("gdi32.dll")]
        public static extern IntPtr CreateCompatibleBitmap(IntPtr hdc, int nWidth, int nHeight);//CreateCompatibleBitmap
        [DllImport("gdi32.dll")]
        public static extern IntPtr SelectObject(IntPtr hdc, IntPtr hgdiobj);//SelectObject
        [DllImport("gdi32.dll")]
        public static extern int DeleteDC(IntPtr hdc);//删除DC
        [DllImport("gdi32.dll")]
        public static extern bool DeleteObject(IntPtr hObject);//删除GDI对象
        [DllImport("user32.dll")]
        public static extern bool PrintWindow(IntPtr hwnd, IntPtr hdcBlt, uint nFlags);//PrintWindow
        [DllImport("user32.dll", EntryPoint = "GetWindowDC", SetLastError = true)]
        public static extern IntPtr GetWindowDC(IntPtr hwnd);//GetWindowDC


        public static int DPI
        {
            get
            {
                // Index 88 is GDI's LOGPIXELSX, the horizontal logical pixels per inch. The value
                // is read once and reused, so later changes to the display setting are not seen.
                if (_dpi == 0)
                {
                    // With a null window handle, GetDC returns the DC of the whole screen. It is
                    // released as soon as the value has been read.
                    HandleRef hWnd = new HandleRef(null, IntPtr.Zero);
                    HandleRef hDC = new HandleRef(null, GetDC(hWnd));
                    _dpi = GetDeviceCaps(hDC, 88);
                    ReleaseDC(hWnd, hDC);

                }
                return _dpi;
            }
        }

        public static double ConvertPixelsToDIPixels(double pixels)
        {
            // Converts physical pixels to units of 1/96 inch, e.g. at 144 DPI: 300 * 96 / 144 =
            // 200.
            return pixels * 96.0 / DPI;
        }

        public static double ConvertDIPixelsToPixels(double pixels)
        {
            // The inverse of ConvertPixelsToDIPixels, e.g. at 144 DPI: 200 * 144 / 96 = 300
            // pixels.
            return pixels * DPI / 96.0;
        }

        /// <summary>
        /// 截图，截取区域 (图片分辨率为10）
        /// </summary>
        public static Bitmap CaptureScreen(double x, double y, double width, double height)
        {
            // Convert.ToInt32 rounds to the nearest integer and sends halves to the even
            // neighbour, so 10.5 becomes 10 and 11.5 becomes 12.
            int ix = Convert.ToInt32(x);
            int iy = Convert.ToInt32(y);
            int iw = Convert.ToInt32(width);
            int ih = Convert.ToInt32(height);
            // ARGB1555 keeps 5 bits for each colour channel and a single alpha bit, so the
            // captured colours are quantised before they are shrunk.
            Bitmap b = new Bitmap(iw, ih, System.Drawing.Imaging.PixelFormat.Format16bppArgb1555);

            using (Graphics g = Graphics.FromImage(b))
            {
                g.CopyFromScreen(ix, iy, 0, 0, new System.Drawing.Size(iw, ih), System.Drawing.CopyPixelOperation.SourceCopy);
            }
            // Shrinks by a factor of 10, e.g. an 800×600 region becomes 80×60. The full-size
            // capture is disposed here, and the caller owns the returned bitmap.
            Bitmap small = GetSmall(b, 10);
            b.Dispose();
            return small;
        }

        /// <summary>
        /// 按照比例缩小图片
        /// </summary>
        /// <param name="originBmp">原图</param>
        /// <param name="iSize">缩小比例 比如：0.5为缩小一半</param>
        /// <returns></returns>
        public static Bitmap PicSized(System.Drawing.Bitmap originBmp, double iSize)
        {
            // The products are truncated, e.g. 101 pixels at 0.5 give 50. A result of 0 makes the
            // Bitmap constructor throw ArgumentException.
            int width = (int)(originBmp.Width * iSize);
            int height = (int)(originBmp.Height * iSize);
            Bitmap resizeBmp = new Bitmap(width, height);
            Graphics graph = Graphics.FromImage(resizeBmp);
            graph.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.High;
            graph.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            graph.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            // This overrides the HighQuality value set two lines above, so AntiAlias is the
            // smoothing mode in effect.
            graph.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.AntiAlias;

            graph.DrawImage(originBmp, new Rectangle(0, 0, width, height), new Rectangle(0, 0, originBmp.Width, originBmp.Height), System.Drawing.GraphicsUnit.Pixel);
            graph.Dispose();
            // The source bitmap is disposed here, so callers must not use originBmp after this
            // call.
            originBmp.Dispose();
            return resizeBmp;
        }

        //缩小图像
        private static Bitmap GetSmall(Bitmap bm, double times)
        {
            // Divides rather than multiplies, e.g. 805×603 with times 10 gives 80×60. With times 1
            // the result is a same-size 32bpp ARGB copy. Unlike PicSized, this method leaves the
            // source for the caller to dispose.
            int newWidth = (int)(bm.Width / times);
            int newHeight = (int)(bm.Height / times);
            Bitmap bm2 = new Bitmap(newWidth, newHeight);
            Graphics g2 = Graphics.FromImage(bm2);
            g2.InterpolationMode = System.Drawing.Drawing2D.InterpolationMode.HighQualityBicubic;
            g2.SmoothingMode = System.Drawing.Drawing2D.SmoothingMode.HighQuality;
            g2.CompositingQuality = System.Drawing.Drawing2D.CompositingQuality.HighQuality;
            g2.DrawImage(bm, new Rectangle(0, 0, newWidth, newHeight), new Rectangle(0, 0, bm.Width, bm.Height), System.Drawing.GraphicsUnit.Pixel);
            g2.Dispose();
            return bm2;
        }

        /// <summary>
        /// 截取WPF窗口
        /// </summary>
        /// <returns></returns>
        public static Bitmap CaptureWPFWindow()
        {
            // VirtualScreen spans every monitor. X and Y can be negative when a monitor sits left
            // of or above the primary one. The capture keeps full size and is not shrunk.
            System.Drawing.Rectangle rect = System.Windows.Forms.SystemInformation.VirtualScreen;

            Bitmap img = new Bitmap(rect.Width, rect.Height, System.Drawing.Imaging.PixelFormat.Format16bppArgb1555);

            using (Graphics g = System.Drawing.Graphics.FromImage(img))
            {
                g.CopyFromScreen(rect.X, rect.Y, 0, 0, rect.Size, System.Drawing.CopyPixelOperation.SourceCopy);
            }
            return img;
        }
        /// <summary>
        /// 截图，截取窗体区域
        /// </summary>
        /// <returns></returns>
        public static Bitmap CaptureWindow(IntPtr handle)
        {
            User32.Rect rect = new User32.Rect();
            User32.GetWindowRect(handle, ref rect); //将窗口的矩形大小传入内存
            // GetWindowRect fills screen coordinates, so right − left is the outer width of the
            // window, including its frame.
            int width = rect.right - rect.left;
            int height = rect.bottom - rect.top;
            Bitmap img = new Bitmap(width, height, System.Drawing.Imaging.PixelFormat.Format16bppArgb1555);
            // A factor of 1 yields a same-size 32bpp ARGB bitmap that replaces the 16-bit one. The
            // capture is therefore drawn at 32 bits, and the copied content is overwritten below.
            Bitmap small = GetSmall(img, 1);
            img.Dispose();
            img = small;
            using (Graphics g = System.Drawing.Graphics.FromImage(img))
            {
                // Copies whatever is visible at the window's screen rectangle, so any windows that
                // overlap it appear in the result.
                g.CopyFromScreen(rect.left, rect.top, 0, 0, new System.Drawing.Size(width, height), System.Drawing.CopyPixelOperation.SourceCopy);
            }
            // Each capture is also written to the same file name in the temp folder, replacing the
            // previous one.
            img.Save(Path.Combine(Path.GetTempPath(), "11111.bmp"));
            return img;
        }

        /// <summary>
        /// 截取窗体
        /// </summary>
        /// <param name="hWnd">窗体句柄</param>
        /// <returns></returns>
        public static Bitmap GetWindow(IntPtr hWnd)
        {
            // Unlike CaptureWindow, PrintWindow asks the window to paint itself into the memory
            // DC, so content hidden behind other windows is still captured.
            IntPtr hscrdc = GetWindowDC(hWnd);
            User32.Rect rect = new User32.Rect();
            User32.GetWindowRect(hWnd, ref rect);
            IntPtr hbitmap = CreateCompatibleBitmap(hscrdc, rect.right - rect.left, rect.bottom - rect.top);
            IntPtr hmemdc = CreateCompatibleDC(hscrdc);
            // The bitmap must be selected into the memory DC before PrintWindow is called, so that
            // the drawing lands in it.
            SelectObject(hmemdc, hbitmap);
            PrintWindow(hWnd, hmemdc, 0);
            // FromHbitmap copies the pixels into a GDI+ bitmap, which is why the HBITMAP can be
            // deleted below.
            Bitmap bmp = System.Drawing.Image.FromHbitmap(hbitmap);
            ReleaseDC(new HandleRef(null, hWnd), new HandleRef(null, hscrdc));//释放窗口DC
            DeleteDC(hmemdc);//删除用过的对象
            DeleteObject(hbitmap);//删除用过的对象
            return bmp;
        }
        /// <summary>
        /// The fields of Rect are in the same order as the Win32 RECT, and structs are laid out
        /// sequentially by default, so GetWindowRect can fill it directly.
        /// </summary>
        private class User32
        {
            [DllImport("user32.dll")]
            public static extern IntPtr GetWindowRect(IntPtr hWnd, ref Rect rect);
            public struct Rect
            {
                public int left;
                public int top;
                public int right;
                public int bottom;
            }


        }

        /// <summary>
        /// Byte[]转换为Bitmap
        /// </summary>
        public static Bitmap BytesToBitmap(byte[] Bytes)
        {
            MemoryStream stream = null;
            try
            {
                stream = new MemoryStream(Bytes);
                // A Bitmap built from a stream needs that stream for its whole lifetime. Copying
                // it into a second Bitmap frees the result from the stream, so the stream can be
                // closed in finally.
                return new Bitmap(new Bitmap(stream));
            }
            catch (ArgumentNullException ex)
            {
                throw ex;
            }
            catch (ArgumentException ex)
            {
                throw ex;
            }
            finally
            {
                if (stream != null)
                {
                    stream.Close();
                }
            }
        }

        /// <summary>
        /// Bitmap转换Byte[]
        /// </summary>
        /// <param name="bitmap"></param>
        /// <returns></returns>
        public static byte[] BitmapToBytes(Bitmap bitmap)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // BMP encoding includes the file header, so BytesToBitmap can read these bytes
                // back.
                bitmap.Save(stream, System.Drawing.Imaging.ImageFormat.Bmp);
                byte[] bytes = new byte[stream.Length];
                // Save leaves the position at the end of the stream, so it must be rewound before
                // reading.
                stream.Seek(0, SeekOrigin.Begin);
                stream.Read(bytes, 0, Convert.ToInt32(stream.Length));
                return bytes;
            }

        }
        /// <summary>
        /// Writes m in little-endian order, e.g. 0x12345678 gives 78 56 34 12. It returns false and
        /// writes nothing when the array is null or shorter than 4, and only the first four bytes
        /// are touched.
        /// </summary>
        public static bool ConvertIntToByteArray(int m, ref byte[] arry)
        {
            if (arry == null)
            {
                return false;
            }
            if (arry.Length < 4)
            {
                return false;
            }
            arry[0] = (byte)(m & 0xFF);
            arry[1] = (byte)((m & 0xFF00) >> 8);
            arry[2] = (byte)((m & 0xFF0000) >> 16);
            // The shift is arithmetic for negative m, and masking with 0xFF keeps only the top
            // byte, e.g. -1 gives 0xFF.
            arry[3] = (byte)((m >> 24) & 0xFF);
            return true;
        }

        /// <summary>
        /// 类转换byte数组
        /// </summary>
        /// <param name="structObj">要转换的接口</param>
        /// <returns> byte数组 <returns>
        public static byte[] StructToBytes(object structObj)
        {
            //get the size of the object
            int rawsize = Marshal.SizeOf(structObj);
            //alloc memory
            IntPtr buffer = Marshal.AllocHGlobal(rawsize);
            // Marshal.SizeOf gives the unmanaged size, which can differ from the managed size.
            // fDeleteOld is false because the new buffer has no earlier contents to free. The
            // buffer is freed even if marshalling throws.
            try
            {
                //create a memory pointer of the object
                Marshal.StructureToPtr(structObj, buffer, false);
                byte[] rawDatas = new byte[rawsize];
                //copy object byte to byte array
                Marshal.Copy(buffer, rawDatas, 0, rawsize);
                return rawDatas;
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }
        /// <summary>
        /// byte数组转换类
        /// </summary>
        /// <param name="bytes"> byte数组</param>
        /// <param name="strcutType">类的类型</param>
        public static object BytesToStruct(byte[] bytes, Type strcutType)
        {
            //get the size of the struct or class 
            int size = Marshal.SizeOf(strcutType);
            //alloc memory
            IntPtr buffer = Marshal.AllocHGlobal(size);
            // Exactly SizeOf(strcutType) bytes are copied from index 0. Extra bytes are ignored,
            // and a shorter array makes Marshal.Copy throw, with the buffer still freed.
            try
            {
                //copy data to a memory block
                Marshal.Copy(bytes, 0, buffer, size);
                //create the object from memory block 
                return Marshal.PtrToStructure(buffer, strcutType);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }
        }

        /// <summary>
        /// 二进制数组转化为结构体
        /// </summary>
        /// <typeparam name="T">结构体类型</typeparam>
        /// <param name="bytes">二进制数组</param>
        /// <param name="startIndex">起始转换位置</param>
        /// <param name="length">转换长度</param>
        /// <returns></returns>
        public static T BytesToStruct<T>(byte[] bytes, int startIndex, int length)
        {
            // A null or empty array returns default(T) without throwing: null for a class, or a
            // zeroed struct.
            if (bytes == null)
            {
                return default(T);
            }

            if (bytes.Length <= 0)
            {
                return default(T);
            }

            // length sets both the buffer size and the number of bytes copied, e.g. startIndex 4
            // with length 8 copies bytes 4 to 11. PtrToStructure then reads SizeOf(T) bytes, so
            // length should match T's unmanaged size.
            IntPtr buffer = Marshal.AllocHGlobal(length);
            try
            {
                Marshal.Copy(bytes, startIndex, buffer, length);
                return (T)Marshal.PtrToStructure(buffer, typeof(T));
            }
            catch (Exception ex)
            {
                // Any failure, such as a range past the end of bytes, is rethrown as a plain
                // Exception that keeps only the message.
                throw new Exception("Error in BytesToStruct ! " + ex.Message);
            }
            finally
            {
                Marshal.FreeHGlobal(buffer);
            }

        }
        public struct SharedBitmap
        {
            public long length;
            public long height;
            public long width;
            public byte[] bitmapBytes;
        };
    }
}
