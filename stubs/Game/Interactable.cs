// Stand-in for the game's own assembly: see README.md.

public interface Interactable
{
    bool Interact(Humanoid user, bool hold, bool alt);
}
