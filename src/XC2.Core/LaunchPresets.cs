/*
 * Defines the fixed preset table that GameRunner reads for render scale, upscale mode, frame
 * target and the selective-scale flag. Ids match case-insensitively, and an unknown id resolves to
 * the first entry.
 */
using System.Linq;

namespace XC2.Core;

/// <summary>
/// ResolutionScale and Upscale are strings written as-is into the INI. Custom leaves them empty
/// with TargetFps 0 because its values come from the config instead.
/// </summary>
public sealed record LaunchPreset(
    string Id,
    string Name,
    string ShortTag,
    string Description,
    string ResolutionScale,
    string Upscale,
    int TargetFps,
    bool Selective4kScale,
    string Badge);

public static class LaunchPresets
{
    /// <summary>
    /// All[0] is the fallback for unknown ids, so order matters. Every Upscale here starts with
    /// dlss except "auto" and "", so ResolveUpscale may swap any of them to fsr3.
    /// </summary>
    public static readonly LaunchPreset[] All =
    {
        new("120_4k_dlss_qual", "4K DLSS 4.5 Qualidade · 120 FPS", "1440p → 4K · 120 FPS",
            "Renderiza em 1440p e reconstrói direto em 4K com DLSS 4.5 (ou FSR 3.1), sem blit bilinear: máxima nitidez a +100 FPS.",
            "2.5", "dlss_quality", 120, false, "Máxima Nitidez"),
        new("120_1440_dlaa", "1440p DLAA · 120 FPS", "1440p · 120 FPS",
            "Anti-aliasing DLAA em 1440p com foco em taxa máxima de quadros.",
            "2.5", "dlss_native", 120, false, "Recomendado"),
        new("120_1440_dlss_qual", "1440p DLSS 4.5 Qualidade · 120 FPS", "960p → 1440p · 120 FPS",
            "Renderiza em 960p e reconstrói direto em 1440p com DLSS 4.5 (ou FSR 3.1): folga ampla de GPU e +100 FPS em mundo aberto.",
            "1.6667", "dlss_quality", 120, false, "1440p Fluido"),
        new("60_1440_dlss_qual", "1440p DLSS 4.5 Qualidade · 60 FPS", "960p → 1440p · 60 FPS",
            "Renderiza em 960p e reconstrói em 1440p a 60 FPS com alta margem de GPU e temperatura reduzida.",
            "1.6667", "dlss_quality", 60, false, "Leve 1440p"),
        new("60_1440_dlaa", "1440p DLAA · 60 FPS", "1440p · 60 FPS",
            "1440p nativo com DLAA a 60 quadros constantes.",
            "2.5", "dlss_native", 60, false, "Estável"),
        new("60_4k_dlaa", "4K DLAA Nativo · 60 FPS", "4K · 60 FPS",
            "Resolução 4K 1:1 nativa com DLAA e máximo detalhe visual.",
            "3.75", "dlss_native", 60, false, "Ultra 4K"),
        new("120_1080_dlaa", "1080p DLAA · 120 FPS", "1080p · 120 FPS",
            "1080p com DLAA focado em alta fluidez.",
            "1.875", "dlss_native", 120, false, "Desempenho"),
        new("60_1080_dlaa", "1080p DLAA · 60 FPS", "1080p · 60 FPS",
            "1080p nativo com limite clássico de 60 FPS.",
            "1.875", "dlss_native", 60, false, "Leve"),
        new("original", "Original", "Original · Switch 2",
            "Configurações originais do jogo no Nintendo Switch 2 (escala 1×, DLSS/DRS nativo do jogo, 60 FPS e filtros padrão do console).",
            "1", "auto", 60, false, "Switch 2"),
        new("custom", "Personalizado", "Personalizado",
            "Usa exatamente os ajustes definidos em Configurações.",
            "", "", 0, false, "Manual"),
    };

    public static LaunchPreset Find(string id)
    {
        // A null or unmatched id compares unequal to every entry and falls back to All[0].
        return All.FirstOrDefault(p => p.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) ?? All[0];
    }
}
