// Stand-in for the NDI .NET wrapper (namespaces NewTek and NewTek.NDI), which no package registry
// serves. NDI streams video to receivers over a network; this stand-in sends nothing. Its Sender acts
// as one connected receiver, keeps a copy of the last frame it was sent in LastFrame and counts the
// Senders not yet disposed in Open, so that what would be streamed, and by how many, can be read.
using System;
using System.Runtime.InteropServices;
using System.Threading;

namespace NewTek
{
    public static class NDIlib
    {
        public enum frame_format_type_e
        {
            frame_format_type_progressive
        }
    }
}

namespace NewTek.NDI
{
    /// <summary>
    /// A video frame that owns a 32-bit-per-pixel buffer of Stride * Height bytes at BufferPtr.
    /// </summary>
    public class VideoFrame : IDisposable
    {
        public VideoFrame(int width, int height, float aspectRatio, int frameRateNumerator, int frameRateDenominator, NDIlib.frame_format_type_e format)
        {
            Width = width;
            Height = height;
            Stride = width * 4;
            BufferPtr = Marshal.AllocHGlobal(Stride * height);
        }

        ~VideoFrame()
        {
            Marshal.FreeHGlobal(BufferPtr);
        }

        public void Dispose()
        {
            Marshal.FreeHGlobal(BufferPtr);
            GC.SuppressFinalize(this);
        }

        public int Width { get; }
        public int Height { get; }
        public int Stride { get; }
        public IntPtr BufferPtr { get; }
    }

    public class Sender : IDisposable
    {
        /// <summary>
        /// A copy of the last frame that any Sender was sent; null until one is.
        /// </summary>
        public static volatile VideoFrame LastFrame;

        /// <summary>
        /// How many Senders are created and not yet disposed.
        /// </summary>
        public static int Open;

        public Sender(string sourceName, bool clockVideo, bool clockAudio, string[] groups, string failoverName)
        {
            Interlocked.Increment(ref Open);
        }

        /// <summary>
        /// One receiver is always connected.
        /// </summary>
        public int GetConnections(int timeoutMs)
        {
            return 1;
        }

        public void Send(VideoFrame frame)
        {
            byte[] pixels = new byte[frame.Stride * frame.Height];
            Marshal.Copy(frame.BufferPtr, pixels, 0, pixels.Length);
            VideoFrame copy = new VideoFrame(frame.Width, frame.Height, (float)frame.Width / frame.Height, 30000, 1001, NDIlib.frame_format_type_e.frame_format_type_progressive);
            Marshal.Copy(pixels, 0, copy.BufferPtr, pixels.Length);
            LastFrame = copy;
        }

        public void Dispose()
        {
            Interlocked.Decrement(ref Open);
        }
    }
}
