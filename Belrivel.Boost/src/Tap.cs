namespace Belrivel.Boost;

internal static class TapExtension
{
    /// <summary>Runs a setup step on a value inside an expression and hands the value on.</summary>
    public static T Tap<T>(this T value, Action<T> action)
    {
        action(value);
        return value;
    }
}
