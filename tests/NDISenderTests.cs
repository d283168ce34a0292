using System;
using System.Drawing;
using System.Runtime.InteropServices;
using System.Threading;
using System.Windows.Forms;
using NewTek.NDI;
using USatellitePPT;
using Xunit;

namespace USatellitePPT.Tests
{
    public class NDISenderTests
    {
        /// <summary>
        /// The 4 bytes for pixel (x, y) start at y * Stride + x * 4. For example, (60, 40) in a
        /// 1920-wide frame gives 40 * 7680 + 240 = 307440. Alpha is forced to 0xFF so the result
        /// compares equal to an opaque Color.
        /// </summary>
        static Color PixelAt(VideoFrame frame, int x, int y)
        {
            return Color.FromArgb(Marshal.ReadInt32(frame.BufferPtr, y * frame.Stride + x * 4) | unchecked((int)0xFF000000));
        }

        [Fact]
        public void StreamsThePrimaryScreenUntilStopped()
        {
            Color colour = Color.FromArgb(200, 30, 60);
            Rectangle area = Screen.AllScreens[0].WorkingArea;
            NDISender ndiSender = new NDISender();

            using (Form form = new Form { FormBorderStyle = FormBorderStyle.None, StartPosition = FormStartPosition.Manual,
                Location = area.Location, Size = new Size(120, 80), BackColor = colour, TopMost = true })
            {
                form.Show();
                // Cleared so that a frame from an earlier send cannot end the polling loop.
                Sender.LastFrame = null;
                ndiSender.startSendNDI("UV SatPPT-PPT", System.Net.Dns.GetHostName());

                VideoFrame frame = null;
                DateTime deadline = DateTime.Now.AddSeconds(20);
                while (DateTime.Now < deadline)
                {
                    // Pumps messages so the form can paint its colour to the screen before it is
                    // captured.
                    Application.DoEvents();
                    frame = Sender.LastFrame;
                    // (60, 40) is the centre of the 120 by 80 form, which sits at the working
                    // area's top-left.
                    if (frame != null && PixelAt(frame, 60, 40) == colour) break;
                    Thread.Sleep(50);
                }

                ndiSender.stopSendingNDI();
                Assert.NotNull(frame);
                Assert.Equal(area.Size, new Size(frame.Width, frame.Height));
                Assert.Equal(colour, PixelAt(frame, 60, 40));
            }

            // Waits, clears LastFrame, then waits again; LastFrame stays null only if nothing is
            // sent once stopped.
            Thread.Sleep(500);
            Sender.LastFrame = null;
            Thread.Sleep(500);
            Assert.Null(Sender.LastFrame);
        }

        [Fact]
        public void RestartWhileStreamingLeavesOneSender()
        {
            NDISender ndiSender = new NDISender();
            Sender.LastFrame = null;
            ndiSender.startSendNDI("UV SatPPT-PPT", System.Net.Dns.GetHostName());
            DateTime deadline = DateTime.Now.AddSeconds(20);
            while (Sender.LastFrame == null && DateTime.Now < deadline) Thread.Sleep(50);

            ndiSender.stopSendingNDI();
            ndiSender.startSendNDI("UV SatPPT-PPT", System.Net.Dns.GetHostName());
            Thread.Sleep(1000);
            // Read while the restarted sender runs; 1 means stopping disposed the first Sender.
            int open = Sender.Open;
            ndiSender.stopSendingNDI();
            Thread.Sleep(1000);
            Assert.Equal(1, open);
        }
    }
}
