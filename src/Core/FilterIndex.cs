namespace PrivaVo.Core;

public sealed class FilterIndex
{
}
