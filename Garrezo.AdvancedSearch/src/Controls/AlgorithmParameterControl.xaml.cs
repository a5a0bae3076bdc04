/*
 * A click-to-edit selector. At rest, a text block shows the chosen algorithm or parameter, or the
 * watermark when nothing is chosen, and a left click swaps it for one or two combo boxes. With
 * ShowAlgorithmOnly set, only the algorithm combo is used and the text comes from Algorithms at
 * index SelectedAlgorithm. Otherwise, closing the algorithm combo's drop-down opens the parameter
 * combo, and closing that one writes the chosen parameter back and returns to the text block. The
 * dependency-property callbacks keep the text block in step with bound values, and BeginEditing is
 * raised each time editing starts.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace Garrezo.AdvancedSearch.Controls
{
  public partial class AlgorithmParameterControl : UserControl
  {
    public static readonly DependencyProperty WatermarkTextProperty = DependencyProperty.Register(nameof(WatermarkText), typeof(string),
      typeof(AlgorithmParameterControl), new PropertyMetadata(null, OnWatermarkTextChanged));

    public AlgorithmParameterControl()
    {
      InitializeComponent();
    }

    public string WatermarkText
    {
      get { return (string)GetValue(WatermarkTextProperty); }
      set { SetValue(WatermarkTextProperty, value); }
    }

    /// <summary>
    /// The watermark only reaches the text block while SelectedParameter is null or empty;
    /// otherwise the selected parameter keeps the display.
    /// </summary>
    static void OnWatermarkTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var control = d as AlgorithmParameterControl;
      if (control == null) return;
      if (string.IsNullOrEmpty(control.SelectedParameter))
      {
        control._txtBlock.Text = control.WatermarkText;
      }
    }

    public IEnumerable<string> Algorithms
    {
      get { return (IEnumerable<string>)GetValue(AlgorithmsProperty); }
      set { SetValue(AlgorithmsProperty, value); }
    }

    /// <summary>
    /// Algorithms, SelectedAlgorithm and ShowAlgorithmOnly all share OnAlgorithmsChanged, so
    /// changing any of the three refreshes the text block.
    /// </summary>
    public static readonly DependencyProperty AlgorithmsProperty = DependencyProperty.Register(nameof(Algorithms),
      typeof(IEnumerable<string>), typeof(AlgorithmParameterControl), new PropertyMetadata(null, OnAlgorithmsChanged));

    /// <summary>
    /// In algorithm-only mode the text is read from Algorithms by index, and an index out of range
    /// (for example 3 with three items) leaves the old text in place. Otherwise an empty
    /// SelectedParameter is filled with the first of Parameters, which also runs
    /// OnSelectedParameterChanged and goes out through the two-way binding; the watermark is shown
    /// if it is still empty.
    /// </summary>
    static void OnAlgorithmsChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var control = d as AlgorithmParameterControl;
      if (control == null) return;
      if (control.ShowAlgorithmOnly)
      {
        if (control.Algorithms != null && control.SelectedAlgorithm >= 0 && control.SelectedAlgorithm < control.Algorithms.Count())
        {
          control._txtBlock.Text = control.Algorithms.ElementAt(control.SelectedAlgorithm);
        }
      }
      else
      {
        if (string.IsNullOrEmpty(control.SelectedParameter) && control.Parameters != null)
        {
          control.SelectedParameter = control.Parameters.FirstOrDefault();
        }
        control._txtBlock.Text = string.IsNullOrEmpty(control.SelectedParameter) ? control.WatermarkText : control.SelectedParameter;
      }
    }

    public int SelectedAlgorithm
    {
      get { return (int)GetValue(SelectedAlgorithmProperty); }
      set { SetValue(SelectedAlgorithmProperty, value); }
    }

    public static readonly DependencyProperty SelectedAlgorithmProperty = DependencyProperty.Register(nameof(SelectedAlgorithm),
      typeof(int), typeof(AlgorithmParameterControl),
      new FrameworkPropertyMetadata(0, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnAlgorithmsChanged));

    public bool ShowAlgorithmOnly
    {
      get { return (bool)GetValue(ShowAlgorithmOnlyProperty); }
      set { SetValue(ShowAlgorithmOnlyProperty, value); }
    }

    public static readonly DependencyProperty ShowAlgorithmOnlyProperty = DependencyProperty.Register(nameof(ShowAlgorithmOnly),
      typeof(bool), typeof(AlgorithmParameterControl), new PropertyMetadata(default(bool), OnAlgorithmsChanged));

    public IEnumerable<string> Parameters
    {
      get { return (IEnumerable<string>)GetValue(ParametersProperty); }
      set { SetValue(ParametersProperty, value); }
    }

    /// <summary>
    /// Parameters has no change callback, so assigning a new list does not refresh the text block
    /// until one of the other properties changes.
    /// </summary>
    public static readonly DependencyProperty ParametersProperty = DependencyProperty.Register(nameof(Parameters),
      typeof(IEnumerable<string>), typeof(AlgorithmParameterControl), new PropertyMetadata());

    public string SelectedParameter
    {
      get { return (string)GetValue(SelectedParameterProperty); }
      set { SetValue(SelectedParameterProperty, value); }
    }

    public static readonly DependencyProperty SelectedParameterProperty = DependencyProperty.Register(nameof(SelectedParameter),
      typeof(string), typeof(AlgorithmParameterControl),
      new FrameworkPropertyMetadata(null, FrameworkPropertyMetadataOptions.BindsTwoWayByDefault, OnSelectedParameterChanged));

    /// <summary>
    /// Same algorithm-only branch as OnAlgorithmsChanged; in parameter mode the text block mirrors
    /// SelectedParameter, falling back to the watermark when it is null or empty.
    /// </summary>
    static void OnSelectedParameterChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
      var control = d as AlgorithmParameterControl;
      if (control == null) return;
      if (control.ShowAlgorithmOnly)
      {
        if (control.Algorithms != null && control.SelectedAlgorithm >= 0 && control.SelectedAlgorithm < control.Algorithms.Count())
        {
          control._txtBlock.Text = control.Algorithms.ElementAt(control.SelectedAlgorithm);
        }
      }
      else
      {
        if (string.IsNullOrEmpty(control.SelectedParameter))
        {
          control._txtBlock.Text = control.WatermarkText;
        }
        else
        {
          control._txtBlock.Text = control.SelectedParameter;
        }
      }
    }

    /// <summary>
    /// Only a left click starts editing. The text block is hidden and the algorithm combo is shown,
    /// plus the parameter combo unless in algorithm-only mode; an unselected algorithm combo that
    /// has items is set to its first entry, so the indexer below gets a valid index.
    /// </summary>
    void _txtBlock_MouseDown(object sender, MouseButtonEventArgs e)
    {
      if (e.ChangedButton != MouseButton.Left) return;
      _txtBlock.Visibility = Visibility.Collapsed;
      _comboBoxAlgo.Visibility = Visibility.Visible;
      if (!ShowAlgorithmOnly)
      {
        _comboBoxParam.Visibility = Visibility.Visible;
      }

      if (_comboBoxAlgo.SelectedIndex < 0 && _comboBoxAlgo.Items.Count > 0)
      {
        _comboBoxAlgo.SelectedIndex = 0;
      }
      if (_comboBoxAlgo.SelectedItem == null && _comboBoxAlgo.Items.Count > 0)
      {
        _comboBoxAlgo.SelectedItem = _comboBoxAlgo.Items[_comboBoxAlgo.SelectedIndex];
      }
      // The drop-down is opened later, after short sleeps on a thread-pool thread, through
      // BeginInvoke on the combo's dispatcher, so the open runs on the UI thread once the current
      // mouse handling has finished.
      System.Threading.ThreadPool.QueueUserWorkItem(o =>
      {
        System.Threading.Thread.Sleep(10);
        AppHelper.DoEvents();
        System.Threading.Thread.Sleep(10);
        _comboBoxAlgo.Dispatcher.BeginInvoke((Action)(() =>
        {
          _comboBoxAlgo.IsDropDownOpen = true;
        }));
      });
      // Marking the event handled stops the click from bubbling further before BeginEditing is
      // raised.
      e.Handled = true;
      OnBeginEditing();
    }

    /// <summary>
    /// Wired to both combos. Closing the algorithm combo in parameter mode chains straight into the
    /// parameter drop-down and preselects its first item; closing the parameter combo, or the
    /// algorithm combo in algorithm-only mode, copies the selection into the text block and returns
    /// to display mode.
    /// </summary>
    void _comboBox_DropDownClosed(object sender, EventArgs e)
    {
      var rcb = sender as ComboBox;
      if (rcb == null) return;
      if (!ShowAlgorithmOnly && rcb == _comboBoxAlgo)
      {
        _comboBoxParam.IsDropDownOpen = true;
        if (_comboBoxParam.SelectedItem == null && _comboBoxParam.Items.Count > 0)
        {
          _comboBoxParam.SelectedItem = _comboBoxParam.Items[0];
        }
      }
      else
      {
        if (ShowAlgorithmOnly)
        {
          _txtBlock.Text = _comboBoxAlgo.SelectedItem as string;
        }
        // With no parameter selected, the text block keeps its previous text.
        if (!ShowAlgorithmOnly && _comboBoxParam.SelectedItem != null)
        {
          _txtBlock.Text = _comboBoxParam.SelectedItem as string;
        }
        _comboBoxAlgo.Visibility = Visibility.Collapsed;
        _comboBoxParam.Visibility = Visibility.Collapsed;
        _txtBlock.Visibility = Visibility.Visible;
      }
    }

    /// <summary>
    /// Raised once per left click that starts editing, after the drop-down open has been queued.
    /// </summary>
    public event EventHandler BeginEditing;

    void OnBeginEditing()
    {
      BeginEditing?.Invoke(this, EventArgs.Empty);
    }
  }
}
