namespace Cymevo.Launcher.Http;

/// <summary>The process-wide random source behind the retry jitter.</summary>
public sealed class SharedRandomSource : IRandomSource
{
    public static readonly SharedRandomSource Instance = new();

    private SharedRandomSource()
    {
    }

    public double NextUnit() => Random.Shared.NextDouble();
}
