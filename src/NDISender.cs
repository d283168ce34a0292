using NewTek;
using NewTek.NDI;
using System;
using System.Collections.Concurrent;
using System.Drawing;
using System.Management;
using System.Threading;
using System.Windows;
using System.Windows.Forms;

using Point = System.Drawing.Point;

namespace USatellitePPT
{
    /// <summary>
    /// Streams the primary screen's working area as an NDI source on a background thread.
    /// startSendNDI starts it and stopSendingNDI ends it.
    /// </summary>
    public class NDISender
    {
        Thread sendingThread;
        string sourceName, failoverName;
        bool sendingEnabled = false;

        public NDISender()
        {

        }

        public void startSendNDI(string sourceName, string failoverName)
        {          
            this.sourceName = sourceName;   
            this.failoverName = failoverName;
            sendingEnabled = true;

            sendingThread = new Thread(new ThreadStart(sendNDI));
            sendingThread.IsBackground = true;
            sendingThread.Start();
        }

        public void stopSendingNDI()
        {
            // This only clears the flag. The loop exits on its next pass, which can be after the
            // connection wait, and then disposes the sender. A thread that startSendNDI has replaced
            // exits the same way even if the flag is set again.
            sendingEnabled = false;
        }


        private void sendNDI()
        {
            Sender sender = null;

            try
            {
               // If the sender cannot be created, the thread clears the flag and ends without
               // sending.
               sender = new Sender(sourceName, true, false, null, failoverName); 
            }
            catch(Exception)
            {
                sendingEnabled = false;
                return;
            }

            // The area is read once, so later display changes do not move or resize the frame. The
            // rate is 30000/1001, about 29.97 fps.
            Point origin = Screen.AllScreens[0].WorkingArea.Location;
            int width =  Screen.AllScreens[0].WorkingArea.Width;
            int height = Screen.AllScreens[0].WorkingArea.Height;


            // create a video frame
            VideoFrame vFrame = new VideoFrame(width, height, (float)width / height, 30000, 1001, NDIlib.frame_format_type_e.frame_format_type_progressive);

            // Wrap up that buffer in a Bitmap.
            // Note that the Stride must be padded to DWORD boundaries per the DIB file format standard for Win32
            // ARGB, 32 bits per pixel
            Bitmap screenBitmap = new Bitmap(vFrame.Width, vFrame.Height, vFrame.Stride, System.Drawing.Imaging.PixelFormat.Format32bppPArgb, vFrame.BufferPtr);


            while(sendingEnabled && sendingThread == Thread.CurrentThread)
            { 
                // Waits up to 10000 ms for a receiver. With none, it pauses 50 ms and checks
                // again, so nothing is captured or sent.
                if(sender.GetConnections(10000) < 1)
                {
                    Thread.Sleep(50);
                    continue;
                } 

                using (Graphics g = Graphics.FromImage(screenBitmap))
                {
                    try
                    {
                      // The bitmap wraps the frame's buffer, so this copy fills the frame sent
                      // below. A failed copy leaves the previous image, which is sent again.
                      g.CopyFromScreen(origin, Point.Empty, new System.Drawing.Size(width, height));
                    }
                    catch(Exception)
                    {

                    }
                }
                
                sender.Send(vFrame);
            }

            sender.Dispose();
            screenBitmap.Dispose();
            vFrame.Dispose();
        }
    }
}
