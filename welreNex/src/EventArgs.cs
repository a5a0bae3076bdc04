/*
 * Event argument types that carry a channel, a calibration with its channel id, or a message with
 * a control id, along with result flags that can be changed after construction. Each constructor
 * sets a fixed default for every flag it does not take as a parameter.
 */
using System;
using welreNex.ViewModel;
using System.Windows;
namespace welreNex
{
  public class CheckChangedEventArgs : EventArgs
  {
    public CheckChangedEventArgs(Channel channel)
    {
      this.Channel = channel;
      // IsChanged always starts false and stays false unless something sets it after construction.
      this.IsChanged = false;
    }
    public Channel Channel { get; private set; }
    public bool IsChanged { get; set; }
  }

  public class ValidateEventArgs : EventArgs
  {
    public ValidateEventArgs(Channel channel)
    {
      this.Channel = channel;
      // The single-argument form assumes the channel is valid and asks for no NA value update.
      this.IsValid = true;
      this.UpdateNaValues = false;
    }

    public ValidateEventArgs(Channel channel, bool isValid, bool updateNaValues)
    {
      Channel = channel;
      IsValid = isValid;
      UpdateNaValues = updateNaValues;
    }

    public Channel Channel { get; private set; }
    public bool IsValid { get; set; }
    public bool UpdateNaValues { get; set; }
  }

  public class ValidateDateTimeEventArgs : EventArgs
  {
    public ValidateDateTimeEventArgs(Calibration c, int channelId)
    {
      this.Calibration = c;
      this.ChannelId = channelId;
      this.IsValid = true;
      // NeedOptionsDlg defaults to true here; the three-argument constructor is the only way to
      // start it false.
      this.NeedOptionsDlg = true;
    }

    public ValidateDateTimeEventArgs(Calibration c, int channelId, bool needOptionsDlg)
    {
      this.Calibration = c;
      this.ChannelId = channelId;
      // Both constructors start IsValid as true; neither takes it as a parameter.
      this.IsValid = true;
      this.NeedOptionsDlg = needOptionsDlg;
    }

    public Calibration Calibration { get; private set; }
    public int ChannelId { get; private set; }
    public bool NeedOptionsDlg { get; set; }
    public bool IsValid { get; set; }
  }

  public class ValidationErrorEventArgs : EventArgs
  {
    public ValidationErrorEventArgs(string message, ControlId ctrlId)
    {
      this.Message = message;
      this.ControlId = ctrlId;
    }
    /// <summary>
    /// Unlike the other argument types, Message and ControlId have public setters.
    /// </summary>
    public string Message { get; set; }
    public ControlId ControlId { get; set; }
  }

  public class CalibrationAddedEventArgs : EventArgs
  {
    public CalibrationAddedEventArgs(Calibration c)
    {
      this.Calibration = c;
    }
      public Calibration Calibration { get; private set; }
  }

}
