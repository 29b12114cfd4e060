using System;

namespace Maps.Plugins.Interfaces.Services
{
    /// <summary>A connected microscope, registered in the service container by its plug-in.</summary>
    public interface IMicroscopeService
    {
        bool IsConnected { get; }

        event EventHandler IsConnectedChanged;

        /// <summary>Stage position in metres.</summary>
        double StageX { get; }

        double StageY { get; }

        bool IsStageMoving { get; }

        event EventHandler IsStageMovingChanged;

        bool IsLive { get; }

        event EventHandler IsLiveChanged;

        void StartLive();

        void StopLive();

        /// <summary>Raised for each live frame while live imaging runs, on any thread.</summary>
        event EventHandler<LiveFrameEventArgs> LiveFrameReceived;
    }

    /// <summary>A live frame: 8-bit grey pixels, row by row, width × height bytes.</summary>
    public class LiveFrameEventArgs : EventArgs
    {
        public LiveFrameEventArgs(byte[] pixels, int width, int height)
        {
            Pixels = pixels;
            Width = width;
            Height = height;
        }

        public byte[] Pixels { get; }
        public int Width { get; }
        public int Height { get; }
    }
}
