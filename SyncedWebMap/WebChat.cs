/*
 * One chat message as plain string fields, its time included.
 */
namespace SyncedWebMap
{
  public sealed class WebChat
  {
    public string Id;
    public string Name;
    public string Text;
    public string Time;
  }
}
