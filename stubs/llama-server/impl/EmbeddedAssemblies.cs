using System;
using System.IO;
using System.Reflection;
using System.Runtime.CompilerServices;

namespace LlamaServerStandIn;

/// <summary>
/// Loads the assemblies this DLL carries as resources (see llama-server-impl.csproj) when the
/// runtime asks for one that is not beside it.
/// </summary>
internal static class EmbeddedAssemblies
{
    public static void Install() => AppDomain.CurrentDomain.AssemblyResolve += Resolve;

    private static Assembly Resolve(object sender, ResolveEventArgs args)
    {
        var name = new AssemblyName(args.Name).Name + ".dll";
        using var stream = typeof(EmbeddedAssemblies).Assembly.GetManifestResourceStream(name);
        if (stream == null)
            return null;

        var bytes = new byte[stream.Length];
        stream.Read(bytes, 0, bytes.Length);
        return Assembly.Load(bytes);
    }
}

/// <summary>
/// What the launcher calls: the resolver goes in before any JSON type is touched. Mono lays out a
/// class (and runs its static initialisers) when it compiles a method that calls into it, so the
/// server is reached only through a method compiled after the resolver is in.
/// </summary>
public static class Entry
{
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static int Run(string[] args)
    {
        EmbeddedAssemblies.Install();
        return Serve(args);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int Serve(string[] args) => Server.Main(args);
}
