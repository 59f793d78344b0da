// Stand-in for the OxyPlot.Wpf renderer (OxyPlot.Wpf.PlotView), which NuGet does not serve here.
// A plain control that holds the PlotModel it is bound to; it draws nothing.
using System.Windows;
using System.Windows.Controls;
using OxyPlot;

namespace OxyPlot.Wpf
{
    /// <summary>
    /// Draws nothing, unlike OxyPlot's PlotView, which renders Model.
    /// </summary>
    public class PlotView : Control
    {
        public static readonly DependencyProperty ModelProperty =
            DependencyProperty.Register(nameof(Model), typeof(PlotModel), typeof(PlotView));

        public PlotModel Model
        {
            get => (PlotModel)GetValue(ModelProperty);
            set => SetValue(ModelProperty, value);
        }
    }
}
