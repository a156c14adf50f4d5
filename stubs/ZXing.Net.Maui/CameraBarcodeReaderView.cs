// Stand-in for ZXing.Net.Maui.Controls, which is not served here, and for the phone's camera.
// It holds only the members that CB_QR and MauiProgram use. What the camera sees comes in through
// ProcessFrame as a grey-level frame; the frame is decoded with ZXing.Net and every value found is
// raised through BarcodesDetected.
using Microsoft.Maui.Controls;
using Microsoft.Maui.Hosting;

namespace ZXing.Net.Maui
{
    public class BarcodeReaderOptions
    {
        public bool AutoRotate { get; set; }
        public bool Multiple { get; set; }
        public bool TryHarder { get; set; }
        public bool TryInverted { get; set; }
    }

    public enum CameraLocation
    {
        Rear,
        Front
    }

    public class BarcodeResult
    {
        public BarcodeResult(string value) => Value = value;

        public string Value { get; }
    }

    public class BarcodeDetectionEventArgs : EventArgs
    {
        public BarcodeDetectionEventArgs(BarcodeResult[] results) => Results = results;

        public BarcodeResult[] Results { get; }
    }
}

namespace ZXing.Net.Maui.Controls
{
    public class CameraBarcodeReaderView : View
    {
        public BarcodeReaderOptions Options { get; set; } = new();
        public bool IsTorchOn { get; set; }
        public CameraLocation CameraLocation { get; set; }

        public event EventHandler<BarcodeDetectionEventArgs>? BarcodesDetected;

        /// <summary>The camera sees a frame of grey levels, one byte a pixel, row by row.</summary>
        public void ProcessFrame(byte[] grey, int width, int height)
        {
            var reader = new global::ZXing.BarcodeReaderGeneric { AutoRotate = Options.AutoRotate };
            reader.Options.TryHarder = Options.TryHarder;
            reader.Options.TryInverted = Options.TryInverted;
            var source = new global::ZXing.RGBLuminanceSource(grey, width, height, global::ZXing.RGBLuminanceSource.BitmapFormat.Gray8);
            var found = Options.Multiple
                ? reader.DecodeMultiple(source) ?? []
                : reader.Decode(source) is { } one ? [one] : [];
            if (found.Length > 0)
                BarcodesDetected?.Invoke(this, new BarcodeDetectionEventArgs(found.Select(r => new BarcodeResult(r.Text)).ToArray()));
        }
    }

    public static class CameraViewExtensions
    {
        public static MauiAppBuilder UseBarcodeReader(this MauiAppBuilder builder) => builder;
    }
}
