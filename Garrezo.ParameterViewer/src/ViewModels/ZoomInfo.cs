namespace Garrezo.ParameterViewer.ViewModels
{
    /// <summary>
    /// Holds the x-axis range in effect while the chart is zoomed.
    /// </summary>
    internal class ZoomInfo
    {
        public double XMin; // Minimum x-axis dimension when zoomed
        public double XMax; // Maximum x-axis dimension when zoomed
    }
}
