namespace BrasaVik.Core.Diagnostics;

/// <summary>CPU time one native thread used between two samples, in milliseconds.</summary>
public readonly record struct ThreadCpuSample(int NativeId, double CpuMs);
