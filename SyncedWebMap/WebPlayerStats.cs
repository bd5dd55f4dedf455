/*
 * Plain fields for a player's health, armor and character id, plus a boat's position and heading.
 */
namespace SyncedWebMap
{
  public sealed class WebPlayerStats
  {
    public float Health;
    public float MaxHealth;
    public float Armor;
    public float Received;
    public ZDOID Character;
    public string Boat;
    public float BoatX;
    public float BoatZ;
    public float BoatHeading;
  }
}
