/*
 * Exposes the security feature to the app and registers its elevated fix and undo handlers, plus
 * one local undo handler under its own key.
 */
using Belrivel.Core;

namespace Belrivel.Security;

public static class Module
{
    public static IReadOnlyList<IFeature> CreateFeatures()
        => new IFeature[] { new SecurityFeature() };

    public static void RegisterElevated()
    {
        Elevation.Register("security.fix", Fixes.RunElevated);
        Elevation.RegisterUndo("security.undo", Fixes.RunUndoElevated);
        SystemChanges.RegisterLocalUndo("security.undo_autoplay_user", Fixes.UndoAutoPlayLocal);
    }
}
