namespace Elvelix.Utilities
{
    /// <summary>
    /// Magazine state of a HistoryItem (MagazineState column). The code also uses the plain values
    /// 0 (not checked yet), 1 (feed found), 3 (feed found on a later visit) and 4 (duplicate of a
    /// feed already on the start page); the named states below keep clear of them.
    /// </summary>
    public enum MAGAZINE_STATES
    {
        YES_RSS = 1,
        NO_RSS = 2,
        REFUSED = 5,
        CONFIRMED = 6
    }
}
