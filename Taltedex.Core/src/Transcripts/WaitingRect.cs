namespace Taltedex.Core.Transcripts
{
    /// <summary>Axis-aligned rectangle in device-independent pixels. No HTML, WPF or Win32 types.</summary>
    public readonly record struct WaitingRect(double X, double Y, double Width, double Height)
    {
        /// <summary>Right edge, Canvas.Left + Width.</summary>
        public double MaxX => this.X + this.Width;

        /// <summary>Vertical centre.</summary>
        public double MidY => this.Y + this.Height / 2;
    }
}
