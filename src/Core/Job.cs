using System.Text;

namespace PrivaVo.Core;

/// <summary>Одна задача очереди: внешняя программа (<see cref="Exe"/>) или работа в процессе (<see cref="Work"/>).</summary>
public sealed class Job
{
    public string Title { get; set; } = "";
    public string? Exe { get; set; }
    /// <summary>Аргументы по отдельности; Prepare может их поправить перед запуском.</summary>
    public List<string> Args { get; set; } = [];
    /// <summary>Кодировка вывода программы; по умолчанию UTF-8.</summary>
    public Encoding? Output { get; set; }
    /// <summary>Какой код выхода считать успехом; по умолчанию 0.</summary>
    public Func<int, bool>? Succeeded { get; set; }
    /// <summary>Сколько файлов и байт предстоит — для процента.</summary>
    public Func<Job, CancellationToken, (int Files, long Bytes)>? Measure { get; set; }
    /// <summary>Перед самым запуском: null — запускать, текст — причина отказа.</summary>
    public Func<CancellationToken, string?>? Prepare { get; set; }
    /// <summary>Работа в процессе: ход (текст, процент, байты) и отмена; вернувшиеся строки — ошибки.</summary>
    public Func<Action<string, double, long>, CancellationToken, List<string>>? Work { get; set; }
    /// <summary>После успешной задачи, до следующей.</summary>
    public Action? OnSuccess { get; set; }
}
