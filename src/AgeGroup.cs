namespace MutagenicWilds
{
    /// <summary>
    /// Age marks read from a creature's ZDO. A kid's "kid of" value is the hash of its adult
    /// prefab, so Adult is the int 0 that means "no adult form" (AgeGroups.KidOfPrefab).
    /// </summary>
    public static class AgeGroup
    {
        public const int Adult = 0;
    }
}
