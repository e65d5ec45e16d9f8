using System.Globalization;

namespace Bellario.Platform;

internal static class Initializer
{
    /// <summary>The argument after the first <paramref name="name"/>, or default when there is none.</summary>
    internal static T? ValueOf<T>(string[] args, string name)
    {
        int i = Array.IndexOf(args, name);
        return i < 0 || i + 1 >= args.Length ? default : (T)Convert.ChangeType(args[i + 1], typeof(T), CultureInfo.InvariantCulture);
    }
}

internal static class ServiceClient
{
    internal static string NewKey() => Guid.NewGuid().ToString("D");
}
