/*
 * Implemented by objects that can be told to raise a close request.
 */
namespace Garrezo.UI
{
  public interface IFireRequestClose
  {
    void DoRequestClose();
  }
}
