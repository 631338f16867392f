using BepInEx;
using BepInEx.Configuration;
using BepInEx.Unity.IL2CPP;

namespace Matchday
{
    public partial class Plugin : BasePlugin
    {
        /// Pasta graphics escolhida no config (vazia = a pasta padrão em Documentos).
        internal static ConfigEntry<string> CfgGraphics;
    }
}
