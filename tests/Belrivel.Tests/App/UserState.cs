using System.Reflection;
using System.Reflection.Emit;
using Belrivel.Core;
using Belrivel.Tests.Core;

namespace Belrivel.Tests.App;

/// <summary>The App tests share settings, the install and updates folders and the process path.</summary>
[CollectionDefinition("App", DisableParallelization = true)]
public class AppCollection { }

/// <summary>
/// Sets the user's files or folders aside and saves settings, and puts all of it back on Dispose.
/// <see cref="RunAs"/> makes this process start from another file, as the installed, staged or
/// rollback copy does: the Direct copy decides what to do by its own path
/// (<c>Environment.ProcessPath</c>), which has no other way in.
/// </summary>
sealed class UserState : IDisposable
{
    private static readonly FieldInfo ProcessPath =
        typeof(Environment).GetField("s_processPath", BindingFlags.NonPublic | BindingFlags.Static)!;
    private readonly string _ownPath = Environment.ProcessPath!;
    private readonly string[] _paths;
    private readonly string?[] _made;
    private readonly Action _restoreSettings;

    public UserState(string[] paths, params string[] keys)
    {
        _paths = paths;
        _restoreSettings = UserDataGuard.KeepSettings(keys);
        // The highest missing folder above each path: the test's own when it appears.
        _made = paths.Select(p =>
        {
            string? top = null;
            for (var d = Path.GetDirectoryName(p); d != null && !Directory.Exists(d); d = Path.GetDirectoryName(d)) top = d;
            return top;
        }).ToArray();
        foreach (var p in paths)
            if (File.Exists(p)) File.Move(p, p + ".kept");
            else if (Directory.Exists(p)) Directory.Move(p, p + ".kept");
    }

    /// <summary>DirectUpdater.UpdatesDir, which creates the folder when asked for it.</summary>
    public static string UpdatesDir => Path.Combine(AppPaths.Root, "updates");

    public void RunAs(string exe) => ProcessPath.SetValue(null, exe);

    /// <summary>A file standing for Belrivel.exe: a .NET assembly whose product and file version
    /// read as Belrivel <paramref name="version"/>.</summary>
    public static byte[] Belrivel(Version version)
    {
        var asm = new PersistedAssemblyBuilder(new AssemblyName("Belrivel"), typeof(object).Assembly);
        asm.SetCustomAttribute(new CustomAttributeBuilder(typeof(AssemblyProductAttribute).GetConstructor([typeof(string)])!, ["Belrivel"]));
        asm.SetCustomAttribute(new CustomAttributeBuilder(typeof(AssemblyFileVersionAttribute).GetConstructor([typeof(string)])!, [version.ToString()]));
        asm.DefineDynamicModule("Belrivel");
        using var ms = new MemoryStream();
        asm.Save(ms);
        return ms.ToArray();
    }

    public void Dispose()
    {
        ProcessPath.SetValue(null, _ownPath);
        _restoreSettings();
        for (int i = 0; i < _paths.Length; i++)
        {
            var p = _paths[i];
            if (File.Exists(p)) File.Delete(p);
            else if (Directory.Exists(p)) Directory.Delete(p, true);
            if (File.Exists(p + ".kept")) File.Move(p + ".kept", p);
            else if (Directory.Exists(p + ".kept")) Directory.Move(p + ".kept", p);
            else if (_made[i] != null && Directory.Exists(_made[i])) Directory.Delete(_made[i]!, true);
        }
    }
}
