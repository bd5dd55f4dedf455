/*
 * Plain fields for one ping: owner, X/Z position and an expiry value.
 */
namespace SyncedWebMap
{
  public sealed class WebPing
  {
    public string Id;
    public string Name;
    public long Owner;
    public float X;
    public float Z;
    public float Expires;
  }
}
