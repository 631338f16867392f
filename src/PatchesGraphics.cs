using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using SI.Core;

namespace Matchday;

// Patch nos ApplyLocalPathScan do ResourcesSubsystem do jogo: a cada caminho local que o jogo
// registra, o Recursos fica sabendo (GraphicsDoJogo).
[HarmonyPatch]
internal static class PatchesGraphics
{
    static IEnumerable<MethodBase> TargetMethods()
    {
        var t = AccessTools.TypeByName("SI.Core.ResourcesSubsystem");
        if (t == null) yield break;
        // Every non-abstract ApplyLocalPathScan declared on the type is patched, whatever its
        // parameter list.
        foreach (var m in t.GetMethods(
                     BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
            if (m.Name == "ApplyLocalPathScan" && !m.IsAbstract) yield return m;
    }

    // O primeiro argumento e um caminho (string) ou um registro de caminho local; qualquer erro
    // aqui e engolido para nao atrapalhar o jogo
    [HarmonyPrefix]
    static void Registrando(object[] __args)
    {
        try
        {
            if (__args == null || __args.Length == 0) return;
            if (__args[0] is string p)
            {
                Recursos.GraphicsDoJogo(p);
                return;
            }

            // A registration with a null or empty Path is ignored.
            if (__args[0] is ResourcesSubsystem.LocalPathRegistration reg && !string.IsNullOrEmpty(reg.Path))
                Recursos.GraphicsDoJogo(reg.Path);
        }
        catch { }
    }
}
