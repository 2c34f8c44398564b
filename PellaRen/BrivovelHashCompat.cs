/// <summary>
/// Wraps the game's stable string hash, giving 0 for null input.
/// </summary>
public static class BrivovelHashCompat
{
    public static int StableHash(string value)
    {
        return value == null ? 0 : StringExtensionMethods.GetStableHashCode(value);
    }
}
