using System.Reflection;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using SI.Bindable;
using static SI.Bindable.Bindings;
using SI.Core;

namespace Matchday;

/// <summary>
/// Chamada direta dos métodos nativos de Bindings (Bind, Set) pelo
/// ponteiro do método, com os argumentos montados à mão.
/// </summary>
internal static class ChamadaNativa
{
    private const string MetodoBind = "NativeMethodInfoPtr_Bind_Public_Key_byref_ReadOnlySpan_1_Char_Object_ValueChangedCallback_0";
    private const string MetodoSet = "NativeMethodInfoPtr_Set_Public_Key_byref_ReadOnlySpan_1_Char_TypedValue_NodeFlags_SetFlags_0";

    private static readonly Dictionary<string, nint> Metodos = new();

    private static nint Ponteiro(string campo)
    {
        if (Metodos.TryGetValue(campo, out var p)) return p;
        p = (nint)(typeof(Bindings).GetField(campo, BindingFlags.Static | BindingFlags.NonPublic)
            ?? throw new MissingFieldException(nameof(Bindings), campo)).GetValue(null)!;
        if (p == 0) throw new InvalidOperationException("método nativo ausente: " + campo);
        return Metodos[campo] = p;
    }

    private static unsafe ulong Chamar(string metodo, Bindings dados, void** args)
    {
        if (dados == null) throw new InvalidOperationException("sistema de dados do jogo (BindingSubsystem) ainda nao existe");
        nint erro = 0;
        var resultado = IL2CPP.il2cpp_runtime_invoke(
            Ponteiro(metodo), IL2CPP.Il2CppObjectBaseToPtrNotNull(dados), args, ref erro);
        Il2CppException.RaiseExceptionIfNecessary(erro);
        return resultado != 0 ? *(ulong*)IL2CPP.il2cpp_object_unbox(resultado) : 0;
    }

    // Devolve a alça do vínculo criado, em 8 bytes.
    public static unsafe ulong Bind(Bindings dados, string caminho, ValueChangedCallback callback, List<Il2CppObjectBase> vivos)
    {
        // o callback fica na lista de vivos enquanto o vínculo existir
        vivos.Add(callback);

        // o texto do caminho vai em memória nativa, liberada ao fim da chamada
        var texto = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(caminho);
        try
        {
            // ReadOnlySpan<char>: ponteiro do texto e tamanho
            var trecho = stackalloc byte[16];
            *(nint*)trecho = texto;
            *(int*)(trecho + 8) = caminho.Length;

            var cru = new Il2CppSystem.Object();
            vivos.Add(cru);
            var args = stackalloc void*[3];
            args[0] = trecho;
            args[1] = IL2CPP.Il2CppObjectBaseToPtrNotNull(cru);
            args[2] = IL2CPP.Il2CppObjectBaseToPtrNotNull(callback);

            return Chamar(MetodoBind, dados, args);
        }
        finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(texto); }
    }

    // Grava uma cópia do valor no caminho; devolve a alça do nó, em 8 bytes.
    public static unsafe ulong Set(Bindings dados, string caminho, TypedValue valor)
    {
        // o texto do caminho vai em memória nativa, liberada ao fim da chamada
        var texto = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(caminho);
        try
        {
            // ReadOnlySpan<char>: ponteiro do texto e tamanho
            var trecho = stackalloc byte[16];
            *(nint*)trecho = texto;
            *(int*)(trecho + 8) = caminho.Length;

            // nenhuma opção de nó nem de gravação
            NodeFlags opcoesNo = 0;
            SetFlags opcoesSet = 0;
            var args = stackalloc void*[4];
            args[0] = trecho;
            args[1] = IL2CPP.Il2CppObjectBaseToPtrNotNull(valor);
            args[2] = &opcoesNo;
            args[3] = &opcoesSet;

            var alca = Chamar(MetodoSet, dados, args);
            GC.KeepAlive(valor); // o jogo só conhece o valor pela alça crua até aqui
            return alca;
        }
        finally { System.Runtime.InteropServices.Marshal.FreeHGlobal(texto); }
    }
}
