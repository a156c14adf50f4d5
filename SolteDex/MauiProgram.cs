/*
 * Builds the MAUI app: sets App as the root, adds the ZXing barcode reader controls and registers
 * two OpenSans fonts under alias names.
 */
using Microsoft.Extensions.Logging;
using ZXing.Net.Maui.Controls;

namespace SolteDex;
public static class MauiProgram
{
	public static MauiApp CreateMauiApp()
	{
		var builder = MauiApp.CreateBuilder();
		builder
			.UseMauiApp<App>()
            .UseBarcodeReader()
			.ConfigureFonts(fonts =>
			{
				fonts.AddFont("OpenSans-Regular.ttf", "OpenSansRegular");
				fonts.AddFont("OpenSans-Semibold.ttf", "OpenSansSemibold");
			});

		return builder.Build();
	}
}
