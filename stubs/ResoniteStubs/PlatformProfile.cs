// Stand-in for SkyFrost.Base's platform profiles (Resonite's maker's library): the names and link schemes of the Resonite app.
namespace SkyFrost.Base;

public interface IPlatformProfile
{
    string Name { get; }
    string AppScheme { get; }
    string RecordScheme { get; }
    string SessionScheme { get; }
}

public class PlatformProfile : IPlatformProfile
{
    public static readonly PlatformProfile RESONITE = new("Resonite", "resonite", "resrec", "ressession");

    public string Name { get; }
    public string AppScheme { get; }
    public string RecordScheme { get; }
    public string SessionScheme { get; }

    PlatformProfile(string name, string appScheme, string recordScheme, string sessionScheme)
    {
        Name = name;
        AppScheme = appScheme;
        RecordScheme = recordScheme;
        SessionScheme = sessionScheme;
    }
}
