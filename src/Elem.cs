using UnityEngine;
using UnityEngine.UIElements;

namespace Matchday;

/// <summary>Um elemento desenhado na tela, com seus filhos e o estado da animação.</summary>
internal sealed class Elem
{
    public VisualElement? El;
    public Label? Texto;
    public string Tipo;
    public Skin? Skin;
    public Dictionary<string, object?> Base = null!;
    public Dictionary<string, object?>? Flash;
    public Dictionary<string, object?>? Anim;
    public int I;

    // Tabela e grade
    public Dictionary<string, object?>? Row; // valores do item na linha atual
    public string? Antes, Depois;
    public bool Banner;
    public float Fit, TamAjustado;

    public IEnumerable<Elem> Todos()
    {
        yield return this;
        foreach (var c in Filhos)
            foreach (var d in c.Todos())
                yield return d;
    }

    // Forma
    public List<object>? Forma;
    public Color FormaCor;
    public List<(Color, float)>? FormaDegrade;
    public bool FormaVertical;
    public bool FormaLigada;

    // Imagem
    public Recursos.Imagem? Img;
    public bool Placa;

    // Posição atual
    public float Tx, Ty;
    public float Reordenar;
    public float Sx = 1, Sy = 1, Op = 1;
    public float OpBase = 1;
    public Elem? Pai;
    public readonly List<Elem> Filhos = new();
}
