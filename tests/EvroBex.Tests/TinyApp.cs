using System.Reflection;
using System.Reflection.Emit;
using System.Reflection.Metadata;
using System.Reflection.Metadata.Ecma335;
using System.Reflection.PortableExecutable;

namespace EvroBex.Tests;

/// <summary>
/// A tiny dotnet app for the hosts to run: appends "pid args" to &lt;name&gt;.runs beside itself, then sleeps for good
/// when started without arguments, else exits.
/// </summary>
public static class TinyApp
{
    public static void Write(string folder, string name)
    {
        Directory.CreateDirectory(folder);
        var assembly = new PersistedAssemblyBuilder(new AssemblyName(name), typeof(object).Assembly);
        var type = assembly.DefineDynamicModule(name).DefineType("P", TypeAttributes.Public | TypeAttributes.Abstract | TypeAttributes.Sealed);
        var main = type.DefineMethod("Main", MethodAttributes.Public | MethodAttributes.Static, typeof(void), [typeof(string[])]);
        var il = main.GetILGenerator();
        var pid = il.DeclareLocal(typeof(int));
        var end = il.DefineLabel();
        il.Emit(OpCodes.Call, typeof(AppContext).GetProperty(nameof(AppContext.BaseDirectory))!.GetMethod!);
        il.Emit(OpCodes.Ldstr, name + ".runs");
        il.Emit(OpCodes.Call, typeof(Path).GetMethod(nameof(Path.Combine), [typeof(string), typeof(string)])!);
        il.Emit(OpCodes.Call, typeof(Environment).GetProperty(nameof(Environment.ProcessId))!.GetMethod!);
        il.Emit(OpCodes.Stloc, pid);
        il.Emit(OpCodes.Ldloca, pid);
        il.Emit(OpCodes.Call, typeof(int).GetMethod(nameof(int.ToString), Type.EmptyTypes)!);
        il.Emit(OpCodes.Ldstr, " ");
        il.Emit(OpCodes.Ldstr, " ");
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Call, typeof(string).GetMethod(nameof(string.Join), [typeof(string), typeof(string[])])!);
        il.Emit(OpCodes.Ldstr, "\n");
        il.Emit(OpCodes.Call, typeof(string).GetMethod(nameof(string.Concat), [typeof(string), typeof(string), typeof(string), typeof(string)])!);
        il.Emit(OpCodes.Call, typeof(File).GetMethod(nameof(File.AppendAllText), [typeof(string), typeof(string)])!);
        il.Emit(OpCodes.Ldarg_0);
        il.Emit(OpCodes.Ldlen);
        il.Emit(OpCodes.Brtrue, end);
        il.Emit(OpCodes.Ldc_I4_M1);
        il.Emit(OpCodes.Call, typeof(Thread).GetMethod(nameof(Thread.Sleep), [typeof(int)])!);
        il.MarkLabel(end);
        il.Emit(OpCodes.Ret);
        type.CreateType();

        var metadata = assembly.GenerateMetadata(out var ilStream, out var fieldData);
        var pe = new ManagedPEBuilder(PEHeaderBuilder.CreateExecutableHeader(), new MetadataRootBuilder(metadata), ilStream,
            mappedFieldData: fieldData, entryPoint: MetadataTokens.MethodDefinitionHandle(main.MetadataToken));
        var blob = new BlobBuilder();
        pe.Serialize(blob);
        using (var file = File.Create(Path.Combine(folder, name + ".dll")))
            blob.WriteContentTo(file);
        File.WriteAllText(Path.Combine(folder, name + ".runtimeconfig.json"),
            $"{{\"runtimeOptions\":{{\"tfm\":\"net{Environment.Version.Major}.0\",\"framework\":{{\"name\":\"Microsoft.NETCore.App\",\"version\":\"{Environment.Version.Major}.0.0\"}}}}}}");
    }

    /// <summary>The "pid args" lines the app wrote so far.</summary>
    public static string[] Runs(string folder, string name)
    {
        var path = Path.Combine(folder, name + ".runs");
        return File.Exists(path) ? File.ReadAllLines(path) : [];
    }

    public static string[] WaitForRuns(string folder, string name, int count, int seconds = 30)
    {
        for (var i = 0; i < seconds * 10 && Runs(folder, name).Length < count; i++)
            Thread.Sleep(100);
        return Runs(folder, name);
    }
}
