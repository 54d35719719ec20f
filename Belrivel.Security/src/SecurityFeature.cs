/*
 * Describes the security feature to the host app: its identity, title, icon, ordering, the page it
 * shows and its single protection source.
 */
using System.Windows;
using Belrivel.Core;

namespace Belrivel.Security;

public sealed class SecurityFeature : IFeature
{
    public string Id => "security";
    public string Title => "Security check";
    public string Glyph => "\uEA18";
    public int Order => 10;

    public FrameworkElement CreatePage() => new SecurityPage();

    public IReadOnlyList<IProtectionSource> ProtectionSources { get; } = new IProtectionSource[] { new SecuritySource() };
}
