namespace PrivaVo.Core;

/// <summary>Вес папки со всем содержимым.</summary>
public static class FolderSize
{
    /// <summary>Ссылка (симлинк, точка соединения): внутрь не заходим, чтобы не считать дважды и не зациклиться.</summary>
    public static bool IsLink(FileSystemInfo item) =>
        item.LinkTarget != null || item.Attributes.HasFlag(FileAttributes.ReparsePoint);

    public static long Bytes(string path) =>
        FlatTree.Walk(path, true, CancellationToken.None).Sum(f => f.Item2.Length);
}
