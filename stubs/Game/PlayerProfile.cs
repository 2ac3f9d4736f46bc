// Stand-in for the game's own assembly: see README.md.

public class PlayerProfile
{
    private string m_playerName;

    public PlayerProfile(string playerName) { m_playerName = playerName; }

    public string GetName() { return m_playerName; }
}
