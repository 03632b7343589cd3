/*
 * Stand-in for OxyPlot.Wpf's PlotView control (the package is not served): shows its Model at the
 * control's size, rendered through PngExporter. InvalidatePlot may come from any thread, so the
 * redraw is queued on the control's Dispatcher and the model's SyncRoot is held while rendering.
 * The model is attached while the control is loaded and detached when the Model changes or the
 * control unloads, so a new view can show it after a tab switch. Mouse input goes to OxyPlot's
 * PlotController: the wheel zooms and a right-button drag pans.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace OxyPlot.Wpf
{
    public class PlotView : Control, IPlotView
    {
        public static readonly DependencyProperty ModelProperty = DependencyProperty.Register(
            nameof(Model), typeof(PlotModel), typeof(PlotView), new PropertyMetadata(null, ModelChanged));

        private readonly PlotController controller = new PlotController();

        public PlotView()
        {
            Loaded += (s, e) => Attach(Model);
            Unloaded += (s, e) => Detach(Model);
        }

        public PlotModel Model
        {
            get => (PlotModel)GetValue(ModelProperty);
            set => SetValue(ModelProperty, value);
        }

        public PlotModel ActualModel => Model;

        Model IView.ActualModel => Model;

        public IController ActualController => controller;

        public OxyRect ClientArea => new OxyRect(0, 0, ActualWidth, ActualHeight);

        private static void ModelChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
        {
            var view = (PlotView)d;
            view.Detach((PlotModel)e.OldValue);
            if (view.IsLoaded)
            {
                view.Attach((PlotModel)e.NewValue);
            }
            view.InvalidateVisual();
        }

        private void Attach(PlotModel model)
        {
            ((IPlotModel)model)?.AttachPlotView(this);
            InvalidateVisual();
        }

        private void Detach(PlotModel model)
        {
            if (model != null && model.PlotView == this)
            {
                ((IPlotModel)model).AttachPlotView(null);
            }
        }

        public void InvalidatePlot(bool updateData = true)
        {
            Dispatcher.BeginInvoke(new Action(InvalidateVisual));
        }

        protected override void OnRender(DrawingContext drawingContext)
        {
            var model = Model;
            if (model == null || ActualWidth < 1 || ActualHeight < 1)
            {
                return;
            }
            lock (model.SyncRoot)
            {
                var exporter = new PngExporter { Width = (int)ActualWidth, Height = (int)ActualHeight };
                drawingContext.DrawImage(exporter.ExportToBitmap(model), new Rect(0, 0, ActualWidth, ActualHeight));
            }
        }

        protected override void OnMouseWheel(MouseWheelEventArgs e)
        {
            e.Handled = controller.HandleMouseWheel(this, new OxyMouseWheelEventArgs { Delta = e.Delta, Position = Position(e) });
        }

        protected override void OnMouseDown(MouseButtonEventArgs e)
        {
            var button = e.ChangedButton == MouseButton.Right ? OxyMouseButton.Right
                : e.ChangedButton == MouseButton.Middle ? OxyMouseButton.Middle : OxyMouseButton.Left;
            CaptureMouse();
            e.Handled = controller.HandleMouseDown(this, new OxyMouseDownEventArgs { ChangedButton = button, ClickCount = e.ClickCount, Position = Position(e) });
        }

        protected override void OnMouseMove(MouseEventArgs e)
        {
            e.Handled = controller.HandleMouseMove(this, new OxyMouseEventArgs { Position = Position(e) });
        }

        protected override void OnMouseUp(MouseButtonEventArgs e)
        {
            ReleaseMouseCapture();
            e.Handled = controller.HandleMouseUp(this, new OxyMouseEventArgs { Position = Position(e) });
        }

        private ScreenPoint Position(MouseEventArgs e)
        {
            var point = e.GetPosition(this);
            return new ScreenPoint(point.X, point.Y);
        }

        public void SetCursorType(CursorType cursorType)
        {
        }

        public void ShowZoomRectangle(OxyRect rectangle)
        {
        }

        public void HideZoomRectangle()
        {
        }

        public void ShowTracker(TrackerHitResult trackerHitResult)
        {
        }

        public void HideTracker()
        {
        }

        public void SetClipboardText(string text)
        {
        }
    }
}
