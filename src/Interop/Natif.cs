namespace VelnoNix.Interop;

public static class Natif
{
    /// <summary>Un FILETIME en date ; null pour 0 ou moins, et pour ce que la conversion refuse.</summary>
    public static DateTimeOffset? DepuisFileTime(long fileTime)
    {
        if (fileTime <= 0) return null;
        try
        {
            return DateTimeOffset.FromFileTime(fileTime);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }
}
