/*
 * Stand-in for OxyPlot.Wpf's PngExporter (the package is not served): renders a plot model through
 * the served OxyPlot.SkiaSharp exporter and decodes the PNG into a WPF bitmap, as the clipboard
 * copies and PlotView need it. A line series' dash array of odd length is repeated once, as WPF
 * draws it ({ 1 } as { 1, 1 }), since Skia refuses one.
 */
using System.IO;
using System.Linq;
using System.Windows.Media.Imaging;
using OxyPlot.Series;

namespace OxyPlot.Wpf
{
    public class PngExporter
    {
        public int Width { get; set; }

        public int Height { get; set; }

        public BitmapSource ExportToBitmap(IPlotModel model)
        {
            foreach (var series in ((PlotModel)model).Series.OfType<LineSeries>().Where(s => s.Dashes?.Length % 2 == 1))
            {
                series.Dashes = series.Dashes.Concat(series.Dashes).ToArray();
            }
            using var stream = new MemoryStream();
            new SkiaSharp.PngExporter { Width = Width, Height = Height }.Export(model, stream);
            stream.Position = 0;
            var bitmap = new PngBitmapDecoder(stream, BitmapCreateOptions.None, BitmapCacheOption.OnLoad).Frames[0];
            bitmap.Freeze();
            return bitmap;
        }
    }
}
