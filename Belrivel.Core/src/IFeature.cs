using System.Windows;

namespace Belrivel.Core;

public interface IFeature
{
    /// <summary>
    /// Matched by Notify and Navigator feature ids, so it must not change between releases.
    /// </summary>
    string Id { get; }                       // stable id
    string Title { get; }                    // sidebar label
    string Glyph { get; }                    // sidebar icon glyph
    int Order { get; }                       // sidebar order

    /// <summary>Protection sources this module provides.</summary>
    IReadOnlyList<IProtectionSource> ProtectionSources { get; }

    /// <summary>Starts the module's background work.</summary>
    Task StartAsync(CancellationToken ct)
    {
        // Default for modules with no background work.
        return Task.CompletedTask;
    }
    FrameworkElement CreatePage();
}
