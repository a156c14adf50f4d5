/*
 * Modal page that reads one camera barcode and hands the decoded values to a subscriber.
 * Construction builds a ZXing camera reader on the rear camera, flips its torch state and adds it
 * to the page layout. It then waits on a TaskCompletionSource until the first detection fills the
 * shared result list. After that it shows a busy indicator, raises CbReadEvent with that list and
 * pops the modal. The cancel button pops without raising the event.
 */
using ZXing.Net.Maui.Controls;
using ZXing.Net.Maui;

namespace SolteDex;

public partial class CB_QR : ContentPage
{
    public event CBRead CbReadEvent;
    public delegate void CBRead(List<string> data);

    /// <summary>
    /// Filled only by the first detection and passed as is to CbReadEvent subscribers.
    /// </summary>
    public List<string> result = new List<string>();

    public CB_QR()
	{
		InitializeComponent();
        AddCb();
    }

    /// <summary>
    /// Runs from the constructor without being awaited, so construction returns before any scan
    /// finishes.
    /// </summary>
    async void AddCb()
    {
        Permission.Camera();

        CameraBarcodeReaderView cb = new()
        {
            Options = new()
            {
                AutoRotate = true,
                Multiple = false,
                TryHarder = true,
                TryInverted = true
            }
        };

        cb.IsTorchOn = !cb.IsTorchOn;
        cb.CameraLocation = CameraLocation.Rear;
        SL.Children.Add(cb);

        // Completing this once releases the await below and makes later detections return early.
        var firstDetection = new TaskCompletionSource<string>();

        cb.BarcodesDetected += (sender, e) =>
        {
            // A later detection leaves the collected values alone while the subscriber reads them.
            if (firstDetection.Task.IsCompleted) return;
            try
            {
                // On a trouvé des codes bar
                foreach (var barcode in e.Results)
                {
                    result.Add(barcode.Value);
                }
                // The string value is never read; completion alone resumes AddCb.
                firstDetection.SetResult("");
            }
            catch { }
        };

        await firstDetection.Task;

        // On sort du mode scan
        try
        {
            LblResult.Text = "En cours de traitement...";
            Ai.IsRunning = true;
            Ai.IsVisible = true;
            // With no subscriber this throws, and the catch shows the message and leaves the page
            // open.
            CbReadEvent(result);
            // Not awaited, so failures while popping do not reach the catch.
            Navigation.PopModalAsync();
        }
        catch (Exception ex)
        {
            LblResult.Text = ex.Message;
            Ai.IsRunning = false;
        }
    }

    private void BtnCancel_Clicked(object sender, EventArgs e)
    {
        Navigation.PopModalAsync();
    }
}
