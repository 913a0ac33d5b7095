namespace PrivaVo.Core;

/// <summary>Формат архива, как его знает 7-Zip.</summary>
public sealed record ArchiveFormat(string Id, string Label, string Type, string Ext, string Mode);
