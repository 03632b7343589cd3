/*
 * Stand-in for OxyPlot.Wpf's PngExporter (the package is not served): renders a plot model through
 * the served OxyPlot.SkiaSharp exporter and decodes the PNG into a WPF bitmap, as the clipboard
 * copies and PlotView need it.
 */
using System.IO;
using System.Windows.Media.Imaging;

namespace OxyPlot.Wpf
{
    public class PngExporter
    {
        public int Width { get; set; }

        public int Height { get; set; }

        public BitmapSource ExportToBitmap(IPlotModel model)
        {
            using var stream = new MemoryStream();
            new SkiaSharp.PngExporter { Width = Width, Height = Height }.Export(model, stream);
            stream.Position = 0;
            var bitmap = new PngBitmapDecoder(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
            bitmap.Freeze();
            return bitmap;
        }
    }
}
