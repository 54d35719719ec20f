using System.Windows;
using Belrivel.Core;

namespace Belrivel.Boost;

public sealed class ToolboxFeature : IFeature
{
    public string Id => "toolbox";

    public string Title => "Toolbox";

    public string Glyph => "\ue90f";

    public int Order => 18;

    /// <summary>
    /// The toolbox supplies no protection sources, so an empty list is returned rather than null.
    /// </summary>
    public IReadOnlyList<IProtectionSource> ProtectionSources { get; } =
        Array.Empty<IProtectionSource>();

    public FrameworkElement CreatePage() => new ToolboxPage();
}
