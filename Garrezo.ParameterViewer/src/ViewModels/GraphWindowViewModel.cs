namespace Garrezo.ParameterViewer.ViewModels
{
    /// <summary>
    /// Data context of a separate graph window: its title and its own copy of the graph.
    /// </summary>
    public class GraphWindowViewModel
    {
        public GraphWindowViewModel(GraphWindow window, string title, GraphControlViewModel graphControlViewModel)
        {
            Title = title;
            MyGraphControlViewModel = graphControlViewModel;
            MyGraphControlViewModel.AssignHotKeys(window);
        }

        public string Title { get; private set; }

        public GraphControlViewModel MyGraphControlViewModel { get; private set; }

        public void Refresh()
        {
            MyGraphControlViewModel.Refresh();
        }
    }
}
