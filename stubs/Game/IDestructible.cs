// Stand-in for the game's own assembly: see README.md.
public interface IDestructible
{
    void Damage(HitData hit);
}
