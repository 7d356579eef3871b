/*
 * Immutable records carry a resolved launch command, with its environment variables and summary,
 * and a hardware-based preset recommendation with display labels and a disk warning.
 */
namespace XC2.Core;

public sealed record LaunchPlan(string ExePath, string WorkingDir, string Arguments,
                                Dictionary<string, string> EnvVars, string ProfileSummary);

public sealed record HardwareRecommendation(string RecommendedPresetId, string RecommendedPresetName,
                                            string UpscalerLabel, string TierLabel,
                                            string Reason, string DiskWarning);
